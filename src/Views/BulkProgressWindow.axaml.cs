/*
 * Runs a bulk migration of PST files into mailboxes and shows its progress in a window. When the
 * window opens, the first MaxConcurrency jobs are loaded into the grid. Start then drains the view
 * model's FileQueue: each file gets its own cancellation source, which is linked to a global one,
 * and it runs on a worker task behind a semaphore. Primary mailboxes are exported over Microsoft
 * Graph, and archive and group mailboxes over EWS. Each time a file ends, MoveProcessedFileAsync
 * moves it to the processed list, pulls in the next unstarted job and runs ProcessFilesAsync
 * again, so the pool refills one job at a time until MigrationJobs is exhausted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;

using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using GarbeRen.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using TreeksLicensingLibrary2;

using static GarbeRen.Views.MessageBox;

namespace GarbeRen;

public partial class BulkProgressWindow : Window
{
    /// <summary>
    /// Set to Ok when StartButton_Click finishes without an exception. It is set to Error on
    /// failure, on cancellation, or when the user confirms a stop from the close button.
    /// </summary>
    public Helpers.Enums.DialogResult Result { get; set; }
    /// <summary>
    /// Caps both the number of jobs loaded at open and the number of files exported at once. The
    /// value is never below 20: on 8 cores it is 20, on 32 cores it is 32.
    /// </summary>
    public int MaxConcurrency { get; set; } = Math.Max(Environment.ProcessorCount, 20);
    /// <summary>
    /// Holds the message from the last failed or cancelled run started by StartButton_Click. It is
    /// empty otherwise.
    /// </summary>
    public string Error { get; set; } = "";
    /// <summary>
    /// Supplies the hardware ID sent with the mailbox-limit request in CheckMailboxLimitAsync.
    /// </summary>
    private HardwareID hwid = new HardwareID();

    public BulkProgressWindow()
    {
        InitializeComponent();
    }

    private async void Window_Opened(object? sender, EventArgs e)
    {
        // Any other DataContext leaves the window empty and shows no prompt.
        if (DataContext is BulkProgressViewModel viewModel)
        {
            // Clearing both collections first means a reopened window starts from only the current
            // MigrationJobs.
            viewModel.ProcessingFiles.Clear();
            viewModel.FileQueue.Clear();

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.TotalFiles = viewModel.MigrationJobs.Count;
            }, Avalonia.Threading.DispatcherPriority.Background);

            // Only the first MaxConcurrency jobs are handed to the grid here. The rest are added
            // one by one as files finish, in MoveProcessedFileAsync.
            var initial = viewModel.MigrationJobs.Take(MaxConcurrency);

            foreach (var migrationInfo in initial)
            {
                await viewModel.AddFileToDataGrid(migrationInfo);
            }

            await MessageBox.ShowAsync(this.VisualRoot as Window, "Ready to start Bulk Migration! Click Start button to start the migration.", "Message", false, "OK");
        }
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BulkProgressViewModel viewModel)
            return;

        try
        {
            // In demo mode a notice is shown first. Choosing to activate opens the activation
            // dialog and never starts the run, and any result other than Ok also aborts it.
            if (App.IsDemo)
            {
                var demoWindow = new DemoNotificationWindow();
                await demoWindow.ShowDialog(this);

                if (demoWindow.ActivateNowRequested)
                {
                    await new ActivateWindow().ShowDialog(this);
                    return;
                }
                else if (demoWindow.Result != DialogResult.Ok)
                {
                    return;
                }
            }

            // UI state only
            await Dispatcher.UIThread.InvokeAsync(() => viewModel.IsProcessing = true, Avalonia.Threading.DispatcherPriority.MaxValue);

            // Create fresh cancellation token before starting
            viewModel.globalCancellationTokenSource = new CancellationTokenSource();
            // A new source per run means a stop from an earlier run does not cancel this one.
            // ProcessFilesAsync and MoveProcessedFileAsync both read this token.
            viewModel.globalCancellationToken = viewModel.globalCancellationTokenSource.Token;

            await ProcessFilesAsync(viewModel, viewModel.globalCancellationToken);

            Result = DialogResult.Ok;
        }
        catch (OperationCanceledException)
        {
            Error = "Process cancelled by user.";
            Result = DialogResult.Error;
        }
        catch (Exception ex)
        {
            // A blank exception message is replaced so Error is never empty on failure.
            Error = string.IsNullOrWhiteSpace(ex.Message) ? "An unexpected error occurred during migration." : ex.Message;
            Result = DialogResult.Error;
        }
        finally
        {
            // IsProcessing is cleared whether the run succeeded, failed or was cancelled.
            await Dispatcher.UIThread.InvokeAsync(() => viewModel.IsProcessing = false, Avalonia.Threading.DispatcherPriority.MaxValue);
        }
    }

    public async Task ProcessFilesAsync(BulkProgressViewModel viewModel, CancellationToken globalCancellationToken)
    {
        viewModel.IsProcessing = true;
        using var semaphore = new SemaphoreSlim(MaxConcurrency);
        var tasks = new List<Task>();

        // The loop dequeues until FileQueue is empty. Items enqueued later are handled by the
        // nested call from MoveProcessedFileAsync.
        while (viewModel.FileQueue.TryDequeue(out var item))
        {
            item.PstFileInfo.ProcessingCancellationTokenSource = new CancellationTokenSource();
            // The linked token cancels when either the global stop or this file's own source
            // fires. Either one stops only the work that observes this token.
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(globalCancellationToken, item.PstFileInfo.ProcessingCancellationToken);
            var token = linkedTokenSource.Token;

            // The format is a 12-hour clock without padding plus AM/PM. For example, 3:07:05 PM
            // gives "375 PM", so a file named archive.pst logs to "archive_375 PM.log".
            var time = DateTime.Now.ToString("hms tt");
            Directory.CreateDirectory(Path.Combine(viewModel.LogDestinationPath, "NordeLix"));
            item.PstFileInfo.LogPath = Path.Combine(viewModel.LogDestinationPath, "NordeLix", $"{Path.GetFileNameWithoutExtension(item.MigrationInfo.PstFilePath)}_{time}.log");

            // The mailbox-limit check is skipped in demo mode.
            if (!App.IsDemo)
            {
                item.PstFileInfo.Status = Status.Processing;
                item.PstFileInfo.StartTime = DateTime.Now;

                var checkMbLimit = await CheckMailboxLimitAsync(82, item.MigrationInfo.UserName, "error|");
                // Only a reply that mentions "mailbox limit." fails the file. Network or HTTP
                // errors come back as "error|" plus the message and do not match, so those files
                // still migrate.
                if (checkMbLimit == "You have reached mailbox limit." ||
                    checkMbLimit.Contains("mailbox limit.", StringComparison.OrdinalIgnoreCase))
                {
                    item.PstFileInfo.Status = Status.Failed;
                    item.PstFileInfo.Error = "You have reached mailbox limit.";

                    using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
                    {
                        fileLogWriter.WriteLine($"{DateTime.Now}:: Failed: You have reached mailbox limit. Please contact support for further assistance.");
                    }

                    item.PstFileInfo.EndTime = DateTime.Now;
                    // A rejected file is still passed to MoveProcessedFileAsync. This records it
                    // as processed and pulls the next job, so the pool does not shrink.
                    await MoveProcessedFileAsync(item, viewModel, token);
                    linkedTokenSource.Dispose();
                    continue;
                }
            }

            // The wait happens before the task is queued, so at most MaxConcurrency exports run at
            // once. Each slot is released in the task's finally block.
            await semaphore.WaitAsync(token);

            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    item.PstFileInfo.Status = Status.Processing;
                    item.PstFileInfo.StartTime = DateTime.Now;

                    using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
                    {
                        fileLogWriter.WriteLine($"{DateTime.Now}:: Starting Migration of '{Path.GetFileName(item.PstFileInfo.FilePath)}' to '{item.MigrationInfo.UserName}' {(item.MigrationInfo.SelectedMailboxType == MailboxType.Primary ? "[Primary Mailbox]" : (item.MigrationInfo.SelectedMailboxType == MailboxType.Archive ? "[Archive Mailbox]" : "[Group Mailbox]"))} {(item.MigrationInfo.IsIncrementalChecked ? "[Incremental]" : "")}");
                    }

                    // The prefix encodes the mailbox type and target folder. An archive job with
                    // SubFolderName "Old" gives "I$Old", and a primary job with no subfolder gives
                    // "P$Root".
                    string folderType = item.MigrationInfo.SelectedMailboxType switch
                    {
                        MailboxType.Archive => "I",
                        MailboxType.Group => "G",
                        _ => "P"
                    };
                    var folderName = string.IsNullOrEmpty(item.MigrationInfo.SubFolderName) ? "Root" : item.MigrationInfo.SubFolderName;
                    var folderTypeWithName = folderType + "$" + folderName;

                    var migOptions = new MigrationInfo()
                    {
                        Server = item.MigrationInfo.Server,
                        CredentialId = viewModel.Credentials.Id,
                        Prefix = folderTypeWithName,
                        PstFilePath = item.MigrationInfo.PstFilePath ?? "",
                        UserEmail = item.MigrationInfo.UserName ?? "",
                        Mails = item.MigrationInfo.IsMail,
                        Contacts = item.MigrationInfo.IsContact,
                        Calendar = item.MigrationInfo.IsCalendar,
                        Tasks = item.MigrationInfo.IsTask,
                        Notes = item.MigrationInfo.IsNote,
                        LogFilePath = item.PstFileInfo.LogPath
                    };

                    try
                    {
                        // The tracker is stored on PstFileInfo so the stop and close handlers can
                        // also dispose it.
                        item.PstFileInfo.Tracker = new IncrementalHelper(migOptions);

                        using var stream = new FileStream(item.MigrationInfo.PstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
                        using var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(stream);
                        var folder = pst.RootFolder;

                        // Handle different export methods based on mailbox type
                        if (item.MigrationInfo.SelectedMailboxType == MailboxType.Primary)
                        {
                            // Primary mailboxes go through Graph. Archive and group mailboxes take
                            // the EWS path.
                            await ExportUsingGraph(folder, pst, item, viewModel, item.PstFileInfo.Tracker, token);
                        }
                        else
                        {
                            await ExportUsingEWS(folder, pst, item, viewModel, item.PstFileInfo.Tracker, token);
                        }
                    }
                    finally
                    {
                        DisposeTrackerSafely(item.PstFileInfo.Tracker);
                    }

                    // Both export methods catch their own errors and set Failed or Canceled. Only
                    // a status still at Processing means success.
                    if (item.PstFileInfo.Status == Status.Processing)
                    {
                        item.PstFileInfo.Status = Status.Completed;
                        using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
                        {
                            fileLogWriter.WriteLine($"{DateTime.Now}:: Migration completed.");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    item.PstFileInfo.Status = Status.Failed;
                    item.PstFileInfo.Error = "Cancelled by user";
                    using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
                    {
                        fileLogWriter.WriteLine($"{DateTime.Now}:: Process cancelled by user.");
                    }
                    // Rethrowing makes Task.WhenAll fault, so StartButton_Click records the run as
                    // cancelled by the user.
                    throw;
                }
                catch (Exception ex)
                {
                    item.PstFileInfo.Status = Status.Failed;
                    item.PstFileInfo.Error = ex.Message;
                    using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
                    {
                        fileLogWriter.WriteLine($"{DateTime.Now}:: Process failed: {ex.Message}");
                    }
                }
                finally
                {
                    item.PstFileInfo.ProcessingCancellationTokenSource?.Dispose();
                    item.PstFileInfo.EndTime = DateTime.Now;
                    // The slot is released before moving the file on. The nested ProcessFilesAsync
                    // started from MoveProcessedFileAsync uses its own semaphore.
                    semaphore.Release();
                    await MoveProcessedFileAsync(item, viewModel, token);
                    linkedTokenSource.Dispose();
                }
            }, token));
        }

        await Task.WhenAll(tasks);
    }

    private async Task ExportUsingGraph(Aspose.Email.Storage.Pst.FolderInfo folder, Aspose.Email.Storage.Pst.PersonalStorage pst, QueueItem item, BulkProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
    {
        // The Graph client is built from the stored app credentials and disposed when the export
        // ends.
        using var graphClient = BulkGraphOfficeHelper.CreateGraphClient(
            viewModel.Credentials.ClientId,
            viewModel.Credentials.TenantId,
            viewModel.Credentials.ClientSecret);

        using var graphHelper = new BulkGraphOfficeHelper(graphClient, viewModel);

        string? targetFolderId = null;
        // A blank SubFolderName leaves targetFolderId null. Only a non-blank name creates or
        // reuses a folder in the user's mailbox.
        if (!string.IsNullOrWhiteSpace(item.MigrationInfo.SubFolderName))
        {
            targetFolderId = await graphHelper.GetOrCreateO365Folder(item.MigrationInfo.SubFolderName, item.MigrationInfo.UserName);
        }

        try
        {
            await graphHelper.MigrateGraphPstFolders(folder, pst, item, graphHelper, viewModel, tracker, token, targetFolderId);
        }
        catch (OperationCanceledException)
        {
            item.PstFileInfo.Status = Status.Canceled;
            item.PstFileInfo.Error = "Cancelled by user.";
            item.PstFileInfo.EndTime = DateTime.Now;

            using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
            {
                fileLogWriter.WriteLine($"{DateTime.Now}:: Cancelled by user.");
            }
        }
        catch (Exception ex)
        {
            item.PstFileInfo.Status = Status.Failed;
            item.PstFileInfo.Error = ex.Message;
            using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
            {
                fileLogWriter.WriteLine($"{DateTime.Now}:: Failed: {ex.Message}");
            }
        }
    }

    private async Task ExportUsingEWS(Aspose.Email.Storage.Pst.FolderInfo folder, Aspose.Email.Storage.Pst.PersonalStorage pst, QueueItem item, BulkProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
    {
        var tokenManager = BulkEWSOfficeHelper.CreateTokenManager(
            viewModel.Credentials.ClientId,
            viewModel.Credentials.TenantId,
            viewModel.Credentials.ClientSecret);

        var bulkEWSHelper = new BulkEWSOfficeHelper(tokenManager, viewModel);

        // The token request passes the file's log path, so token errors can land in that file's
        // log.
        var accessToken = await bulkEWSHelper.GetTokenAsync(item.PstFileInfo.LogPath);

        var ewsService = new Microsoft.Exchange.WebServices.Data.ExchangeService()
        {
            Url = new Uri("https://" + item.MigrationInfo.Server + "/EWS/Exchange.asmx"),
            Credentials = new Microsoft.Exchange.WebServices.Data.OAuthCredentials(accessToken)
        };

        Microsoft.Exchange.WebServices.Data.FolderId? rootFolderId = null;
        // Group jobs resolve the group mailbox root using the signed-in account's username. All
        // other EWS jobs resolve the user's in-place archive root.
        if (item.MigrationInfo.SelectedMailboxType == MailboxType.Group)
        {
            rootFolderId = await bulkEWSHelper.GetGroupMailboxRootFolderId(ewsService, item, viewModel.Credentials.Username);
        }
        else
        {
            rootFolderId = await bulkEWSHelper.GetInPlaceArchiveRootFolderId(ewsService, item);
        }

        // Without a root folder nothing can be exported. The file is marked Failed and the method
        // returns before any migration starts.
        if (rootFolderId == null)
        {
            item.PstFileInfo.Status = Status.Failed;
            item.PstFileInfo.Error = "Unable to retrieve In-Place Archive folder.";
            using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
            {
                fileLogWriter.WriteLine($"{DateTime.Now} Unable to retrieve In-Place Archive folder.");
            }
            return;
        }

        var targetFolderId = rootFolderId;
        if (!string.IsNullOrWhiteSpace(item.MigrationInfo.SubFolderName))
        {
            using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
            {
                fileLogWriter.WriteLine($"{DateTime.Now} Creating archive folder: {item.MigrationInfo.SubFolderName}");
            }

            // Group subfolders are created under the credential account, and archive subfolders
            // under the target user. "IPF.Note" makes it a mail folder.
            string folderOwner = item.MigrationInfo.SelectedMailboxType == MailboxType.Group ? viewModel.Credentials.Username : item.MigrationInfo.UserName;
            targetFolderId = await bulkEWSHelper.CreateSubFolder(ewsService, rootFolderId, item.MigrationInfo.SubFolderName, folderOwner, "IPF.Note");
        }

        try
        {
            await bulkEWSHelper.MigratePstFolders(folder, pst, ewsService, tracker, item, viewModel, token, targetFolderId);
        }
        catch (OperationCanceledException)
        {
            item.PstFileInfo.Status = Status.Canceled;
            item.PstFileInfo.Error = "Cancelled by user.";
            item.PstFileInfo.EndTime = DateTime.Now;

            using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
            {
                fileLogWriter.WriteLine($"{DateTime.Now}:: Cancelled by user.");
            }
        }
        catch (Exception ex)
        {
            item.PstFileInfo.Status = Status.Failed;
            item.PstFileInfo.Error = ex.Message;
            using (StreamWriter fileLogWriter = new StreamWriter(item.PstFileInfo.LogPath, true))
            {
                fileLogWriter.WriteLine($"{DateTime.Now}:: Failed: {ex.Message}");
            }
        }
        finally
        {
            // The EWS helper is disposed whether migration succeeded, failed or was cancelled.
            bulkEWSHelper.Dispose();
        }
    }

    public async Task MoveProcessedFileAsync(QueueItem item, BulkProgressViewModel viewModel, CancellationToken cancellationToken)
    {
        try
        {
            // Files that are not in a final state are left untouched, including their tracker
            // disposal in the finally block below.
            if (item.PstFileInfo.Status == Status.Completed || item.PstFileInfo.Status == Status.Failed || item.PstFileInfo.Status == Status.Canceled)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProcessingFiles.Remove(item.PstFileInfo);
                    viewModel.MigrationJobs.Remove(item.MigrationInfo);
                    item.PstFileInfo.EndTime = DateTime.Now;

                    // The Contains check keeps FilesProcessed from counting a file twice.
                    // StopButton_Click may already have moved the same file.
                    if (!viewModel.ProcessedFiles.Contains(item.PstFileInfo))
                    {
                        viewModel.ProcessedFiles.Add(item.PstFileInfo);
                        viewModel.FilesProcessed++;
                    }
                }, Avalonia.Threading.DispatcherPriority.Background);

                // The next job is the first one whose PST path is in neither ProcessingFiles nor
                // ProcessedFiles. Because finished jobs are removed from MigrationJobs above, the
                // pool refills in job order.
                var nextItem = await Dispatcher.UIThread.InvokeAsync(() => viewModel.MigrationJobs
                .FirstOrDefault(x =>
                !viewModel.ProcessingFiles.Any(p => p.FilePath == x.PstFilePath) &&
                !viewModel.ProcessedFiles.Any(p => p.FilePath == x.PstFilePath)));
                if (nextItem != null)
                {
                    await viewModel.AddFileToDataGrid(nextItem);
                }

                // This re-enters ProcessFilesAsync for whatever is queued, using the run's global
                // token rather than this file's linked token.
                if (viewModel.FileQueue.Count > 0)
                {
                    await ProcessFilesAsync(viewModel, viewModel.globalCancellationToken);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other errors are written to the finished file's log. Cancellation is swallowed
            // silently by the next catch.
            LoggingHelper.Log(item.PstFileInfo.LogPath, $"{DateTime.Now}:: Failed to start the next file: {ex.Message}");
        }
        catch (Exception) { }
        finally
        {
            // The tracker may already be disposed by the worker task. A repeat goes through
            // DisposeTrackerSafely, which ignores exceptions from Dispose.
            DisposeTrackerSafely(item.PstFileInfo.Tracker);
        }
    }

    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BulkProgressViewModel viewModel)
            return;

        // When nothing is running the window just closes. A running migration needs confirmation
        // first, and a refusal keeps it open and running.
        if (viewModel.IsProcessing)
        {
            var result = await MessageBox.ShowAsync(this.VisualRoot as Window, "Are you sure! you want to stop processing files?", "Confirm", true, "Yes");
            if (result == MessageBoxResult.Ok)
            {
                await viewModel.StopProcessing();
                viewModel.IsProcessing = false;

                // Trackers of both running and finished files are disposed before closing.
                foreach (var file in viewModel.ProcessingFiles.Concat(viewModel.ProcessedFiles).ToList())
                {
                    DisposeTrackerSafely(file.Tracker);
                }

                Result = DialogResult.Error;
                this.Close();
            }
        }
        else
        {
            this.Close();
        }
    }

    /// <summary>
    /// Lets the user drag the borderless window by this element.
    /// </summary>
    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        var result = await MessageBox.ShowAsync(this.VisualRoot as Window, "Are you sure! you want to stop processing files?", "Confirm", true, "Yes");
        if (result == MessageBoxResult.Ok)
        {
            if (DataContext is BulkProgressViewModel viewModel)
            {
                await viewModel.StopProcessing();
                viewModel.IsProcessing = false;

                try
                {
                    // The list is copied first because items are removed from ProcessingFiles
                    // inside the loop.
                    foreach (var file in viewModel.ProcessingFiles.ToList())
                    {
                        try
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProcessingFiles.Remove(file);
                                file.EndTime = DateTime.Now;

                                if (!viewModel.ProcessedFiles.Contains(file))
                                {
                                    viewModel.ProcessedFiles.Add(file);
                                    viewModel.FilesProcessed++;
                                }
                                // Status is judged by item counts. 120 of 120 items gives
                                // Completed, and 80 of 120 gives Failed.
                                file.Status = file.ProcessedItems == file.TotalItems ? Status.Completed : Status.Failed;
                            }, Avalonia.Threading.DispatcherPriority.Background);
                        }
                        catch (Exception) { }
                        finally
                        {
                            DisposeTrackerSafely(file.Tracker);
                        }
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Disposes a tracker and ignores any exception from Dispose. A null tracker is skipped.
    /// </summary>
    private void DisposeTrackerSafely(IncrementalHelper tracker)
    {
        try
        {
            tracker?.Dispose();
        }
        catch
        {
        }
        finally
        {
            tracker = null;
        }
    }

    /// <summary>
    /// Posts a form-encoded activation query with the hardware ID, product ID and escaped email,
    /// and returns the raw response body. A null email is sent as empty.
    /// </summary>
    public async Task<string> CheckMailboxLimitAsync(int productId, string email, string errorPrefix = "error|")
    {
        string res;
        try
        {
            string postData = $"qt=activate-mailbox&hwid={hwid.get_ActualHardwareID(true)}&productid={productId}&email={Uri.EscapeDataString(email ?? "")}";
            using var httpContent = new StringContent(postData, Encoding.UTF8, "application/x-www-form-urlencoded");
            using var request = new HttpClient();
            using var response = await request.PostAsync("http://api.licensing-service.example", httpContent);
            // A non-success status throws here, so it is returned as errorPrefix plus the message,
            // the same as a network failure.
            response.EnsureSuccessStatusCode();
            res = await response.Content.ReadAsStringAsync();
        }
        catch (Exception e)
        {
            res = errorPrefix + e.Message;
        }
        return res;
    }
}
