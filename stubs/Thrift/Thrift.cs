// Stands in for the Apache Thrift C# library's (old synchronous API) base types: TException, TApplicationException,
// TBase and TProcessor. TApplicationException is the struct Thrift sends in an EXCEPTION message
// (1: string message, 2: i32 type).
using System;
using System.Runtime.Serialization;
using Thrift.Protocol;

namespace Thrift
{
    /// <summary>
    /// Exceptions here carry a kind next to the message, and TApplicationException reads and writes
    /// itself as a two-field struct through TProtocol calls. Its Read skips fields it does not
    /// know, and its Write leaves out an empty message.
    /// </summary>
    [Serializable]
    public class TException : Exception
    {
        public TException() { }
        public TException(string message) : base(message) { }
        public TException(string message, Exception inner) : base(message, inner) { }
        protected TException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class TApplicationException : TException
    {
        public enum ExceptionType
        {
            Unknown, UnknownMethod, InvalidMessageType, WrongMethodName, BadSequenceID, MissingResult, InternalError,
            ProtocolError, InvalidTransform, InvalidProtocol, UnsupportedClientType
        }

        public ExceptionType Type { get; private set; }

        public TApplicationException() { }
        public TApplicationException(ExceptionType type) { Type = type; }
        public TApplicationException(ExceptionType type, string message) : base(message) { Type = type; }
        protected TApplicationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            Type = (ExceptionType)info.GetInt32(nameof(Type));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(Type), (int)Type);
        }

        public static TApplicationException Read(TProtocol iprot)
        {
            string message = null;
            var type = ExceptionType.Unknown;
            iprot.ReadStructBegin();
            for (var field = iprot.ReadFieldBegin(); field.Type != TType.Stop; field = iprot.ReadFieldBegin())
            {
                if (field.ID == 1 && field.Type == TType.String) message = iprot.ReadString();
                else if (field.ID == 2 && field.Type == TType.I32) type = (ExceptionType)iprot.ReadI32();
                else TProtocolUtil.Skip(iprot, field.Type);
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
            return new TApplicationException(type, message);
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("TApplicationException"));
            if (!string.IsNullOrEmpty(Message))
            {
                oprot.WriteFieldBegin(new TField("message", TType.String, 1));
                oprot.WriteString(Message);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("type", TType.I32, 2));
            oprot.WriteI32((int)Type);
            oprot.WriteFieldEnd();
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    /// <summary>A Thrift struct (or exception) that reads and writes itself.</summary>
    public interface TBase
    {
        void Read(TProtocol iprot);
        void Write(TProtocol oprot);
    }

    /// <summary>Reads one call from iprot, runs it and writes the reply to oprot.</summary>
    public interface TProcessor
    {
        bool Process(TProtocol iprot, TProtocol oprot);
    }
}
