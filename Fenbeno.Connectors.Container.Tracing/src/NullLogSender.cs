/*
 * Discards every batch and reports Status.Ok, so EventSender never requeues or counts a failure.
 */
using System.Threading.Tasks;

namespace Fenbeno.Connectors.Container.Tracing
{
    public class NullLogSender : ILogSender
    {
        bool ILogSender.IsAgentEnabled => true;

        public Task<Status> SendBatch(IJsonDoc[] data)
        {
            return Utility.FromResult(Status.Ok);
        }
    }
}
