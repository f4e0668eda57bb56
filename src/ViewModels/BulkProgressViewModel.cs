using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Models;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;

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

        /// <summary>Shows the job's PST in the Processing grid and queues it.</summary>
        public async Task AddFileToDataGrid(BulkMigrationInfo job)
        {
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
            //
            ConcurrentQueue.Clear();
            foreach (var file in ProcessingFiles.ToList())
                ;
            await Dispatcher.UIThread.InvokeAsync(() => IsProcessing = false);
        }

        public void CancelFileProcessing(PstFileInfo file)
        {
            if (file != null)
                ;
        }

        private static void CancelSource(PstFileInfo file)
        {
            try { file.ProcessingCancellationTokenSource?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void OpenInFileExplorer(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !(File.Exists(path) || Directory.Exists(path)))
                return;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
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
