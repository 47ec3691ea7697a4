/*
 * Adds a settable name-to-value payload map to a trace document.
 */
using System.Collections.Generic;

namespace Fenbeno.Connectors.Container.Tracing
{
    public interface IJsonDocWithPayLoad : IJsonDoc
    {
        IDictionary<string, object> Payload { get; set; }
    }
}
