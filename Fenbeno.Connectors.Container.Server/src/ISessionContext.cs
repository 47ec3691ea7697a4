/*
 * Disposable session with an ID, a provider name and read-only log context values.
 */
using System;
using System.Collections.Generic;

namespace Fenbeno.Connectors.Container.Server
{
    public interface ISessionContext : IDisposable
    {
        string SessionId { get; }
        string Provider { get; }
        IReadOnlyDictionary<string, object> LogContext { get; }
    }
}
