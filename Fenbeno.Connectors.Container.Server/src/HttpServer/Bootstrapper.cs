using System.Linq;
using System;
using Nancy;
using Nancy.TinyIoc;


namespace Fenbeno.Connectors.Container.Server.HttpServer
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        private readonly IOAuth2ConnectorManager oauth2ConnectorManager;

        public Bootstrapper(IOAuth2ConnectorManager connectorManager)
        {
            oauth2ConnectorManager = connectorManager;
        }

        protected override void ConfigureApplicationContainer( TinyIoCContainer container )
        {
            Type nancyEngineType = typeof( NancyEngine );

            // Only types from the core Nancy assembly are filtered out below; other assemblies
            // whose names start with "Nancy" are still scanned and registered.
            var nancyAssembly = nancyEngineType.Assembly;

            // Nancy's DI framework has a "feature" where a type registered in a Nancy assembly
            // overrides a type registered outside a Nancy assembly if they're registered as the
            // same type. Under normal circumstances we just want to register our own implementations
            // but we have to make sure we ignore those provided by default. The code below registers all available types exception
            // those defined inside a Nancy assembly
            container.AutoRegister(
                (from a in AppDomain.CurrentDomain.GetAssemblies()
                 where a.FullName.StartsWith( "Nancy", StringComparison.OrdinalIgnoreCase ) || a.FullName.StartsWith( "Fenbeno.Connectors.Container.Server", StringComparison.OrdinalIgnoreCase )
                 select a).ToArray(),
                DuplicateImplementationActions.RegisterMultiple,
                type => type.Assembly != nancyAssembly );

            // Registered after AutoRegister so this supplied instance replaces any auto-registered
            // IOAuth2ConnectorManager and every resolve returns it.
            container.Register( oauth2ConnectorManager );
        }
    }
}
