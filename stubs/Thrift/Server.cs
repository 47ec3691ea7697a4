// Stands in for Thrift.Server of the Apache Thrift C# library (old synchronous API): the server base with its log
// delegate and event handler, and the thread-pool server that serves each accepted client on a pool thread.
using System;
using System.IO;
using System.Threading;
using Thrift.Protocol;
using Thrift.Transport;

namespace Thrift.Server
{
    /// <summary>Called by the server: before serving, and for each client connection on the thread that serves it.</summary>
    public interface TServerEventHandler
    {
        /// <summary>
        /// The thread-pool server listens, then accepts clients in a loop and hands each one to a
        /// pool thread. That thread runs processor calls over the factories' transports and
        /// protocols until the client leaves, Process returns false or Stop is called. The event
        /// handler, if set, is told once before serving and brackets each connection with
        /// createContext and deleteContext.
        /// </summary>
        void preServe();
        object createContext(TProtocol input, TProtocol output);
        void deleteContext(object serverContext, TProtocol input, TProtocol output);
        void processContext(object serverContext, TTransport transport);
    }

    public abstract class TServer
    {
        public delegate void LogDelegate(string str);

        protected TProcessor processor;
        protected TServerTransport serverTransport;
        protected TTransportFactory inputTransportFactory, outputTransportFactory;
        protected TProtocolFactory inputProtocolFactory, outputProtocolFactory;
        protected LogDelegate logDelegate;
        protected TServerEventHandler serverEventHandler;

        protected TServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory inputTransportFactory,
            TTransportFactory outputTransportFactory, TProtocolFactory inputProtocolFactory, TProtocolFactory outputProtocolFactory,
            LogDelegate logDelegate)
        {
            this.processor = processor;
            this.serverTransport = serverTransport;
            this.inputTransportFactory = inputTransportFactory;
            this.outputTransportFactory = outputTransportFactory;
            this.inputProtocolFactory = inputProtocolFactory;
            this.outputProtocolFactory = outputProtocolFactory;
            this.logDelegate = logDelegate ?? DefaultLogDelegate;
        }

        protected static void DefaultLogDelegate(string s) => Console.Error.WriteLine(s);

        public void setEventHandler(TServerEventHandler seh) => serverEventHandler = seh;
        public TServerEventHandler getEventHandler() => serverEventHandler;

        public abstract void Serve();
        public abstract void Stop();
    }

    /// <summary>
    /// Accepts clients until stopped and serves each on a thread-pool thread, at most maxThreads at once; a client is
    /// served call after call until it disconnects.
    /// </summary>
    public class TThreadPoolServer : TServer
    {
        private const int DefaultMinThreads = 10, DefaultMaxThreads = 100;
        private readonly SemaphoreSlim slots;
        private volatile bool stop;

        public TThreadPoolServer(TProcessor processor, TServerTransport serverTransport)
            : this(processor, serverTransport, new TTransportFactory(), new TBinaryProtocol.Factory()) { }

        public TThreadPoolServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory transportFactory, TProtocolFactory protocolFactory)
            : this(processor, serverTransport, transportFactory, transportFactory, protocolFactory, protocolFactory, DefaultMinThreads, DefaultMaxThreads, null) { }

        public TThreadPoolServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory inputTransportFactory,
            TTransportFactory outputTransportFactory, TProtocolFactory inputProtocolFactory, TProtocolFactory outputProtocolFactory,
            int minThreadPoolThreads, int maxThreadPoolThreads, LogDelegate logDel)
            : base(processor, serverTransport, inputTransportFactory, outputTransportFactory, inputProtocolFactory, outputProtocolFactory, logDel)
        {
            ThreadPool.GetMinThreads(out int workers, out int ports);
            if (workers < minThreadPoolThreads) ThreadPool.SetMinThreads(minThreadPoolThreads, ports);
            slots = new SemaphoreSlim(maxThreadPoolThreads);
        }

        public override void Serve()
        {
            try { serverTransport.Listen(); }
            catch (TTransportException ex) { logDelegate("Error, could not listen on ServerTransport: " + ex); return; }
            serverEventHandler?.preServe();
            while (!stop)
            {
                // A free slot is taken before each Accept, so while maxThreads clients are in
                // service no further client is accepted until one leaves. The library's server
                // accepts every client and queues it on the pool, whose thread limits it sets for
                // the whole process.
                slots.Wait();
                TTransport client;
                try { client = serverTransport.Accept(); }
                catch (Exception ex)
                {
                    slots.Release();
                    if (stop || (ex as TTransportException)?.Type == TTransportException.ExceptionType.NotOpen) break;
                    logDelegate(ex.ToString());
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Execute(client); }
                    finally { slots.Release(); }
                });
            }
        }

        private void Execute(TTransport client)
        {
            TTransport input = null, output = null;
            TProtocol iprot = null, oprot = null;
            object context = null;
            bool hasContext = false;
            try
            {
                input = inputTransportFactory.GetTransport(client);
                output = outputTransportFactory.GetTransport(client);
                iprot = inputProtocolFactory.GetProtocol(input);
                oprot = outputProtocolFactory.GetProtocol(output);
                if (serverEventHandler != null) { context = serverEventHandler.createContext(iprot, oprot); hasContext = true; }
                while (!stop)
                {
                    serverEventHandler?.processContext(context, input);
                    if (!processor.Process(iprot, oprot)) break;
                }
            }
            catch (TTransportException) { } // the client went away
            catch (IOException) { }
            catch (Exception ex) { logDelegate("Error: " + ex); }
            finally
            {
                if (hasContext) serverEventHandler.deleteContext(context, iprot, oprot);
                input?.Close();
                output?.Close();
            }
        }

        public override void Stop()
        {
            stop = true;
            serverTransport.Close();
        }
    }
}
