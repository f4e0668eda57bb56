using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using Microsoft.Exchange.WebServices.Data;
using Task = System.Threading.Tasks.Task;

namespace GarbeRen.Helpers
{
    /// <summary>
    /// EWS side of a bulk job: archive and group mailboxes, and the EWS service used by BulkGraphOfficeHelper
    /// for calendar, tasks and notes. Modelled on EWSOfficeHelper, with a QueueItem in place of the single-file view model.
    /// </summary>
    public class BulkEWSOfficeHelper : IDisposable
    {
        /// <summary>
        /// The .default scope asks for whatever application permissions the app already holds on
        /// Exchange Online. Every token manager built through CreateTokenManager shares this array.
        /// </summary>
        private static readonly string[] _scopes = { "https://outlook.office365.com/.default" };
        private EWSTokenManager _tokenManager;
        private BulkProgressViewModel _viewModel;

        public static EWSTokenManager CreateTokenManager(string clientId, string tenantId, string clientSecret)
        {
            return new EWSTokenManager(clientId, tenantId, clientSecret, _scopes);
        }

        public BulkEWSOfficeHelper(EWSTokenManager tokenManager, BulkProgressViewModel viewModel)
        {
            _tokenManager = tokenManager;
            _viewModel = viewModel;
        }

        /// <summary>
        /// Logs before throwing so the file's own log shows why the job stopped. After Dispose the
        /// manager is null, and every call ends here.
        /// </summary>
        public async Task<string> GetTokenAsync(string logPath)
        {
            if (_tokenManager == null)
            {
                LoggingHelper.Log(logPath, $"{DateTime.Now}:: [TokenManager is not initialized.]");
                throw new InvalidOperationException("TokenManager is not initialized.");
            }

            return await _tokenManager.GetValidTokenAsync();
        }

        /// <summary>Fresh token on the service, acting as <paramref name="mailbox"/>.</summary>
        public async Task ConfigureAsync(ExchangeService service, string mailbox)
        {
            // A token is fetched on every call, so long jobs keep a current one. The service is
            // shared, and each call repoints it at mailbox for every later request, so call this
            // right before the request it serves.
            service.Credentials = new OAuthCredentials(await _tokenManager.GetValidTokenAsync());
            service.HttpHeaders["X-AnchorMailbox"] = mailbox;
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);
        }

        // The mailbox the service acts as: the admin for a group mailbox, else the job's user.
        public string ActingMailbox(QueueItem item)
        {
            // For a group, the admin account is impersonated and the group is reached through a
            // FolderId naming its mailbox, as GetGroupMailboxRootFolderId does.
            if (item.MigrationInfo.SelectedMailboxType == MailboxType.Group)
                return _viewModel.Credentials.Username;

            return item.MigrationInfo.UserName;
        }

        public async Task<FolderId> GetInPlaceArchiveRootFolderId(ExchangeService service, QueueItem item)
        {
            // Folder.Bind is synchronous, so it runs on the thread pool. Only the folder Id is
            // kept.
            await ConfigureAsync(service, item.MigrationInfo.UserName);

            return (await Task.Run(() => Folder.Bind(service, WellKnownFolderName.ArchiveMsgFolderRoot))).Id;
        }

        public async Task<FolderId> GetGroupMailboxRootFolderId(ExchangeService service, QueueItem item, string username)
        {
            await ConfigureAsync(service, username);

            var groupRootId = new FolderId(WellKnownFolderName.MsgFolderRoot, mailbox: item.MigrationInfo.UserName);
            var propSet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName, FolderSchema.ParentFolderId);

