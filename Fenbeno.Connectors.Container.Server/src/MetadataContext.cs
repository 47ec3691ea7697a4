/*
 * Holds a metadata session's id, provider, log context and the connector wrapper opened for it,
 * all fixed at construction. Dispose hands the wrapper to SafeDispose, so a null wrapper or a
 * failing dispose is only logged and never thrown to the caller.
 */
using System.Collections.Generic;
using Fenbeno.Connectors.Container.Server.AppDomainConnector;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// A metadata session: the connector opened for metadata; disposing it unloads the connector's domain.
    /// </summary>
    public class MetadataContext : ISessionContext
    {
        public MetadataContext(string sessionId, string provider, DataConnectorWrapper metaReader, IReadOnlyDictionary<string, object> logContext)
        {
            SessionId = sessionId;
            Provider = provider;
            MetaReader = metaReader;
            LogContext = logContext;
        }

        public string SessionId { get; }
        public string Provider { get; }
        public IReadOnlyDictionary<string, object> LogContext { get; }
        public DataConnectorWrapper MetaReader { get; }

        public void Dispose()
        {
            MetaReader.SafeDispose();
        }
    }
}
