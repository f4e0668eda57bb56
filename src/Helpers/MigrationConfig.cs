/*
 * Migration settings (Graph batch size, delay between batches, PST path) and a size struct.
 */
namespace GarbeRen.Helpers
{
    public class MigrationConfig
    {
        public int GraphBatchSize { get; set; } = 20;
        public int BatchDelayMs { get; set; } = 200;
        public string PstFilePath { get; set; }
    }

    public struct VCardSize
    {
        public int size;
    }
}
