/*
 * Batch outcome; EventSender treats anything but Ok as a failure and requeues the batch.
 */
namespace Fenbeno.Connectors.Container.Tracing
{
    public enum Status
    {
        Ok,
        Error,
        Forbidden
    }
}
