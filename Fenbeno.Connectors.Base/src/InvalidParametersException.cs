/*
 * Carries a connection-parameter failure as an exception whose code, message, source message and
 * wrong parameter survive binary serialization. GetObjectData writes these four values under their
 * property names, and the protected constructor reads them back by the same names, so the two must
 * stay in step.
 */
#region

using System;
using System.Runtime.Serialization;

#endregion

namespace Fenbeno.Connectors.Base
{
	/// <summary>
	/// Thrown by a connector when the connection parameters are wrong; it crosses AppDomains, so its
	/// fields are serialized.
	/// </summary>
	[Serializable]
	public class InvalidParametersException : Exception
	{
		public InvalidParametersException()
		{
		}

		public InvalidParametersException(ConnectionErrorCode errorCode, string errorMessage) : base(errorMessage)
		{
			ErrorCode = errorCode;
			ErrorMessage = errorMessage;
		}

		protected InvalidParametersException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// ErrorCode is stored as its int value and cast back. Renaming a property changes its
			// key both here and in GetObjectData.
			ErrorCode = (ConnectionErrorCode)info.GetInt32(nameof(ErrorCode));
			ErrorMessage = info.GetString(nameof(ErrorMessage));
			DbSourceErrorMessage = info.GetString(nameof(DbSourceErrorMessage));
			WrongParameter = info.GetString(nameof(WrongParameter));
		}

		public ConnectionErrorCode ErrorCode { get; set; }
		public string ErrorMessage { get; set; }
		public string DbSourceErrorMessage { get; set; }
		public string WrongParameter { get; set; }

		/// <summary>
		/// Falls back to the base message when ErrorMessage is null, as after the parameterless
		/// constructor.
		/// </summary>
		public override string Message => ErrorMessage ?? base.Message;

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(ErrorCode), (int)ErrorCode);
			info.AddValue(nameof(ErrorMessage), ErrorMessage);
			info.AddValue(nameof(DbSourceErrorMessage), DbSourceErrorMessage);
			info.AddValue(nameof(WrongParameter), WrongParameter);
		}
	}
}
