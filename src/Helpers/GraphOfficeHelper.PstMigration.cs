/*
 * Migrates selected folders of a PST file, read with Aspose.Email, into a Microsoft 365 mailbox.
 * MigrateGraphPSTFile walks the checked child folders of a tree node and routes each one by its
 * name or container class. Calendar, task and note folders go to EWS with an OAuth token, contacts
 * are collected into batches, and other folders go to MigrateFolder when mail is selected. Graph
 * folder and user calls go through ExecuteWithRetryAsync, which waits on ConnectivityHelper while
 * offline and backs off on transient errors. All instance methods share the view model for the
 * target mailbox, credentials, selection flags, progress and log path, so construct the helper
 * with a client from CreateGraphClient before migrating.
 */
using Azure.Core;
using Azure.Identity;
using Avalonia.Threading;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Email;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Identity.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using DateTimeKind = System.DateTimeKind;
using Task = System.Threading.Tasks.Task;

namespace GarbeRen.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {

        #region Fields
        /// <summary>
        /// Migration tasks may log at the same time, so appends are serialized on this lock to keep
        /// lines from interleaving in the log file.
        /// </summary>
        private readonly object _logSync = new();
        /// <summary>
        /// Supplies the target mailbox, EWS credentials, node selection, item-type flags and log
        /// path; progress properties on it are set through the UI dispatcher.
        /// </summary>
        public ExportProgressViewModel viewModel;
        public MigrationConfig _config { get; set; } = new MigrationConfig();

        private Microsoft.Graph.GraphServiceClient _graphClient;
        /// <summary>
        /// Static, so every instance shares the credential, and each call to CreateGraphClient
        /// replaces it.
        /// </summary>
        private static Azure.Core.TokenCredential _credentials;
        /// <summary>
        /// Each entry carries the extracted message with its index, folder name and id, entry ID,
        /// folder item total and attempt count.
        /// </summary>
        private readonly ConcurrentQueue<(MapiMessage message, int index, string folderDisplayName, string folderId, string entryId, int totalMessagesInFolder, int attempt)> _retryQueue = new();
        private System.Threading.Channels.Channel<(MapiMessage message, int index, string folderDisplayName, string folderId, string entryId, int totalMessagesInFolder, int attempt)> ChannelGlobal;

        // Limits
        private const int SimpleAttachmentMaxBytes = 3 * 1024 * 1024;   // 3 MB
        /// <summary>
        /// Chunk size for large uploads, 10 MB.
        /// </summary>
        private const int LargeUploadChunkBytes = 10 * 1024 * 1024;   // 10 MB
        /// <summary>
        /// Counts retries, not attempts: with 6, ExecuteWithRetryAsync runs the action at most 7
        /// times.
        /// </summary>
        private const int DefaultMaxRetries = 6;
        /// <summary>
        /// Besides being the batch request limit, this value sets the contact batch size and the
        /// demo-mode item cap in MigrateContacts.
        /// </summary>
        private const int GraphBatchMaxRequests = 20;
        private const int GraphBatchMaxBytes = 4 * 1024 * 1024;   // 4 MB

        /// <summary>
        /// Size cap for one request inside a batch, 2 MB.
        /// </summary>
        private const int GraphSingleMaxBytesInBatch = 2 * 1024 * 1024;  // 2097152 bytes

        /// <summary>
        /// Margin of 128 KB kept below the batch byte limit.
        /// </summary>
        private const int BatchSafetyHeadroomBytes = 128 * 1024;   // 128 KB
        #endregion



        /// <summary>
        /// Appends one timestamped line to the log file named by the view model.
        /// </summary>
        private void Log(string message)
        {
            // Any I/O failure is swallowed, so logging can never interrupt a migration.
            try
            {
                var path = viewModel?.LogFilePath;
                // With no log path set, messages are dropped silently.
                if (string.IsNullOrWhiteSpace(path)) return;
                lock (_logSync)
                    File.AppendAllText(path, $"{DateTime.Now}:: {message}{Environment.NewLine}");
            }
            catch { }
        }
        // ──────────────────────────────────────────────────────────────
        // CONSTRUCTOR
        // ──────────────────────────────────────────────────────────────

        public GraphOfficeHelper(GraphServiceClient client, MigrationConfig config, ExportProgressViewModel vm)
        {
            _config = config;
            viewModel = vm;
            _graphClient = client;
            // ConnectivityHelper is started with the view model here; ExecuteWithRetryAsync later
            // reads its IsOnline flag and awaits WaitIfOfflineAsync.
            ConnectivityHelper.Start(vm);

        }




