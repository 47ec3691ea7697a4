// Written by hand to ConnectorService.thrift (no C# generator for this Thrift API here); keep the two in step.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prism.ETL.Shared;
using Thrift;
using Thrift.Protocol;

namespace Fenbeno.Connectors.Container.Management
{
    /// <summary>
    /// Describes one loaded connector as List returns it. The numbers in ThriftField are the field
    /// ids on the wire, so changing one breaks peers that still use the old number.
    /// </summary>
    [Serializable]
    public class ConnectorInfo : ThriftStruct
    {
        [ThriftField(1)] public string Provider { get; set; }
        [ThriftField(2)] public string Version { get; set; }
        [ThriftField(3)] public string AssemblyName { get; set; }
        [ThriftField(4)] public string AssemblyFileName { get; set; }
        [ThriftField(5)] public string Folder { get; set; }
    }

    /// <summary>
    /// Each management call has its own exception type, carrying a Why text; Message returns Why
    /// when it is set and the base message otherwise. The three below follow the same pattern.
    /// </summary>
    [Serializable]
    public class AddConnectorException : ThriftException
    {
        public AddConnectorException() { }
        protected AddConnectorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        [ThriftField(1)] public string Why { get; set; }
        public override string Message => Why ?? base.Message;
    }

    [Serializable]
    public class UpdateConnectorException : ThriftException
    {
        public UpdateConnectorException() { }
        protected UpdateConnectorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        [ThriftField(1)] public string Why { get; set; }
        public override string Message => Why ?? base.Message;
    }

    [Serializable]
    public class RemoveConnectorException : ThriftException
    {
        public RemoveConnectorException() { }
        protected RemoveConnectorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        [ThriftField(1)] public string Why { get; set; }
        public override string Message => Why ?? base.Message;
    }

    [Serializable]
    public class SyncException : ThriftException
    {
        public SyncException() { }
        protected SyncException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        [ThriftField(1)] public string Why { get; set; }
        public override string Message => Why ?? base.Message;
    }

    public class ConnectorService
    {
        /// <summary>
        /// Client and Processor both pass this interface's type to their base class. The Throws
        /// attribute lists, for each method, the exception types declared for it.
        /// </summary>
        public interface Iface
        {
            [Throws(typeof(AddConnectorException))]
            void Add(string descrFile);
            [Throws(typeof(UpdateConnectorException))]
            void Update(string descrFile);
            [Throws(typeof(RemoveConnectorException))]
            void Remove(string provider);
            List<ConnectorInfo> List();
            [Throws(typeof(SyncException))]
            void Sync();
            /// <summary>
            /// Close is given a session id, unlike the provider names and file paths the other
            /// calls take.
            /// </summary>
            void Close(string sessionId);
            void BeginTrace();
            void EndTrace();
        }

        /// <summary>
        /// Each method passes its own name, through nameof, and its arguments to Call. List casts
        /// the returned object to List&lt;ConnectorInfo&gt;, and an object of another type throws
        /// InvalidCastException; void methods ignore what Call returns.
        /// </summary>
        public class Client : ThriftClient, Iface
        {
            /// <summary>
            /// Uses one protocol for both reading and writing.
            /// </summary>
            public Client(TProtocol prot) : this(prot, prot) { }
            public Client(TProtocol iprot, TProtocol oprot) : base(iprot, oprot, typeof(Iface)) { }

            public void Add(string descrFile) => Call(nameof(Add), descrFile);
            public void Update(string descrFile) => Call(nameof(Update), descrFile);
            public void Remove(string provider) => Call(nameof(Remove), provider);
            public List<ConnectorInfo> List() => (List<ConnectorInfo>)Call(nameof(List));
            public void Sync() => Call(nameof(Sync));
            public void Close(string sessionId) => Call(nameof(Close), sessionId);
            public void BeginTrace() => Call(nameof(BeginTrace));
            public void EndTrace() => Call(nameof(EndTrace));
        }

        /// <summary>
        /// Takes an Iface implementation and hands ThriftProcessor the same interface type that the
        /// client uses.
        /// </summary>
        public class Processor : ThriftProcessor
        {
            public Processor(Iface iface) : base(iface, typeof(Iface)) { }
        }
    }
}
