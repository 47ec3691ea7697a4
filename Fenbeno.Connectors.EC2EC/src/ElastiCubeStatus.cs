/*
 * Status values for an ElastiCube. Each member is a separate bit from 0x001 up to 0x40000, so
 * several can be combined with bitwise OR and tested with AND. Every member carries EnumMember, so
 * data-contract serialization includes it.
 */
using System.Runtime.Serialization;

namespace Fenbeno.Connectors.EC2EC
{
    public enum ElastiCubeStatus
    {
        /// <summary>
        /// EMPTY is zero, meaning no bit is set. Masking with it always yields zero, so check for
        /// it by equality.
        /// </summary>
        [EnumMember]
        EMPTY = 0x000,
        [EnumMember]
        STOPPED = 0x001,
        [EnumMember]
        RUNNING = 0x002,
        [EnumMember]
        FAULTED = 0x004,
        [EnumMember]
        DELETING = 0x008,
        [EnumMember]
        RESTARTING = 0x010,
        [EnumMember]
        WRONGVERSION = 0x020,
        [EnumMember]
        BIT32ON64 = 0x040,
        [EnumMember]
        BIT64ON32 = 0x080,
        [EnumMember]
        LOCKED = 0x100,
        [EnumMember]
        PROCESSING = 0x200,
        [EnumMember]
        STARTING = 0x400,
        [EnumMember]
        BUILDING = 0x800,
        [EnumMember]
        BDONNORMAL = 0x1000,
        [EnumMember]
        NORMALONBD = 0x2000,
        [EnumMember]
        POSTINDEXING = 0x4000,
        [EnumMember]
        STOPPING = 0x8000,
        [EnumMember]
        CANCELLING = 0x10000,
        [EnumMember]
        INVALID = 0x20000,
        [EnumMember]
        FINALIZING = 0x40000,
    }
}
