using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace GarbeRen.ViewModels
{
    public partial class BulkProgressViewModel : ViewModelBase
    {
        public BulkProgressViewModel(IEnumerable<BulkMigrationInfo> jobs, Credentials credentials, string logDestinationPath)
        {
            MigrationJobs = new ObservableCollection<BulkMigrationInfo>(jobs);
            Credentials = credentials;
            LogDestinationPath = logDestinationPath;
        }

        public Credentials Credentials { get; }
        public string LogDestinationPath { get; }
        public ObservableCollection<BulkMigrationInfo> MigrationJobs { get; }
        public ObservableCollection<PstFileInfo> ProcessingFiles { get; } = new();
        public ObservableCollection<PstFileInfo> ProcessedFiles { get; } = new();
        public ConcurrentQueue<QueueItem> ConcurrentQueue { get; } = new();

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

        /// <summary>Shows the job's PST in the Processing grid and queues it, once.</summary>
        public async Task AddFileToDataGrid(BulkMigrationInfo job)
        {
            lock (takenJobs)
            {
                if (!takenJobs.Add(job))
                    return;
            }
            var file = new PstFileInfo(job.PstFilePath, await Task.Run(() => CountItems(job)));
            await Dispatcher.UIThread.InvokeAsync(() => ProcessingFiles.Add(file));
            ConcurrentQueue.Enqueue(new QueueItem(file, job));
        }

        // Items the job will move: the checked types, at most 20 a folder in demo mode.
        private static int CountItems(BulkMigrationInfo job)
        {
            try
            {
                using var stream = new FileStream(job.PstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var pst = PersonalStorage.FromStream(stream);
                return Count(pst.RootFolder);
            }
            catch { return 0; }

            int Count(FolderInfo parent) => parent.GetSubFolders().Sum(f =>
                (BulkEWSOfficeHelper.IsIncluded(f.ContainerClass, job) ? (App.IsDemo ? Math.Min(20, f.ContentCount) : f.ContentCount) : 0)
                + (f.HasSubFolders ? Count(f) : 0));
        }

        public async Task StopProcessing()
        {
            globalCancellationTokenSource?.Cancel();
            ConcurrentQueue.Clear();
            foreach (var file in ProcessingFiles.ToList())
                CancelSource(file);
            await Dispatcher.UIThread.InvokeAsync(() => IsProcessing = false);
        }

        /// <summary>A row's Cancel: stops its migration, or takes a file that has not started out of the queue.</summary>
        public void CancelFileProcessing(PstFileInfo file)
        {
            CancelSource(file);
            if (file.Status != Status.Pending)
                return;
            var rest = ConcurrentQueue.Where(q => q.PstFileInfo != file).ToList();
            ConcurrentQueue.Clear();
            rest.ForEach(ConcurrentQueue.Enqueue);
            file.Status = Status.Canceled;
            file.Error = "Cancelled by user.";
            ProcessingFiles.Remove(file);
            ProcessedFiles.Add(file);
            FilesProcessed++;
        }

        private static void CancelSource(PstFileInfo file)
        {
            try { file.ProcessingCancellationTokenSource?.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>Opens a log file, or the log folder, with the system's handler.</summary>
        public void OpenInFileExplorer(string path)
        {
            if (File.Exists(path) || Directory.Exists(path))
                FileHelper.OpenUrl(path);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (Dispatcher.UIThread.CheckAccess())
                base.OnPropertyChanged(e);
            else
                Dispatcher.UIThread.Post(() => base.OnPropertyChanged(e));
        }
    }
}