            return (await Task.Run(() => Folder.Bind(service, groupRootId, propSet))).Id;
        }

        public async Task<FolderId> CreateSubFolder(ExchangeService service, FolderId parentFolderId, string folderName, string folderOwner, string folderClass)
        {
            await ConfigureAsync(service, folderOwner);

            // A PST folder named calendar, in any case, becomes "Migrated Calendar". Every other
            // name is kept as given.
            string displayName = folderName.Equals("calendar", StringComparison.OrdinalIgnoreCase)
                ? "Migrated Calendar"
                : folderName;
            // A blank container class falls back to IPF.Note, a mail folder.
            string newFolderClass = string.IsNullOrWhiteSpace(folderClass) ? "IPF.Note" : folderClass;

            return await Task.Run(() => EwsUploader.FindOrCreateFolder(service, parentFolderId, displayName, newFolderClass));
        }

        /// <summary>
        /// The first substring match wins, in this order. Null is treated as an empty class and,
        /// like any unmatched class, follows the mail flag. For example, "IPM.Appointment" uses
        /// IsCalendar and "IPM.Note" uses IsMail.
        /// </summary>
        public static bool IsIncluded(string itemOrFolderClass, BulkMigrationInfo job)
        {
            var cls = itemOrFolderClass ?? "";
            if (cls.Contains(".Appointment"))
                return job.IsCalendar;
            if (cls.Contains(".Contact"))
                return job.IsContact;
            if (cls.Contains(".Task"))
                return job.IsTask;
            if (cls.Contains(".StickyNote"))
                return job.IsNote;

            return job.IsMail;
        }

        /// <summary>Copies every PST folder under <paramref name="rootFolder"/> to a folder of the same name under <paramref name="targetFolderId"/>.</summary>
        public async Task MigratePstFolders(FolderInfo rootFolder, PersonalStorage pst, ExchangeService service, IncrementalHelper tracker,
            QueueItem item, BulkProgressViewModel viewModel, CancellationToken token, FolderId targetFolderId)
        {
            var job = item.MigrationInfo;
            var logPath = item.PstFileInfo.LogPath;
            foreach (var folder in rootFolder.GetSubFolders())
            {
                token.ThrowIfCancellationRequested();
                if (BulkGraphOfficeHelper.IsSystemFolder(folder.DisplayName))
                {
                    LoggingHelper.Log(logPath, $"{DateTime.Now}:: Skipping system folder: {folder.DisplayName}");
                    continue;
                }

                var folderId = await CreateSubFolder(service, targetFolderId, folder.DisplayName, ActingMailbox(item), folder.ContainerClass);
                int success = 0, failed = 0, skipped = 0, alreadyMigrated = 0;
                var batch = new List<(MapiMessage message, string entryId)>();

                foreach (var info in folder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();
                    // Demo cap of 20 per folder, since the counters reset for each folder. Queued
                    // items count toward it, so a full batch cannot push past the cap.
                    if (App.IsDemo && success + batch.Count + alreadyMigrated >= 20)
                        break;

                    try
                    {
                        var entryId = info.EntryIdString;
                        // Checked before extraction, so items already done are not read from the
                        // PST again.
                        if (tracker.SkipIfMigrated(job.IsIncrementalChecked, entryId))
                        {
                            alreadyMigrated++;
                            continue;
                        }

                        var msg = pst.ExtractMessage(info);
                        // Both date bounds are inclusive, so a message exactly at StartDate or
                        // EndDate is kept.
                        bool outsideDates = job.IsDateFilterChecked && (msg.DeliveryTime < job.StartDate || msg.DeliveryTime > job.EndDate);
                        if (!IsIncluded(msg.MessageClass, job) || outsideDates)
                        {
                            skipped++;
                            continue;
                        }

                        batch.Add((msg, entryId));
                        if (batch.Count >= 20)
                        {
                            var (uploaded, notUploaded) = await BulkEWSUploader.UploadAsync(batch, service, this, item, folder.DisplayName, tracker, folderId, token);
                            success += uploaded;
                            failed += notUploaded;
                            batch.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        LoggingHelper.Log(logPath, $"{DateTime.Now}:: Failed to extract message: {ex.Message}");
                    }
                }

                // Sends the last partial batch, so 45 messages go as 20, 20, then 5.
                if (batch.Count > 0)
                {
                    var (uploaded, notUploaded) = await BulkEWSUploader.UploadAsync(batch, service, this, item, folder.DisplayName, tracker, folderId, token);
                    success += uploaded;
                    failed += notUploaded;
                }
                LoggingHelper.Log(logPath, $"{DateTime.Now}:: Folder '{folder.DisplayName}' completed: success: {success}, failed: {failed}, skipped: {skipped}, already migrated: {alreadyMigrated}");

                // Children go under the folder just created, so the target mirrors the PST tree
                // depth-first.
                if (folder.HasSubFolders)
                    await MigratePstFolders(folder, pst, service, tracker, item, viewModel, token, folderId);
            }
        }

        public void Dispose()
        {
            _tokenManager?.Dispose();
            _tokenManager = null;
            GC.SuppressFinalize(this);
        }
    }
}
