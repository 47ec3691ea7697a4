using System;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// One data block handed from the connector's domain to the container, with its statistics.
    /// </summary>
    [Serializable]
    public class ReadDataResult
    {
        public ReadDataResult(byte[] buffer, BufferStatistics stats)
        {
            Buffer = buffer;
            Stats = stats;
        }

        public byte[] Buffer { get; }

        public BufferStatistics Stats { get; }
    }

    /// <summary>
    /// RowSize is the average size in bytes of a row of the block; TotalRows counts the rows read so far.
    /// </summary>
    [Serializable]
    public class BufferStatistics
    {
        public static readonly BufferStatistics Empty = new BufferStatistics(0, 0, 0);

        public BufferStatistics(int rowSize, int rowsInBuffer, long totalRows)
        {
            RowSize = rowSize;
            RowsInBuffer = rowsInBuffer;
            TotalRows = totalRows;
        }

        public int RowSize { get; }
        public int RowsInBuffer { get; }
        public long TotalRows { get; }
    }
}
