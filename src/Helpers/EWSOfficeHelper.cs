/*
 * Moves items from an Aspose PST file into an Exchange mailbox over EWS, using OAuth app tokens
 * from an EWSTokenManager. The caller first gets a target root folder id (the in-place archive
 * root or a group mailbox root). It then calls MigratePstFile, which walks the checked tree nodes,
 * finds or creates a matching Exchange folder for each one, and recurses through
 * MigrateFolderAsync. Each folder's messages are filtered by date and message class and uploaded
 * through EwsUploader in batches of twenty. MigrateFailedMessages replays the tracker's failed
 * entries the same way. Before each bind, search or upload batch, ConfigureExchangeService and the
 * credential helpers restamp the service's impersonation, headers and token.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace GarbeRen.Helpers
{
    /// <summary>
    /// Disposing releases the token manager built in the constructor.
    /// </summary>
    public class EWSOfficeHelper : IDisposable
    {
        private EWSTokenManager _tokenManager;
        private ExportProgressViewModel _viewModel;
        /// <summary>
        /// A single scope is requested for the app token: the `.default` permission set granted to
        /// the app on the Exchange Online resource.
        /// </summary>
        private static readonly string[] _scopes = new[] { "https://outlook.office365.com/.default" };
        /// <summary>
        /// Serialises appends from concurrent tasks on this instance, so lines written to the same
        /// log file don't interleave.
        /// </summary>
        private readonly object _logSync = new object();
        
        /// <summary>
        /// Append a log line to "logs (current hms tt ).log" in the NordeLix folder under the history's LogFilePath.
        /// Failures are ignored.
        /// </summary>
        public void Log(string message, HistoryInfo history)
        {
            try
            {
                
                // Path.Combine throws when LogFilePath is null, including when history itself is
                // null. The catch below swallows that, so logging then does nothing.
                string baseDir = System.IO.Path.Combine(history?.LogFilePath, "NordeLix");
                if (string.IsNullOrWhiteSpace(baseDir)) return;

                System.IO.Directory.CreateDirectory(baseDir);
                // The format "hms tt" gives the hour, minute and second without padding, plus the
                // AM/PM designator. For example, 3:07:09 PM becomes "379 PM", so the file name
                // changes from one second to the next.
                string timeStamp = DateTime.Now.ToString("hms tt");
                string logPath = System.IO.Path.Combine(baseDir, $"logs ({timeStamp} ).log");

                lock (_logSync)
                {
                    System.IO.File.AppendAllText(logPath, $"{DateTime.Now}:: {message}{Environment.NewLine}");
                }
            }
            catch { /* swallow */ }
        }
        /// <summary>
        /// The constructor replaces this with the config it is given; the default instance only
        /// exists until then.
        /// </summary>
        public MigrationConfig _config { set; get; } = new MigrationConfig();

        public EWSOfficeHelper(string clientId, string tenantId, string clientSecret, MigrationConfig config, ExportProgressViewModel viewModel)
        {
            _config = config;
            // The token manager is built from the app's client id, tenant and secret together with
            // the scope above. It is the only source of the access tokens placed on the service.
            _tokenManager = new EWSTokenManager(
                    clientId,
                    tenantId,
                    clientSecret,
                    _scopes);

            _viewModel = viewModel;
        }

        /// <summary>
        /// If no token manager exists, this writes a line to the view model's log file and throws.
        /// Otherwise it returns the manager's token, which callers wrap in OAuthCredentials.
        /// </summary>
        public async Task<string> GetTokenAsync()
        {
            if (_tokenManager == null)
            {
                using (var writer = new StreamWriter(_viewModel.LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now} [TokenManager is not initialized. Please call InitializeAuth first.]");
                }
                throw new InvalidOperationException("TokenManager is not initialized.");
            }

            return await _tokenManager.GetValidTokenAsync();
        }

        /// <summary>
        /// Validate an email address via EWS ResolveName against the directory.
        /// The ExchangeService must have credentials set before calling.
        /// Returns true if at least one match exists; false otherwise.
        /// </summary>
        public bool IsValidEmailAddress(ExchangeService service, string email)
        {
           
            try
            {   
                // A null folder list with DirectoryOnly searches only the directory. Passing false
                // skips contact details, since only the match count matters here.
                var result = service.ResolveName(
                    email,
                    null,             // search Global Address List
                    ResolveNameSearchLocation.DirectoryOnly,
                    false);

                return result != null && result.Count > 0;
            }
            catch (ServiceResponseException ex)
            {
                // Only EWS service errors are caught and turned into false. Other exceptions, such
                // as transport failures, reach the caller.
                Console.WriteLine("EWS ResolveName failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// This runs before every bind, folder search and migration pass, and again after a
        /// credential refresh. Each call therefore also issues a fresh client request id. Any
        /// exception raised while setting these values is swallowed.
        /// </summary>
        public void ConfigureExchangeService(ExchangeService service, string userEmail)
        {
            try
            {
                service.KeepAlive = true;
                service.PreAuthenticate = true;
                service.ReturnClientRequestId = true;
                service.ClientRequestId = Guid.NewGuid().ToString();
                service.UseDefaultCredentials = false;

                // Anchor mailbox for faster routing
                if (!service.HttpHeaders.ContainsKey("X-AnchorMailbox"))
                    service.HttpHeaders.Add("X-AnchorMailbox", userEmail);
                else
                    service.HttpHeaders["X-AnchorMailbox"] = userEmail;

                // Prefer same server affinity for checkpointing
                if (!service.HttpHeaders.ContainsKey("X-PreferServerAffinity"))
                    service.HttpHeaders.Add("X-PreferServerAffinity", "true");
                else
                    service.HttpHeaders["X-PreferServerAffinity"] = "true";

                // Impersonation is set only for a non-blank address. A blank one, as
                // CreateSubFolder passes when there is no view model, still sets the anchor header
                // to empty but leaves any earlier ImpersonatedUserId unchanged.
                if (!string.IsNullOrWhiteSpace(userEmail))
                {
                    service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userEmail);
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task EnsureValidOAuthAsync(ExchangeService service)
        {
            // The credentials are replaced on every call, so each bind, folder pass and upload
            // batch uses whatever token GetTokenAsync returns at that moment.
            service.Credentials = new OAuthCredentials(await GetTokenAsync());
        }

        /// <summary>
        /// When force is true, the manager is asked for a new token through ForceRefreshAsync
        /// instead of GetValidTokenAsync. Afterwards the mailbox settings are reapplied, because
        /// ConfigureExchangeService also renews the request id.
        /// </summary>
        public async Task RefreshOAuthCredentialsAsync(ExchangeService service, bool force = false)
        {
            if (_tokenManager == null)
                throw new InvalidOperationException("TokenManager is not initialized.");

            var accessToken = force
                ? await _tokenManager.ForceRefreshAsync()
                : await _tokenManager.GetValidTokenAsync();

            service.Credentials = new OAuthCredentials(accessToken);

            // Reapply the configuration for the selected target mailbox.
            if (_viewModel != null)
            {
                // For group mailboxes, the signed-in user's address is used for impersonation and
                // anchoring, while the group is addressed through the folder id. Every other mode
                // impersonates the target mailbox itself.
                string userEmail = _viewModel.SelectedMailboxOption == Enums.MailboxType.Group
                    ? _viewModel.UserEmail
                    : _viewModel.TargetMailbox;
                ConfigureExchangeService(service, userEmail);
            }
        }

        public async Task<FolderId> GetInPlaceArchiveRootFolderId(ExchangeService service, ExportProgressViewModel viewModel)
        {
            ConfigureExchangeService(service, viewModel.TargetMailbox);
            await EnsureValidOAuthAsync(service);

            // The synchronous EWS Bind runs on the thread pool so the calling thread is not
            // blocked, and only the bound folder's id is kept.
            return (await Task.Run(() => Folder.Bind(service, WellKnownFolderName.ArchiveMsgFolderRoot))).Id;
        }
        public async Task<FolderId> GetGroupMailboxRootFolderId(ExchangeService service, ExportProgressViewModel viewModel)
        {
            ConfigureExchangeService(service, viewModel.UserEmail);
            await EnsureValidOAuthAsync(service);

            // The group's root is addressed by naming the group mailbox in the FolderId, because
            // the service impersonates the user rather than the group. IdOnly plus two properties
            // keeps the bind response small.
            var groupRootId = new FolderId(WellKnownFolderName.MsgFolderRoot, mailbox: viewModel.TargetMailbox);
            var propSet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName, FolderSchema.ParentFolderId);

            return (await Task.Run(() => Folder.Bind(service, groupRootId, propSet))).Id;
        }

        public async Task<FolderId> CreateSubFolder(ExchangeService service, FolderId parentFolderId, string folderName, string folderClass = null)
        {
            await EnsureValidOAuthAsync(service);
            // This repeats the Group-versus-target choice from RefreshOAuthCredentialsAsync. With
            // no view model it yields null, which becomes an empty string below.
            string targetMailbox = _viewModel?.SelectedMailboxOption == Enums.MailboxType.Group
                ? _viewModel?.UserEmail
                : _viewModel?.TargetMailbox;

            ConfigureExchangeService(service, targetMailbox ?? string.Empty);


            // A source folder named "calendar" in any casing maps to "Migrated Calendar". The same
            // name is used both for the lookup and for creation, so a rerun finds the folder made
            // earlier.
            string displayName = folderName.Equals("calendar", StringComparison.OrdinalIgnoreCase)
                ? "Migrated Calendar"
                : folderName;

            // Direct children are read in pages of 100. The offset advances from NextPageOffset
            // until MoreAvailable is false.
            FolderView folderView = new FolderView(100) { Traversal = FolderTraversal.Shallow };
            FindFoldersResults existingFolders = null;

            do
            {
                int attempt = 0;
                while (true)
                {
                    try
                    {
                        existingFolders = service.FindFolders(parentFolderId, folderView);
                        break;
                    }
                    catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorInternalServerTransientError)
                    {
                        // Transient internal server errors are retried up to three times, waiting
                        // 1 s, 2 s and then 3 s. A fourth failure rethrows, and any other error
                        // propagates at once.
                        attempt++;
                        if (attempt > 3) throw;
                        await Task.Delay(1000 * attempt);
                    }
                }

                foreach (Folder folder in existingFolders)
                {
                    // The first case-insensitive display-name match wins, so an existing folder is
                    // reused instead of a duplicate being created beside it.
                    if (folder.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase))
                    {
                        return folder.Id;
                    }
                }
                folderView.Offset = existingFolders.NextPageOffset ?? 0;
            } while (existingFolders.MoreAvailable);

            // Only when no page holds a match is a new folder created. Its class defaults to
            // IPF.Note, a mail folder, when the source supplies none.
            Folder newFolder = new Folder(service)
            {
                DisplayName = displayName,
                FolderClass = string.IsNullOrWhiteSpace(folderClass) ? "IPF.Note" : folderClass
            };

            // Save creates the folder under the parent, and afterwards the folder's Id is filled
            // in for return.
            await Task.Run(() => { newFolder.Save(parentFolderId); });
            return newFolder.Id;
        }

        public async Task MigratePstFile(TreeNode node, PersonalStorage pst, ExchangeService service, EWSOfficeHelper ewsHelper, ExportProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token, FolderId rootFolderId)
        {
            try
            {
                // This matches the mailbox choice used in RefreshOAuthCredentialsAsync, so later
                // refreshes keep impersonating the same account.
                string targetMailbox = viewModel.SelectedMailboxOption == Enums.MailboxType.Group
                    ? viewModel.UserEmail
                    : viewModel.TargetMailbox;

                ConfigureExchangeService(service, targetMailbox);
                await EnsureValidOAuthAsync(service);

                await Task.Run(async () =>
                {
                    foreach (TreeNode subNode in node.Nodes)
                    {
                        if (viewModel.IsNodeChecked(subNode))
                        {
                            // Tree nodes are matched to PST folders by entry id among the root's
                            // direct subfolders only. A checked node with no match is passed over
                            // silently.
                            var folder = pst.RootFolder.GetSubFolders().FirstOrDefault(f => f.EntryIdString == subNode.EntryIdString);
                            if (folder != null)
                            {
                                // Every top-level folder gets its Exchange counterpart under
                                // rootFolderId before its own messages and subtree are migrated
                                // into it.
                                FolderId id = await CreateSubFolder(service, rootFolderId, folder.DisplayName, folder.ContainerClass);
                                await MigrateFolderAsync(subNode, folder, pst, service, ewsHelper, id, viewModel, tracker, token);
                            }
                        }
                    }

                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other error is appended to the view model's log and rethrown. Cancellation
                // bypasses the logging through the catch above.
                using (var writer = new StreamWriter(viewModel.LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now} [Error in migrating PST file: {ex.Message}]");
                }
                throw;
            }

        }

        private async Task MigrateFolderAsync(TreeNode node, FolderInfo folder, PersonalStorage pst, ExchangeService service, EWSOfficeHelper ewsHelper, FolderId targetFolderId, ExportProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
        {
            // The counters are local to one folder, so each folder's completion line reports only
            // its own items, not its subfolders'.
            int success = 0, failed = 0, skipped = 0,alreadyMigrated = 0;

            try
            {
                token.ThrowIfCancellationRequested();
                // The folder's own messages are migrated only when both checks pass. The subfolder
                // walk below runs either way, so an unchecked parent still passes its checked
                // children through.
                bool shouldProcessCurrentFolder = viewModel.IsNodeChecked(node) && node.IsChecked;

                await Task.Run(async () =>
                {
                    if(shouldProcessCurrentFolder)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = "Migrating " + folder.DisplayName;
                            viewModel.ProgressValue = 0;
                            // In demo mode the bar is capped at 20. A folder of 57 items shows a
                            // maximum of 20, while one of 12 shows 12.
                            viewModel.ProgressMaximum = App.IsDemo && folder.ContentCount >= 20 ? 20 : (Int64)folder.ContentCount;
                        }, Avalonia.Threading.DispatcherPriority.Background);

                        LoggingHelper.Log(viewModel.LogFilePath, $"{DateTime.Now} [Migrating folder: {folder.DisplayName}]");
                        // Collect messages into batches
                        var validMessages = new List<(MapiMessage, string)>();

                        foreach (var messageInfo in folder.EnumerateMessages())
                        {
                            try
                            {
                                token.ThrowIfCancellationRequested();
                                string entryId = messageInfo.EntryIdString;
                                var msg = pst.ExtractMessage(messageInfo);

                                // The window is inclusive at both ends. Items outside it are
                                // extracted, counted as skipped and never uploaded.
                                if (viewModel.IsDateFilterChecked)
                                {
                                    var time = msg.DeliveryTime;
                                    if (time < viewModel.StartDate || time > viewModel.EndDate)
                                    {
                                        skipped++;
                                        continue;
                                    }
                                }

                                var msgType = msg.MessageClass;
                                // Matching is an exact, case-sensitive comparison against five
                                // classes, so any other message class is dropped without being
                                // counted.
                                bool include =
                                    (msgType == "IPM.Note" && viewModel.IsMail) ||
                                    (msgType == "IPM.Contact" && viewModel.IsContact) ||
                                    (msgType == "IPM.Appointment" && viewModel.IsCalendar) ||
                                    (msgType == "IPM.Task" && viewModel.IsTask) ||
                                    (msgType == "IPM.StickyNote" && viewModel.IsNote);

                                if (include)
                                {
                                    validMessages.Add((msg, entryId));
                                }

                                // In demo mode, collection stops once 20 items are buffered,
                                // before the upload check below runs. The final flush after the
                                // loop then uploads those 20.
                                if (App.IsDemo)
                                {
                                    if (validMessages.Count >= 20 || alreadyMigrated >= 20)
                                        break; // stop collecting and buffering further
                                }

                                // Twenty buffered items trigger a token refresh and an upload. For
                                // example, 45 matching messages go up as batches of 20, 20 and
                                // then 5, the last one from the flush after the loop.
                                if (validMessages.Count >= 20)
                                {
                                    await EnsureValidOAuthAsync(service);
                                    var uploadResult = await EwsUploader.UploadMailAsync(validMessages, targetFolderId,
                                                                                         service, ewsHelper, viewModel,
                                                                                         folder.DisplayName, tracker, token);
                                    success += uploadResult.success;
                                    failed += uploadResult.failed;
                                    alreadyMigrated += uploadResult.alreadyMigrated;
                                    validMessages.Clear();
                                }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                // An extraction or upload error costs this one message. It is
                                // counted as failed and the loop moves on to the next message.
                                failed++;
                                LoggingHelper.Log(viewModel.LogFilePath, $"{DateTime.Now} Failed to extract message: {ex.Message}");
                            }
                        }

                        // This flushes whatever is left after the loop ends normally or through
                        // the demo break.
                        if (validMessages.Count > 0)
                        {
                            await EnsureValidOAuthAsync(service);
                            var uploadResult = await EwsUploader.UploadMailAsync(validMessages, targetFolderId,
                                                                                 service, ewsHelper, viewModel,
                                                                                 folder.DisplayName, tracker, token);
                            success += uploadResult.success;
                            failed += uploadResult.failed;
                            alreadyMigrated += uploadResult.alreadyMigrated;
                        }

                        LoggingHelper.Log(viewModel.LogFilePath, $"{DateTime.Now} Folder '{folder.DisplayName}' completed: success: {success}, failed: {failed}, skipped: {skipped}, alreadyMigrated: {alreadyMigrated}");
                    }

                    // Subfolders are looked up among this PST folder's direct children by entry
                    // id. Each one is created under this folder's Exchange counterpart and then
                    // recursed into.
                    foreach (TreeNode subNode in node.Nodes)
                    {
                        if (viewModel.IsNodeChecked(subNode))
                        {
                            var subFolder = folder.GetSubFolders().FirstOrDefault(f => f.EntryIdString == subNode.EntryIdString);
                            if (subFolder != null)
                            {
                                FolderId id = await CreateSubFolder(service, targetFolderId, subFolder.DisplayName, subFolder.ContainerClass);
                                await MigrateFolderAsync(subNode, subFolder, pst, service, ewsHelper, id, viewModel, tracker, token);
                            }
                        }
                    }
                });
            }
            catch (OperationCanceledException) { throw; }
        }

        /// <summary>
        /// Re-uploads the messages the tracker recorded as failed, sending each one to the Exchange
        /// folder id stored with its entry. Failures are logged to the history's log through Log.
        /// </summary>
        public async Task MigrateFailedMessages(PersonalStorage pst, ExchangeService service, HistoryInfo history, IncrementalHelper tracker, EWSOfficeHelper ewsHelper, CancellationToken token)
        {
            // The flag marks a retry run in progress. It is cleared on the empty-list return and
            // in the finally block, including after cancellation or an error.
            history .IsFailedProcessing= true;
            history.RetryFailedCount = 0;

            // The entries are materialised once, so the count check and the loop both work on the
            // same snapshot.
            var failedEntries = tracker.EnumerateFailedEntries().ToList();
            if (failedEntries.Count == 0)
            {
                Log("No failed messages found for retry.",history);
                history.IsFailedProcessing = false;
                return;
            }

            int success = 0, failed = 0,skipped = 0,alreadyMigrated = 0;
            string folderName = "";
            // The per-run counters cover all folders together, so the closing log line reports
            // totals for the whole retry.
            try
            {
                token.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    var validMessages = new List<(MapiMessage, string)>();
                    string targetFolderId="";
                    foreach (var (entryId, payload) in failedEntries)
                    {
                        try
                        {
                            
                            token.ThrowIfCancellationRequested();
                            // The payload is expected to hold at least two colon-separated parts,
                            // with the target folder id in the second. Shorter payloads are logged
                            // and skipped.
                            var parts = payload.Split(':');
                            if (parts.Length < 2)
                            {
                                Log("[SKIP] Invalid failed entry format for EntryId=" + entryId,history);
                                continue;
                            }

                            // A change of target folder flushes the buffer first, so each batch
                            // goes to a single folder. With entries for A, A and then B, both A
                            // items upload when B is read. folderName is still A's at that moment,
                            // because it is updated only after the flush.
                            if (validMessages.Count > 0 && parts[1] != targetFolderId)
                            {
                                await EnsureValidOAuthAsync(service);
                                var pending = await EwsUploader.UploadFailedMailAsync(validMessages, new FolderId(targetFolderId),
                                                                                       service, folderName, ewsHelper, history, tracker, token);
                                success += pending.success;
                                failed += pending.failed;
                                alreadyMigrated += pending.alreadyMigrated;
                                validMessages.Clear();
                            }
                            targetFolderId = parts[1];

                            // The entry id alone is enough to extract the message and find its
                            // parent folder, whose name labels the upload.
                            var msg = pst.ExtractMessage(entryId);
                            var folder = pst.GetParentFolder(entryId);
                            folderName = folder?.DisplayName ?? "Unknown";

                            validMessages.Add((msg, entryId));

                            // Demo mode stops after 20 buffered items, and those items are then
                            // uploaded by the flush below.
                            if (App.IsDemo)
                            {
                                if (validMessages.Count >= 20 || alreadyMigrated >= 20)
                                    break; // stop collecting and buffering further
                            }

                            // A full batch of 20 within the same folder uploads without waiting
                            // for a folder change.
                            if (validMessages.Count >= 20)
                            {
                                await EnsureValidOAuthAsync(service);
                                var result = await EwsUploader.UploadFailedMailAsync(validMessages, new FolderId(targetFolderId),
                                                                                      service, folderName, ewsHelper, history, tracker, token);
                                success += result.success;
                                failed += result.failed;
                                alreadyMigrated += result.alreadyMigrated;
                                validMessages.Clear();
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            failed++;
                            Log($"{DateTime.Now} Failed to extract message: {ex.Message}", history);
                        }
                    }

                    // This uploads the remaining buffer to the last target folder seen.
                    if (validMessages.Count > 0)
                    {
                        await EnsureValidOAuthAsync(service);
                        var result = await EwsUploader.UploadFailedMailAsync(validMessages, new FolderId(targetFolderId),
                                                                             service, folderName, ewsHelper, history, tracker, token);
                        success += result.success;
                        failed += result.failed;
                        alreadyMigrated += result.alreadyMigrated;
                    }

                    // The closing line uses the last folder name read, although its counts span
                    // every folder retried.
                    Log($"{DateTime.Now} Folder '{folderName}' completed: success: {success}, failed: {failed}, skipped: {skipped}, alreadyMigrated: {alreadyMigrated}",history);
                });
            }
            catch (OperationCanceledException) { throw; }
            finally { history.IsFailedProcessing = false; }
        }

        private bool IsSpecialFolderAllowed(string folderName, ExportProgressViewModel viewModel)
        {
            folderName = folderName.ToLowerInvariant();

            if (folderName.Contains("calendar", StringComparison.OrdinalIgnoreCase))
                return viewModel.IsCalendar;
            if (folderName.Contains("contact", StringComparison.OrdinalIgnoreCase))
                return viewModel.IsContact;
            if (folderName.Contains("task", StringComparison.OrdinalIgnoreCase))
                return viewModel.IsTask;
            if (folderName.Contains("note", StringComparison.OrdinalIgnoreCase))
                return viewModel.IsNote;

            return viewModel.IsMail;
        }

        public void Dispose()
        {
            // SuppressFinalize is called even though this class declares no finalizer.
            _tokenManager?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