        /// <summary>
        /// Executes a Graph API call, retrying transient failures with backoff.
        /// While offline, the wait before a retry also ends once connectivity returns.
        /// </summary>
        private static async Task<T> ExecuteWithRetryAsync<T>(
            Func<Task<T>> action,
            string operation,
            CancellationToken token = default,
            int maxRetries = DefaultMaxRetries)
        {
            // Exceptions that match neither catch filter, or that arrive once attempt reaches
            // maxRetries, propagate to the caller unchanged.
            int attempt = 0;
            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Each attempt first waits out any offline period, so a request is not sent
                    // while connectivity is known to be down.
                    await ConnectivityHelper.WaitIfOfflineAsync(token).ConfigureAwait(false);
                    return await action().ConfigureAwait(false);
                }
                catch (Microsoft.Graph.ServiceException ex) when (IsRetryableGraphError(ex) && attempt < maxRetries)
                {
                    // The wait for a retryable Graph error comes from CalculateRetryDelay, based
                    // on the exception and the retry count.
                    var delay = CalculateRetryDelay(ex, attempt);
                    // When offline, whichever ends first wins: the delay or the return of
                    // connectivity. If the token cancels the delay, WhenAny does not throw, and
                    // the cancellation surfaces at ThrowIfCancellationRequested on the next pass.
                    if (!ConnectivityHelper.IsOnline)
                        await Task.WhenAny(Task.Delay(delay, token), ConnectivityHelper.WaitIfOfflineAsync(token)).ConfigureAwait(false);
                    else
                        await Task.Delay(delay, token).ConfigureAwait(false);
                    attempt++;
                }
                catch (HttpRequestException) when (attempt < maxRetries)
                {
                    // Backoff is 2^attempt seconds capped at 60: attempt 0 waits 1 s, 3 waits 8 s,
                    // 5 waits 32 s. The cap only matters when maxRetries is above 6.
                    var backoff = TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt)));
                    if (!ConnectivityHelper.IsOnline)
                        await Task.WhenAny(Task.Delay(backoff, token), ConnectivityHelper.WaitIfOfflineAsync(token)).ConfigureAwait(false);
                    else
                        await Task.Delay(backoff, token).ConfigureAwait(false);
                    attempt++;
                }
            }
        }



        // ──────────────────────────────────────────────────────────────
        // STATIC FACTORY
        // ──────────────────────────────────────────────────────────────

        public static GraphServiceClient CreateGraphClient(string clientId, string tenantId, string clientSecret)
        {
            // The .default scope asks for the application permissions granted to the app, as the
            // client-credentials flow requires.
            var scopes = new[] { "https://graph.microsoft.com/.default" };
            _credentials = new ClientSecretCredential(tenantId, clientId, clientSecret);

            // The handler gets 6 retries with a 2 s base and a 60 s maximum delay, and wraps an
            // HttpClientHandler that accepts gzip and deflate responses.
            var retryHandler = new ResilientRetryHandler(maxRetries: 6, baseDelay: TimeSpan.FromSeconds(2), maxDelay: TimeSpan.FromSeconds(60))
            {
                InnerHandler = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                }
            };

            var httpClient = new HttpClient(retryHandler);
            // Replaces HttpClient's default 100-second timeout, so long requests are not cut off
            // after 100 s.
            httpClient.Timeout = TimeSpan.FromMinutes(30);
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The Graph client sends every request through this HttpClient and its handler chain,
            // authenticating with the shared credential.
            return new GraphServiceClient(httpClient, _credentials, scopes);
          
        }
        
        // ══════════════════════════════════════════════════════════════
        // FOLDER OPERATIONS
        // ══════════════════════════════════════════════════════════════

        public async Task<string> GetOrCreateO365Folder(string folderName)
        {
            Microsoft.Graph.Models.MailFolderCollectionResponse response = null;
            response = await ExecuteWithRetryAsync(async () =>
            {
                return await _graphClient.Users[viewModel.TargetMailbox]
                    .MailFolders
                    .GetAsync(requestConfig =>
                    {
                        // Single quotes are doubled to escape the OData string literal, so
                        // "O'Brien" becomes 'O''Brien'.
                        requestConfig.QueryParameters.Filter = $"displayName eq '{folderName?.Replace("'", "''")}'";
                    });

            }, "GetMailFoldersByName", CancellationToken.None).ConfigureAwait(false);

            // The user's mailFolders collection holds top-level folders only, so a same-named
            // subfolder is not matched. With several matches, the first one is used.
            if (response.Value != null && response.Value.Count > 0)
                return response.Value[0].Id;

            return await CreateCustomFolder(folderName).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a folder at the top level of the target mailbox and returns its Graph id.
        /// </summary>
        public async Task<string> CreateCustomFolder(string folderName)
        {
            Microsoft.Graph.Models.MailFolder folder = new Microsoft.Graph.Models.MailFolder()
            {
                DisplayName = folderName,
            };
            var created = await ExecuteWithRetryAsync(async () =>
            {
                return await _graphClient.Users[viewModel.TargetMailbox].MailFolders.PostAsync(folder);
            }, "CreateCustomFolder", System.Threading.CancellationToken.None).ConfigureAwait(false);
            return created.Id;
        }
        /// <summary>
        /// Creates the folder as a child of parentFolderId instead of at the top level.
        /// </summary>
        public async Task<string> CreateCustomFolder(string folderName, string parentFolderId)
        {
            Microsoft.Graph.Models.MailFolder folder = new Microsoft.Graph.Models.MailFolder()
            {
                DisplayName = folderName
            };
            var created = await ExecuteWithRetryAsync(async () =>
            {
                return await _graphClient.Users[viewModel.TargetMailbox].MailFolders[parentFolderId].ChildFolders.PostAsync(folder);
            }, "CreateCustomFolder", CancellationToken.None).ConfigureAwait(false);
            return created.Id;
        }
        /// <summary>
        /// Sends the same child-folder request as the two-argument CreateCustomFolder and returns
        /// the new folder's id.
        /// </summary>
        public async Task<string> CreateSubFolder(string folderName, string parentFolderId)
        {
            var folder = new Microsoft.Graph.Models.MailFolder() { DisplayName = folderName };
            var child = await ExecuteWithRetryAsync(async () =>
            {
                return await _graphClient.Users[viewModel.TargetMailbox].MailFolders[parentFolderId].ChildFolders.PostAsync(folder);
            }, "CreateSubFolder", CancellationToken.None).ConfigureAwait(false);
            return child.Id;
        }
        // ══════════════════════════════════════════════════════════════
        // CREDENTIAL VALIDATION
        // ══════════════════════════════════════════════════════════════

        public static async Task<bool> ValidateCredentialsAsync(GraphServiceClient graphClient, string userEmail)
        {
            // An ODataError from Graph, such as an unknown user or denied access, becomes false.
            // Other failures left after retries propagate.
            try
            {
                var user = await ExecuteWithRetryAsync(async () =>
                    await graphClient.Users[userEmail].GetAsync(), "ValidateCredentials", CancellationToken.None)
                    .ConfigureAwait(false);
                return user != null;
            }
            catch (ODataError)
            {
                return false;
            }
        }
        public static async Task<bool> IsGroupAddressValid(GraphServiceClient graphClient, string groupEmail)
        {
            // This lookup runs once, without ExecuteWithRetryAsync, and selects only the id field
            // because a match is all it needs.
            var result = await graphClient.Groups.GetAsync(config =>
            {
                config.QueryParameters.Filter = $"mail eq '{groupEmail?.Replace("'", "''")}'";
                config.QueryParameters.Select = new[] { "id" };
            });
            // A lifted comparison: a null result or null Value compares as false, so no match and
            // no response both return false.
            return result?.Value?.Count > 0;
        }
        /// <summary>
        /// Makes the same user lookup as ValidateCredentialsAsync and maps ODataError to false the
        /// same way.
        /// </summary>
        public static async Task<bool> ValidateBulkCredentialsAsync(GraphServiceClient graphClient, string userEmail)
        {
            try
            {
                var user = await ExecuteWithRetryAsync(async () =>
                    await graphClient.Users[userEmail].GetAsync(), "ValidateCredentials", CancellationToken.None)
                    .ConfigureAwait(false);
                return user != null;
            }
            catch (ODataError)
            {
                return false;
            }
        }
        public async Task MigrateGraphPSTFile(
            GarbeRen.Models.TreeNode node,
            PersonalStorage pst,
            ExportProgressViewModel vm,
            IncrementalHelper tracker,
            CancellationToken token,
            string parentFolderId = null)
        {
            // The PST file name without its extension is passed to MigrateFolder for each mail
            // folder.
            string pstFileName = Path.GetFileNameWithoutExtension(_config.PstFilePath);
            // Only the direct children of node are visited here.
            foreach (var subNode in node.Nodes)
            {
                try
                {
                    // Folders the user left unchecked in the tree are skipped.
                    if (!viewModel.IsNodeChecked(subNode)) continue;
                    var folder = pst.GetFolderById(subNode.EntryIdString);
                    // The lowercased name is what the system-folder checks below test.
                    string folderNameLower = folder.DisplayName.ToLower();

                    if (IsSystemFolder(folderNameLower))
                    {
                        Log("Skipping system folder: " + folder.DisplayName);
                        continue;
                    }

                    // Background priority keeps the status update from blocking the UI thread; the
                    // token can cancel the dispatch.
                    await Dispatcher.UIThread.InvokeAsync(
                        () => viewModel.CurrentFolderName = "Migrating items from: " + subNode.Name,
                        DispatcherPriority.Background, token);

                    // A type is routed when its name substring or container class matches and its
                    // flag is set. Branches are tried in the order calendar, contacts, tasks,
                    // notes, so "Calendar Notes" with both flags set goes only to the calendar
                    // path. A special folder whose type flag is off skips this block and reaches
                    // mail migration when IsMail is set.
                    if (IsSpecialSystemFolder(folderNameLower))
                    {
                        if (((folderNameLower.Contains("calendar", StringComparison.OrdinalIgnoreCase) ||
                             folder.ContainerClass == "IPF.Appointment") && viewModel.IsCalendar) ||
                            ((folderNameLower.Contains("contacts", StringComparison.OrdinalIgnoreCase) ||
                             folder.ContainerClass == "IPF.Contact") && viewModel.IsContact) ||
                            ((folderNameLower.Contains("tasks", StringComparison.OrdinalIgnoreCase) ||
                             folder.ContainerClass == "IPF.Task") && viewModel.IsTask) ||
                            ((folderNameLower.Contains("notes", StringComparison.OrdinalIgnoreCase) ||
                             folder.ContainerClass == "IPF.StickyNote") && viewModel.IsNote))
                        {
                            if ((folderNameLower.Contains("calendar", StringComparison.OrdinalIgnoreCase) ||
                                folder.ContainerClass == "IPF.Appointment") && viewModel.IsCalendar)
                            {
                                await MigrateCalendarsUsingEws(folder, pst, tracker, token);
                                continue;
                            }
                            if ((folderNameLower.Contains("contacts", StringComparison.OrdinalIgnoreCase) ||
                                folder.ContainerClass == "IPF.Contact") && viewModel.IsContact)
                            {
                                // Contacts take MigrateContacts, which batches items, rather than
                                // an EWS method.
                                await MigrateContacts(folder, pst, tracker, token);
                                continue;
                            }
                            if ((folderNameLower.Contains("tasks", StringComparison.OrdinalIgnoreCase) ||
                                folder.ContainerClass == "IPF.Task") && viewModel.IsTask)
                            {
                                await MigrateTasksUsingEws(folder, pst, tracker, token);
                                continue;
                            }
                            if ((folderNameLower.Contains("notes", StringComparison.OrdinalIgnoreCase) ||
                                folder.ContainerClass == "IPF.StickyNote") && viewModel.IsNote)
                            {
                                await MigrateNotesUsingEws(folder, pst, tracker, token);
                                continue;
                            }
                            continue;
                        }
                    }

                    // Any folder that reaches this point is migrated as mail, but only when mail
                    // is selected.
                    if (viewModel.IsMail)
                        await MigrateFolder(subNode, folder, pstFileName, pst, token, tracker, parentFolderId);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the whole walk stops. Any other error is logged,
                    // and the loop moves on to the next sibling folder.
                    throw;
                }
                catch (Exception ex)
                {
                    Log($"[ERROR] Error migrating folder '{subNode.Name}': {ex.Message}");
                }
            }
        }


        /// <summary>
        /// Fetches a fresh EWS token on each call, builds an ExchangeService that impersonates the
        /// target mailbox, and imports the folder's calendar items. Non-cancellation errors are
        /// logged and swallowed, so the caller goes on to the next folder.
        /// </summary>
        public async Task MigrateCalendarsUsingEws(Aspose.Email.Storage.Pst.FolderInfo calendarFolder, PersonalStorage pst, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0, failed = 0, processedCount = 0, alreadyMigrated = 0;
            try
            {
                // 1. Get OAuth token
                var ewsHelper = new EWSOfficeHelper(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret, _config, viewModel);
                // The token comes from a new EWSOfficeHelper built from the view model's client
                // id, tenant id and secret.
                string accessToken = await ewsHelper.GetTokenAsync();

                // 2. Configure EWS with your OAuth token
                ExchangeService ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                {
                    Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx"),
                    Credentials = new Microsoft.Exchange.WebServices.Data.OAuthCredentials(accessToken),


                    ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, viewModel.TargetMailbox)
                };


                // The import returns success, failure and already-migrated counts, which are added
                // to the local totals.
                var (success1, failed1, alreadyMigrated1) =
       await ImportCalendarItemsAsyncUsingEWS(calendarFolder, ewsService, pst, tracker, token);

                success += success1;
                failed += failed1;
                alreadyMigrated += alreadyMigrated1;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log("Error migrating calendar folder: " + ex.Message);

            }
        }
        /// <summary>
        /// Same setup as the calendar path, but the contact import returns only success and failure
        /// counts.
        /// </summary>
        public async Task MigrateContactsUsingEws(Aspose.Email.Storage.Pst.FolderInfo contactsFolder, PersonalStorage pst, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0, failed = 0, processedCount = 0;
            try
            {
                // 1. Get OAuth token
                var ewsHelper = new EWSOfficeHelper(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret, _config, viewModel);
                string accessToken = await ewsHelper.GetTokenAsync();

                // 2. Configure EWS with your OAuth token
                ExchangeService ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                {
                    Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx"),
                    Credentials = new Microsoft.Exchange.WebServices.Data.OAuthCredentials(accessToken),
                    ImpersonatedUserId = new ImpersonatedUserId(
                        ConnectingIdType.SmtpAddress,
                        viewModel.TargetMailbox)
                };
                var (success1, failed1) = await ImportContactItemsAsyncUsingEws(contactsFolder, ewsService, pst, tracker, token);
                success += success1;
                failed += failed1;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log("Error migrating contacts folder: " + ex.Message);

            }
        }
        /// <summary>
        /// Same token and impersonation setup, used to import task items through EWS.
        /// </summary>
        public async Task MigrateTasksUsingEws(Aspose.Email.Storage.Pst.FolderInfo tasksFolder, PersonalStorage pst, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0, failed = 0, processedCount = 0, alreadyMigrated = 0;
            try
            {
                // 1. Get OAuth token
                var ewsHelper = new EWSOfficeHelper(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret, _config, viewModel);
                string accessToken = await ewsHelper.GetTokenAsync();

                // 2. Configure EWS with your OAuth token
                ExchangeService ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                {
                    Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx"),
                    Credentials = new Microsoft.Exchange.WebServices.Data.OAuthCredentials(accessToken),


                    ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, viewModel.TargetMailbox)
                };
                var (success1, failed1, alreadyMigrated1) = await ImportTaskItemsAsyncUsingEWS(tasksFolder, ewsService, pst, tracker, token);
                success += success1;
                failed += failed1;
                alreadyMigrated += alreadyMigrated1;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log("Error migrating tasks folder: " + ex.Message);

            }
        }
        /// <summary>
        /// Same token and impersonation setup, used to import note items through EWS.
        /// </summary>
        public async Task MigrateNotesUsingEws(Aspose.Email.Storage.Pst.FolderInfo notesFolder, PersonalStorage pst, IncrementalHelper tracker, CancellationToken token)
        {
            int success = 0, failed = 0, processedCount = 0, alreadyMigrated = 0;
            try
            {
                // 1. Get OAuth token
                var ewsHelper = new EWSOfficeHelper(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret, _config, viewModel);
                string accessToken = await ewsHelper.GetTokenAsync();

                // 2. Configure EWS with your OAuth token
                ExchangeService ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                {
                    Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx"),
                    Credentials = new Microsoft.Exchange.WebServices.Data.OAuthCredentials(accessToken),


                    ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, viewModel.TargetMailbox)
                };
                var (success1, failed1, alreadyMigrated1) = await ImportNoteItemsAsyncUsingEWS(notesFolder, ewsService, pst, tracker, token);
                success += success1;
                failed += failed1;
                alreadyMigrated += alreadyMigrated1;

            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log("Error migrating notes folder: " + ex.Message);
            }
        }

        #region contact operations
        /// <summary>
        /// Collects IPM.Contact messages from one PST folder and sends them to MigrateContactsBatch
        /// in groups of 20, skipping entries already recorded by the incremental tracker.
        /// </summary>
        public async Task MigrateContacts(
     Aspose.Email.Storage.Pst.FolderInfo folderInfo,
     PersonalStorage pst,
     IncrementalHelper tracker,
       CancellationToken token,
     string? parentFolderId = null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
     viewModel.CurrentFolderName = " Processing contacts folder: " + folderInfo.DisplayName, DispatcherPriority.Background, token
 );
            var lower = folderInfo.DisplayName.ToLowerInvariant();
            // A special folder whose name lacks "contacts", such as "Calendar", is left alone.
            if (IsSpecialSystemFolder(lower) && !lower.Contains("contacts", StringComparison.OrdinalIgnoreCase))
            {
                Log("Skipping non-contact special system folder in MigrateContacts: " + folderInfo.DisplayName);
                return;
            }

            try
            {
                token.ThrowIfCancellationRequested();
                List<(MapiMessage, string, string)> validContacts = new();

                var (success, failed) = (0, 0);
                var alreadyMigrated = 0;
                var skipped = 0;
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                       {
                           // Progress restarts at zero; in demo mode with 20 or more items, the
                           // maximum is capped at 20, otherwise it is the folder's item count.
                           viewModel.ProgressValue = 0L;
                           viewModel.ProgressMaximum = App.IsDemo && folderInfo.ContentCount >= GraphBatchMaxRequests ? GraphBatchMaxRequests : folderInfo.ContentCount;
                       }, Avalonia.Threading.DispatcherPriority.Background, token);

                // Only lightweight message info is enumerated here; full extraction happens later
                // and only when needed.
                foreach (var fi in folderInfo.EnumerateMessages())
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        var entryId = fi.EntryIdString;
                        // In incremental mode, an entry the tracker already knows is counted,
                        // marked with "K" and skipped before any extraction.
                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            alreadyMigrated++;
                            tracker.MarkAsProcessed(entryId, "K");
                            continue;
                        }

                        var message = pst.ExtractMessage(fi);
                        // ────────────────────────────────
                        // CONTACTS
                        // ────────────────────────────────
                        if (message.MessageClass != "IPM.Contact") { skipped++; continue; }
                        if (App.IsDemo == true)
                        {
                            // success only grows after a batch flush, so in demo mode the break
                            // comes after the first full batch of 20 succeeds, or after 20
                            // already-migrated entries.
                            if (success >= GraphBatchMaxRequests || alreadyMigrated >= GraphBatchMaxRequests)
                            {
                                break;
                            }
                        }
                        // Each tuple holds the message, its entry ID for the tracker, and the
                        // folder name.
                        validContacts.Add((message, entryId, folderInfo.DisplayName));

                        // A full batch of 20 is sent at once, and its counts are added to the
                        // running totals.
                        if (validContacts.Count >= GraphBatchMaxRequests)
                        {
                            var (success1, failed1) = await MigrateContactsBatch(validContacts, tracker, token);
                            success += success1;
                            failed += failed1;
                            validContacts.Clear();
                            validContacts.TrimExcess();
                            validContacts = null;
                            // A new list replaces the flushed one so the next batch starts empty.
                            validContacts = new List<(MapiMessage, string, string)>();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one message counts as failed and does not stop the rest of
                        // the folder.
                        failed++;
                        Log("Failed to extract contact: " + ex.Message);
                    }

                }

                // Sends the leftover partial batch, for example the last 7 contacts of a 47-item
                // folder.
                if (validContacts != null && validContacts.Any())
                {
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                      {
                          // The status shows the folder name and the subject of the first contact
                          // in the final batch.
                          viewModel.CurrentFolderName = folderInfo.DisplayName + "/" + validContacts[0].Item1.Subject;

                      });
                    var (success1, failed1) = await MigrateContactsBatch(validContacts, tracker, token);
                    success += success1;
                    failed += failed1;
                    validContacts.Clear();
                    validContacts.TrimExcess();
                    validContacts = null;
                }

                // One summary line per folder records success, failure, skipped and
                // already-migrated counts.
                Log($"Contacts folder '{folderInfo.DisplayName}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");

            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught here. Other errors from outside the per-message
                // loop, such as the final batch, reach MigrateGraphPSTFile, which logs them.
                throw;
            }
        }

        #endregion
    }


}
