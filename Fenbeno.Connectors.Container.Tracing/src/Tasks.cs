/*
 * Event task numbers start at 6 and each later member is one higher, so DataConnectorWrapperStop
 * is 15 and EndOfWork is 16.
 */
namespace Fenbeno.Connectors.Container.Tracing
{
    public enum Tasks
    {
        //Tasks
        ConnectorOpenStart = 6,
        ConnectorOpenStop,
        ConnectorReadStart,
        ConnectorReadStop,
        DataReaderStart,
        DataReaderStop,
        BufferStart,
        BufferStop,
        DataConnectorWrapperStart,
        DataConnectorWrapperStop,
        EndOfWork
    }
}
