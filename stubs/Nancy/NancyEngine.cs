// Stands in for Nancy's bootstrapper and engine: modules built through the container, one request dispatched to
// the first matching GET route.
using System;
using System.Linq;
using System.Net;
using System.Text;
using Nancy.TinyIoc;

namespace Nancy
{
    public class DefaultNancyBootstrapper
    {
        private TinyIoCContainer container;

        public void Initialise()
        {
            container = new TinyIoCContainer();
            ConfigureApplicationContainer(container);
        }

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        public NancyEngine GetEngine() => new NancyEngine(container);
    }

    public class NancyEngine
    {
        private readonly TinyIoCContainer container;
        private readonly Type[] moduleTypes;

        public NancyEngine(TinyIoCContainer container)
        {
            this.container = container;
            moduleTypes = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(TinyIoCContainer.LoadableTypes)
                .Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract).ToArray();
        }

        /// <summary>A new module per request, as Nancy does; no route gives 404, a failing route 500.</summary>
        public void HandleRequest(HttpListenerContext context)
        {
            Response response;
            try
            {
                response = Dispatch(context.Request) ?? HttpStatusCode.NotFound;
            }
            catch (Exception ex)
            {
                response = new Response { StatusCode = HttpStatusCode.InternalServerError, ContentType = "text/plain", Contents = ex.Message };
            }

            // Close, not Dispose: Mono's Dispose drops the kept-alive connection.
            HttpListenerResponse output = context.Response;
            output.StatusCode = (int)response.StatusCode;
            output.ContentType = response.ContentType;
            foreach (var header in response.Headers)
            {
                output.Headers[header.Key] = header.Value;
            }
            byte[] body = Encoding.UTF8.GetBytes(response.Contents);
            output.ContentLength64 = body.Length;
            output.OutputStream.Write(body, 0, body.Length);
            output.Close();
        }

        private Response Dispatch(HttpListenerRequest httpRequest)
        {
            // Any method but GET gets 404 here, whereas Nancy dispatches every method its modules
            // define routes for and answers HEAD from GET routes.
            if (httpRequest.HttpMethod != "GET") return null;
            string path = httpRequest.RawUrl.Split('?')[0];

            var request = new Request();
            foreach (string key in httpRequest.QueryString.AllKeys.Where(k => k != null))
            {
                request.Query[key] = httpRequest.QueryString[key];
            }

            foreach (Type type in moduleTypes)
            {
                var module = (NancyModule)container.Resolve(type);
                module.Request = request;
                foreach (var route in module.Get.Routes)
                {
                    // The first match in module and route order wins here, whereas Nancy scores
                    // every candidate route and prefers literal segments over captures.
                    DynamicDictionary parameters = RouteBuilder.Match(route.Key, path);
                    if (parameters == null) continue;

                    object result = route.Value(parameters);
                    return result as Response ?? (result is HttpStatusCode code ? code : new Response { Contents = Convert.ToString(result) });
                }
            }
            return null;
        }
    }
}
