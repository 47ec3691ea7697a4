/*
 * Transport for batches of trace documents, reporting each batch's outcome as a Status.
 */
using System.Threading.Tasks;

namespace Fenbeno.Connectors.Container.Tracing
{
    public interface ILogSender
    {
        bool IsAgentEnabled { get; }

        Task<Status> SendBatch(IJsonDoc[] data);
    }
}
