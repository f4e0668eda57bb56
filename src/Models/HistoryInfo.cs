/*
 * The paths and outcome counts of one past migration for the history list; only the total and the
 * failure-processing flag raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarbeRen.Models
{
    /// <summary>
    /// One past migration as the history window lists it.
    /// </summary>
    public partial class HistoryInfo : ObservableObject
    {
        public string PstFileName { get; set; }
        public string PstFilePath { get; set; }
        public string UserEmail { get; set; }
        public string LogFilePath { get; set; }
        public string DbFolderPath { get; set; }
        public int SuccessCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        public int FailedAttachmentCount { get; set; }
        public DateTime? Date { get; set; }
        public int RetryFailedCount { get; set; }

        /// <summary>
        /// The toolkit generates TotalItems and IsFailedProcessing from these fields; setting them
        /// raises PropertyChanged.
        /// </summary>
        [ObservableProperty]
        private int totalItems;

        [ObservableProperty]
        private bool isFailedProcessing;
    }
}
