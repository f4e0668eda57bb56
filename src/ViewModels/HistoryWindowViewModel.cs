/*
 * Lists past migration runs stored as per-run folders under the local application data directory,
 * and lets the user page through, open or delete them. LoadHistoryData resets state and builds
 * folderList newest first. LoadMoreHistoryInternal then walks that list from _loadedCount, turns
 * each usable folder into a HistoryInfo through LoadHistoryFromIncremental, and adds it on the UI
 * thread. That loader reads run counters through IncrementalHelper, then opens the recorded PST
 * and totals its items with the recursive GetTotalCount, which applies ExcludedFolders and the
 * per-type flags in MigrationInfo. LoadHistoryData must run before LoadMoreHistory, because paging
 * relies on the folderList, _loadedCount and _totalCount that it sets.
 */
using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeRen.Helpers;
using GarbeRen.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GarbeRen.ViewModels
{
    public partial class HistoryWindowViewModel : ViewModelBase
    {
        [ObservableProperty] public bool isLoading;
        /// <summary>
        /// Generates HasMore, which is recomputed after each page and is also the guard
        /// LoadMoreHistory checks before loading more.
        /// </summary>
        [ObservableProperty] private bool hasMore = false;
        private bool _isPageLoading = false;

        /// <summary>
        /// True while a page is being read; LoadMoreHistory refuses to start while it is set, so
        /// two pages never read the same Skip range.
        /// </summary>
        public bool IsPageLoading
        {
            get => _isPageLoading;
            set => SetProperty(ref _isPageLoading, value);
        }

        public ObservableCollection<HistoryInfo> HistoryCollection { get; set; } = new ObservableCollection<HistoryInfo>();
        /// <summary>
        /// GetTotalCount matches these names as case-insensitive substrings of a folder's display
        /// name, not as exact names. Any folder whose name contains "Files" or "Archive", for
        /// example, counts as zero along with all its subfolders.
        /// </summary>
        private ImmutableHashSet<string> ExcludedFolders =
        [
            "Open Later",
            "JunkMail", "Conversation Action Settings","Deletions",
            "Directory", "News Feed", "Junk E-Mail", "Quick Step Settings", "Recovered Items",
            "sent mail",
            "Junk E-Mail", "Permission settings", "Purges",
            "Conflicts", "RSS Feeds", "Sent Items", "Spooler Queue",
            "Suggested Contacts", "Local Failures", "Server Failures",
            "Sync Issues", "Versions", "To-Do Search",
            "Conversation Action Settings",
            "Archive", "Files", "Frequently Used Contacts", "Calendar Logging", "Orphans",  "Companies",
            "Birthdays", "Anniversaries", "Journal", "Organization", "Quick Contacts"
        ];
        // ✅ Open folder in File Explorer
        [RelayCommand]
        public async Task OpenInFileExplorer(string path)
        {
            if (!string.IsNullOrEmpty(path) && Path.Exists(path))
            {
                try
                {
                    await Task.Run(() =>
                    {
                        // With UseShellExecute the shell picks the handler, so a directory opens
                        // in the file manager and a file opens in its associated program; an
                        // exception thrown inside Task.Run surfaces at the await and reaches the
                        // catch below.
                        Process.Start(new ProcessStartInfo()
                        {
                            FileName = path,
                            UseShellExecute = true
                        });
                    });
                }
                catch (Exception ex)
                {
                    await Views.MessageBox.ShowAsync(App.TopLevel as Avalonia.Controls.Window, "Failed to open: " + ex.Message, "Error", false, "OK");
                }
            }
        }

        [RelayCommand]
        public async Task DeleteHistory(HistoryInfo info)
        {
            if (info is null)
                return;

            // Exceptions of other types, including any raised by Task.Run, are swallowed by the
            // outer catch, so the command never throws.
            try
            {
                var folder = info.DbFolderPath;

                // A blank or missing folder skips deletion, and the finally block still decides
                // whether the entry leaves the list.
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            Directory.Delete(folder, recursive: true);
                        }
                        catch (IOException)
                        {
                            // first failure → retry after resetting file attributes
                            try
                            {
                                // Read-only or otherwise flagged files can make the recursive
                                // delete fail, so every file's attributes are reset to Normal and
                                // the delete is retried exactly once; a second failure is
                                // swallowed.
                                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                                {
                                    File.SetAttributes(file, FileAttributes.Normal);
                                }
                                Directory.Delete(folder, recursive: true);
                            }
                            catch
                            {
                                // silent
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // again try fallback
                            try
                            {
                                // Same attribute reset and single retry as the IOException path,
                                // for access-denied failures.
                                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                                {
                                    File.SetAttributes(file, FileAttributes.Normal);
                                }
                                Directory.Delete(folder, recursive: true);
                            }
                            catch
                            {
                                // silent failure
                            }
                        }

                    });
                }
            }
            catch
            {
                // silent failure — no messages, no logs shown
            }
            finally
            {
                // an entry whose folder could not be deleted stays listed
                if (HistoryCollection.Contains(info) && !Directory.Exists(info.DbFolderPath))
                    HistoryCollection.Remove(info);
            }
        }

        // Load all history data from the local application data folder
        public async Task LoadHistoryData()
        {
            // IsLoading covers the whole reload, while IsPageLoading is toggled per page inside
            // LoadMoreHistoryInternal.
            IsLoading = true;
            HistoryCollection.Clear();
            // Resetting the counter together with the collection keeps Skip in
            // LoadMoreHistoryInternal aligned with the new folderList.
            _loadedCount = 0;

            string rootPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NordeLix PST to Office 365 Migration Tool"
            );

            // With no root directory there is nothing to page, so HasMore is cleared and
            // folderList and _totalCount keep their previous values.
            if (!Directory.Exists(rootPath))
            {
                IsLoading = false;
                HasMore = false;
                return;
            }

            // 1. Get all folders in descending order of creation time
            folderList = Directory.GetDirectories(rootPath)
                                  .Where(f => !f.Contains("WebView2UserData"))
                                  .OrderByDescending(d => {
                                      // Paths containing "WebView2UserData" are filtered out
                                      // above. A folder whose creation time can't be read gets
                                      // DateTime.MinValue and sorts to the end.
                                      try { return Directory.GetCreationTime(d); } catch { return DateTime.MinValue; }
                                  })
                                  .ToList();

            _totalCount = folderList.Count;
            // Loads the first page of up to InitialLoadCount entries; IsLoading is cleared only
            // after the loop finishes.
            await LoadMoreHistoryInternal(InitialLoadCount);
            IsLoading = false;
        }

        private int _loadedCount = 0;
        private int _totalCount = 0;

        /// <summary>
        /// Example: with 25 run folders, the first page takes Math.Min(25, 20) = 20 and leaves
        /// HasMore true. The next LoadMoreHistory takes Math.Min(5, 10) = 5, after which
        /// _loadedCount is 25 and HasMore becomes false.
        /// </summary>
        private const int InitialLoadCount = 20;
        private const int PageLoadCount = 10;

        /// <summary>
        /// Run folder paths, newest first, replaced on each LoadHistoryData and indexed by
        /// _loadedCount while paging.
        /// </summary>
        public List<string> folderList = new List<string>();

        [RelayCommand]
        public async Task LoadMoreHistory()
        {
            if (!HasMore || IsPageLoading) return;
            await LoadMoreHistoryInternal(PageLoadCount);
        }

        private async Task LoadMoreHistoryInternal(int count)
        {
            // _loadedCount counts folders consumed, not entries shown, so this stops once every
            // folder has been visited.
            if (_loadedCount >= _totalCount) {
                HasMore = false;
                return;
            }
            
            IsPageLoading = true;
            int toTake = Math.Min(_totalCount - _loadedCount, count);
            
            var foldersToLoad = folderList.Skip(_loadedCount).Take(toTake);

            foreach (var folder in foldersToLoad)
            {
                // Any failure while reading a folder still counts that folder as consumed, so the
                // next page does not retry it.
                try
                {
                    var infoPath = Path.Combine(folder, "info.json");
                    var successDb = Path.Combine(folder, "success.db");
                    var skippedDb = Path.Combine(folder, "skipped.db");
                    var failedDb = Path.Combine(folder, "failed.db");
                    
                    // A folder lacking info.json, or having none of the three database
                    // directories, is consumed without adding an entry. A page can therefore show
                    // fewer than count items while paging still advances.
                    if (!File.Exists(infoPath) ||
                        (!Directory.Exists(successDb) && !Directory.Exists(skippedDb) && !Directory.Exists(failedDb)))
                    {
                        _loadedCount++;
                        continue;
                    }

                    // Reading the databases and the PST runs on the thread pool. The add and the
                    // counter increment are then marshalled together to the UI thread, which owns
                    // HistoryCollection.
                    var history = await Task.Run(async () => await LoadHistoryFromIncremental(folder));
                    
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        HistoryCollection.Add(history);
                        _loadedCount++;
                    });
                }
                catch { _loadedCount++; }
            }

            HasMore = _loadedCount < _totalCount;
            IsPageLoading = false;
        }

        private async Task<HistoryInfo> LoadHistoryFromIncremental(string dbFolderPath)
        {
            string pstFilePath = "Unknown";
            string email = "Unknown";
            string logFile = "Unknown";
            MigrationInfo migrationInfo;
            int successCount = 0;
            int skippedCount = 0, failedCount = 0, failedAttachmentCount = 0;

            // All values are copied out of the helper before it is disposed. An exception from
            // opening it propagates to LoadMoreHistoryInternal, which skips the folder.
            using (var reader = new IncrementalHelper(dbFolderPath, isHistoryOnly: true))
            {
                pstFilePath = reader.MigrationInfo.PstFilePath ?? "Unknown";
                email = reader.MigrationInfo.UserEmail ?? "Unknown";
                logFile = reader.MigrationInfo.LogFilePath ?? "Unknown";
                successCount = reader.GetSuccessEntryCount();
                skippedCount = reader.GetSkippedCount();
                failedCount = reader.GetFailedEntryCount();
                failedAttachmentCount = reader.GetFailedAttachmentCount();
                migrationInfo = reader.MigrationInfo;
            }

            // Date is the run folder's creation time, left null if the folder is gone or can't be
            // read.
            DateTime? creationDate = null;
            try
            {
                var dirInfo = new DirectoryInfo(dbFolderPath);
                if (dirInfo.Exists)
                    creationDate = dirInfo.CreationTime;
            }
            catch { }

            var history = new HistoryInfo
            {
                PstFileName = Path.GetFileName(pstFilePath),
                PstFilePath = pstFilePath,
                UserEmail = email,
                LogFilePath = logFile,
                DbFolderPath = dbFolderPath,
                SuccessCount = successCount,
                SkippedCount = skippedCount,
                FailedCount = failedCount,
                FailedAttachmentCount = failedAttachmentCount,
                Date = creationDate
            };

            // The PST is opened read-only at the path recorded for the run. If that path is
            // "Unknown" or the file has moved, the exception is swallowed and TotalItems keeps its
            // default, while the other counters are still returned.
            try
            {
                using (var stream = new FileStream(history.PstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var pst = PersonalStorage.FromStream(stream))
                {
                    history.TotalItems = await GetTotalCount(pst.RootFolder, migrationInfo);
                }
            }
            catch { }

            return history;
        }
        private async Task<int> GetTotalCount(FolderInfo folder, MigrationInfo migrationInfo)
        {
            // Stripping the suffix turns "Sent Items (This computer only)" into "Sent Items",
            // which then matches ExcludedFolders and returns 0.
            string folderName = folder.DisplayName.Replace(" (This computer only)", "");

            if (ExcludedFolders.Any(f => folderName.Contains(f, StringComparison.OrdinalIgnoreCase)))
            {
                return 0;
            }

            bool isAllowed = true;

            // Type checks run in order and the first match wins, by name substring or by container
            // class. A folder whose name contains both "Contacts" and "Calendar" is gated by the
            // Contacts flag, and folders matching no type stay allowed.
            if (folderName.Contains("Contacts", StringComparison.OrdinalIgnoreCase) || folder.ContainerClass == "IPF.Contact") isAllowed = migrationInfo.Contacts;
            else if (folderName.Contains("Calendar", StringComparison.OrdinalIgnoreCase) || folder.ContainerClass == "IPF.Appointment") isAllowed = migrationInfo.Calendar;
            else if (folderName.Contains("Tasks", StringComparison.OrdinalIgnoreCase) || folder.ContainerClass == "IPF.Task") isAllowed = migrationInfo.Tasks;
            else if (folderName.Contains("Notes", StringComparison.OrdinalIgnoreCase) || folder.ContainerClass == "IPF.StickyNote") isAllowed = migrationInfo.Notes;

            // An excluded or disallowed folder returns before recursion, so none of its subfolders
            // are counted either.
            if (!isAllowed)
            {
                return 0;
            }

            int count = folder.ContentCount;

            // Contacts and Calendar folders count only their own items, while other folders add
            // the recursive totals of their subfolders. Example: an Inbox holding 40 items with
            // one child holding 10 yields 50.
            if (!folderName.Contains("Contacts", StringComparison.OrdinalIgnoreCase) &&
                !folderName.Contains("Calendar", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var subFolder in folder.EnumerateFolders())
                {
                    count += await GetTotalCount(subFolder, migrationInfo);
                }
            }

            return count;
        }
    }
}
