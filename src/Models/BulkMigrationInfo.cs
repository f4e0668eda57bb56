using GarbeRen.Helpers.Enums;

namespace GarbeRen.Models
{
    /// <summary>
    /// One row of the bulk job list: a PST file, where it goes and what is moved.
    /// </summary>
    public class BulkMigrationInfo
    {
        public string PstFilePath { get; set; }
        public string UserName { get; set; }
        public MailboxType SelectedMailboxType { get; set; }
        public string SubFolderName { get; set; }
        public string Server { get; set; }
        public bool IsMail { get; set; } = true;
        public bool IsContact { get; set; } = true;
        public bool IsCalendar { get; set; } = true;
        public bool IsTask { get; set; } = true;
        public bool IsNote { get; set; } = true;
        public bool IsIncrementalChecked { get; set; }
        public bool IsDateFilterChecked { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
