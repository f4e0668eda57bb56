/*
 * A PST file's bulk-migration row: path, size, date and item total are fixed at construction,
 * while progress, status, log path, times and error change during the run and notify through the
 * UI-thread base class. The row also carries the job's tracker and cancellation source.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;

namespace GarbeRen.Models
{
    /// <summary>
    /// A PST file's row in the bulk progress grids; changes are raised on the UI thread.
    /// </summary>
    public partial class PstFileInfo : UIThreadObservableObject
    {
        public PstFileInfo(string filePath, int totalItems)
        {
            FilePath = filePath;
            TotalItems = totalItems;
            var info = new FileInfo(filePath);
            // Size in megabytes with up to two decimals, e.g. 1,572,864 bytes gives "1.5 MB"; a
            // missing file gives an empty size and no date.
            Size = info.Exists ? $"{info.Length / 1024.0 / 1024.0:0.##} MB" : "";
            LastModified = info.Exists ? info.LastWriteTime : null;
        }

        public string PstFileName
        {
            get => Path.GetFileName(FilePath);
        }

        public string FilePath { get; }
        public string Size { get; }
        public DateTime? LastModified { get; }
        public int TotalItems { get; }

        public string ItemsProcessed
        {
            get => $"{ProcessedItems} / {TotalItems}";
        }

        /// <summary>
        /// Setting ProcessedItems also notifies ItemsProcessed, so the "done / total" text
        /// refreshes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ItemsProcessed))]
        private int processedItems;

        [ObservableProperty]
        private Status status = Status.Pending;

        [ObservableProperty]
        private string logPath;

        [ObservableProperty]
        private DateTime? startTime;

        [ObservableProperty]
        private DateTime? endTime;

        [ObservableProperty]
        private string error;

        public IncrementalHelper? Tracker { get; set; }
        public CancellationTokenSource? ProcessingCancellationTokenSource { get; set; }

        /// <summary>
        /// Without a token source the token is None, which never cancels.
        /// </summary>
        public CancellationToken ProcessingCancellationToken
        {
            get => ProcessingCancellationTokenSource?.Token ?? CancellationToken.None;
        }
    }
}
