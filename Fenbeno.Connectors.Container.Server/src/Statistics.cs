/*
 * Holds a total size in megabytes and a chunk count as settable values.
 */
namespace Fenbeno.Connectors.Container.Server
{
	public class Statistics
	{
		public float TotalSizeMb { get; set; }
		public int ChunkNumber { get; set; }

		public Statistics(float totalSizeMb, int chunkNumber)
		{
			this.TotalSizeMb = totalSizeMb;
			this.ChunkNumber = chunkNumber;
		}
	}
}
