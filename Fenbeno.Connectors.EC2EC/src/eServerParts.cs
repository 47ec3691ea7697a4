/*
 * Names the two parts of a server address: host and port.
 */
namespace Fenbeno.Connectors.EC2EC
{
    public enum eServerParts
    {
        eHOST,
        ePORT
    }
}
