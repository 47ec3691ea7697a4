/*
 * Lists four action states: starting, in progress, failed and succeeded.
 */
namespace Fenbeno.Connectors.Container.Server
{
    public enum ActionState
    {
        Starting,
        InProgress,
        Failed,
        Succeeded
    }
}
