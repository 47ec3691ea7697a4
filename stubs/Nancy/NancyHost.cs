// Stands in for Nancy.Hosting.Self: serves the bootstrapper's modules over HttpListener on the given base URIs.
using System;
using System.Net;
using System.Threading;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly DefaultNancyBootstrapper bootstrapper;
        private readonly Uri[] baseUris;
        private HttpListener listener;

        public NancyHost(DefaultNancyBootstrapper bootstrapper, params Uri[] baseUris)
        {
            this.bootstrapper = bootstrapper;
            this.baseUris = baseUris;
        }

        public void Start()
        {
            bootstrapper.Initialise();
            NancyEngine engine = bootstrapper.GetEngine();

            listener = new HttpListener();
            foreach (Uri uri in baseUris)
            {
                // Prefixes are registered as given, whereas Nancy's self host by default rewrites
                // localhost to a wildcard host.
                listener.Prefixes.Add(uri.AbsoluteUri.TrimEnd('/') + "/");
            }
            listener.Start();

            HttpListener current = listener;
            new Thread(() =>
            {
                while (current.IsListening)
                {
                    HttpListenerContext context;
                    try { context = current.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => engine.HandleRequest(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            HttpListener current = listener;
            listener = null;
            current?.Close();
        }

        public void Dispose() => Stop();
    }
}
