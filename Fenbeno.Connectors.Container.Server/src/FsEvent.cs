/*
 * Lists four file system change kinds: created, changed, deleted and renamed.
 */
namespace Fenbeno.Connectors.Container.Server
{
    public enum FsEvent
    {
        Created,
        Changed,
        Deleted,
        Renamed
    }
}
