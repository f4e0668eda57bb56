using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace GarbeRen.ViewModels
{
    // Its changes are raised on the UI thread: the migration workers change it.
    public partial class BulkProgressViewModel : UIThreadObservableObject
    {
        #region Properties

        public Credentials Credentials { get; }
        public string LogDestinationPath { get; }
        public ObservableCollection<BulkMigrationInfo> MigrationJobs { get; }
        public ObservableCollection<PstFileInfo> ProcessingFiles { get; } = new();
        public ObservableCollection<PstFileInfo> ProcessedFiles { get; } = new();
        public ConcurrentQueue<QueueItem> FileQueue { get; } = new();

        public CancellationTokenSource globalCancellationTokenSource = new();
        public CancellationToken globalCancellationToken;

        [ObservableProperty]
        private int totalFiles;

        [ObservableProperty]
        private int filesProcessed;

        [ObservableProperty]
        private bool isProcessing;

        // Jobs already given a row: two rows that finish at once may pick the same next job.
        private readonly HashSet<BulkMigrationInfo> takenJobs = new();

        #endregion

        #region Constructor

        public BulkProgressViewModel(IEnumerable<BulkMigrationInfo> jobs, Credentials credentials, string logDestinationPath)
        {
            MigrationJobs = new ObservableCollection<BulkMigrationInfo>(jobs);
            Credentials = credentials;
            LogDestinationPath = logDestinationPath;
        }

        #endregion

        #region Methods

        /// <summary>Shows the job's PST in the Processing grid and queues it, once.</summary>
        public async Task AddFileToDataGrid(BulkMigrationInfo job)
        {
            // The set is locked because HashSet is not thread-safe. Jobs are never removed, so a
            // job is queued at most once for the life of this model.
            lock (takenJobs)
            {
                if (!takenJobs.Add(job))
                    return;
            }
            // The PST is read off the UI thread. An unreadable file counts as 0 items.
            int totalItems = await Task.Run(() => CountItems(job));
            var file = new PstFileInfo(job.PstFilePath, totalItems);
            // The row is shown before it is queued, so it is already in ProcessingFiles when a
            // worker can take the item.
            await Dispatcher.UIThread.InvokeAsync(() => ProcessingFiles.Add(file));
            FileQueue.Enqueue(new QueueItem(file, job));
        }

        // Items the job will move: the checked types, at most 20 a folder in demo mode.
        private static int CountItems(BulkMigrationInfo job)
        {
            try
            {
                using var stream = new FileStream(job.PstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var pst = PersonalStorage.FromStream(stream);
                return CountFolderItems(pst.RootFolder, job);
            }
            catch
            {
                return 0;
            }
        }

        private static int CountFolderItems(FolderInfo parentFolder, BulkMigrationInfo job)
        {
            int count = 0;
            foreach (FolderInfo folder in parentFolder.GetSubFolders())
            {
                // Demo example: included folders of 35 and 8 items count 20 + 8 = 28.
                if (BulkEWSOfficeHelper.IsIncluded(folder.ContainerClass, job))
                    count += App.IsDemo ? Math.Min(20, folder.ContentCount) : folder.ContentCount;
                // Subfolders are counted even when their parent folder is not included.
                if (folder.HasSubFolders)
                    count += CountFolderItems(folder, job);
            }
            return count;
        }

        public async Task StopProcessing()
        {
            // The shared token is cancelled first, then queued files are dropped, then each
            // running row is cancelled. ToList gives a snapshot, so the loop does not walk a
            // collection that may change meanwhile.
            globalCancellationTokenSource?.Cancel();
            FileQueue.Clear();
            foreach (var file in ProcessingFiles.ToList())
            {
                CancelSource(file);
            }
            await Dispatcher.UIThread.InvokeAsync(() => IsProcessing = false);
        }

        /// <summary>A row's Cancel: stops its migration, or takes a file that has not started out of the queue.</summary>
        public void CancelFileProcessing(PstFileInfo file)
        {
            CancelSource(file);
            // A running file ends through its token. Only a file still pending is taken out here
            // and moved to Processed.
            if (file.Status != Status.Pending)
                return;

            // Turned once round in place: a job that a worker takes or a finishing row adds meanwhile is neither lost nor run twice.
            for (int left = FileQueue.Count; left > 0 && FileQueue.TryDequeue(out var item); left--)
            {
                // Compared by reference, so only this row's item is dropped.
                if (item.PstFileInfo != file)
                    FileQueue.Enqueue(item);
            }
            file.Status = Status.Canceled;
            file.Error = "Cancelled by user.";
            ProcessingFiles.Remove(file);
            ProcessedFiles.Add(file);
            // A cancelled file counts as processed.
            FilesProcessed++;
        }

        private static void CancelSource(PstFileInfo file)
        {
            try
            {
                file.ProcessingCancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // the row's migration has ended and disposed it
            }
        }

        /// <summary>Opens a log file, or the log folder, with the system's handler.</summary>
        public void OpenInFileExplorer(string path)
        {
            // A path that no longer exists does nothing.
            if (File.Exists(path) || Directory.Exists(path))
                FileHelper.OpenUrl(path);
        }

        #endregion
    }
}
