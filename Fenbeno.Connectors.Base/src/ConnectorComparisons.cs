/*
 * Declares two enums numbered from zero, so the default ConnectionErrorCode is NotSupported rather
 * than Success, and ComparisonOperator ends with a NotAnOperator member.
 */
#region


#endregion

namespace Fenbeno.Connectors.Base
{
	public enum ComparisonOperator
	{
		EqualTo,
		NotEqualTo,
		GreaterThan,
		GreaterThanOrEqualTo,
		LessThan,
		LessThanOrEqualTo,
		NotAnOperator
	}

	/// <summary>
	/// Connection error codes.
	/// </summary>
	public enum ConnectionErrorCode
	{
		NotSupported,
		Success,
		InvalidOperation,
		InvalidCredentials,
		InvalidParameter,
		ServerError,
		NetworkError,
		Timeout,
		Other
	}
}
