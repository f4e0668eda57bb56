namespace GarbeRen.Models
{
    /// <summary>
    /// A bulk job waiting in the queue, with the row that shows its progress.
    /// </summary>
    public class QueueItem
    {
        public QueueItem(PstFileInfo pstFileInfo, BulkMigrationInfo migrationInfo)
        {
            PstFileInfo = pstFileInfo;
            MigrationInfo = migrationInfo;
        }

        public PstFileInfo PstFileInfo { get; }
        public BulkMigrationInfo MigrationInfo { get; }
    }
}
