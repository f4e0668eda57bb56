/*
 * Moves mail to a mailbox through Microsoft Graph with a producer and a consumer on ChannelGlobal.
 * One of three loaders (a whole PST folder, selected messages, or failed entries to retry) writes
 * messages, and UploadChannelAsync posts them in Graph $batch groups whose results
 * MessageDoneAsync finishes with attachments and tracker records. Each loader zeroes the shared
 * counters first and completes the writer in finally, which is what ends the uploader. Calendar,
 * contact, task and note items are grouped and saved through EwsUploader.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using GarbeRen.Models;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using ExchangeService = Microsoft.Exchange.WebServices.Data.ExchangeService;
using Task = System.Threading.Tasks.Task;

namespace GarbeRen.Helpers
{
    public partial class GraphOfficeHelper
    {
        // The folder MigrateFolder resolved last (its loader takes it) and the tracker of the running folder (its uploader uses it).
        private (string name, string id) _lastFolder;
        private IncrementalHelper _tracker;
        // What the mail threads did: the loader starts them at zero before it hands on a message; the migrate methods read them when both threads are done.
        private int _success, _failed, _alreadyMigrated, _skipped;

        /// <summary>
        /// Looks for a child of the parent with this display name and creates one only when none is
        /// found. Either way, the name and id are kept for the next MessageLoadThread.
        /// </summary>
        public async Task<string> GetOrCreateO365Folder(string folderName, string parentFolderId)
        {
            var id = await GetMailFolderIdByDisplayNameAsync(parentFolderId, folderName, CancellationToken.None);
            if (id == null)
                id = await CreateSubFolder(folderName, parentFolderId);

            _lastFolder = (folderName, id);
            return id;
        }

        /// <summary>
        /// Both helpers only forward to the generic retry rules, with object as the type argument.
        /// </summary>
        private static bool IsRetryableGraphError(ServiceException ex)
        {
            return IsRetryable<object>(ex);
        }

        private static TimeSpan CalculateRetryDelay(ServiceException ex, int attempt)
        {
            return GetRetryAfterDelay<object>(ex, attempt);
        }

        // The bulk migration's contact mapping serves the single-file migration too.
        private static Microsoft.Graph.Models.Contact BuildGraphContact(MapiContact contact)
        {
            return BulkGraphOfficeHelper.BuildGraphContact(contact);
        }

        #region mail threads
        // Channel items: (message, index, folder display name, target folder id, entry id, messages in folder, attempt)

        private async Task MessageLoadThread(TreeNode node, FolderInfo folderInfo, PersonalStorage pst, CancellationToken token, IncrementalHelper tracker, string folderDisplayName)
        {
            try
            {
                // Stored for PostMessageBatchAsync, which runs on the upload side and reads it
                // once per batch.
                _tracker = tracker;
                _success = _failed = _alreadyMigrated = _skipped = 0;
                // Takes the folder resolved last and clears it so a later folder never reuses it.
                // The id is kept only when the display names match exactly; otherwise the folder
                // is found or made again.
                var (name, folderId) = _lastFolder;
                _lastFolder = default;
                if (name != folderDisplayName)
                    folderId = await GetOrCreateO365Folder(folderDisplayName);

                // Demo runs cap the reported total at GraphBatchMaxRequests. For example, a folder
                // of 500 with a cap of 20 shows 20.
                int total = App.IsDemo ? Math.Min(folderInfo.ContentCount, GraphBatchMaxRequests) : folderInfo.ContentCount;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = total;
                    viewModel.TotalMessagesInCurrentFolder = total.ToString();
                }, DispatcherPriority.Background, token);

                int index = 0;
                foreach (var info in folderInfo.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();
                    // index counts only messages handed to the channel, so skipped and failed ones
                    // don't use up the demo cap. A demo run also stops once that many messages are
                    // found already migrated.
                    if (App.IsDemo && (index >= GraphBatchMaxRequests || _alreadyMigrated >= GraphBatchMaxRequests))
                        break;

                    var entryId = info.EntryIdString;
                    if (tracker.SkipIfMigrated(viewModel.IsIncrementalChecked, entryId, Log, $"Skipped (already migrated) {entryId} in folder '{folderDisplayName}'"))
                    {
                        _alreadyMigrated++;
                        continue;
                    }

                    MapiMessage message;
                    try
                    {
                        message = pst.ExtractMessage(info);
                    }
                    catch (Exception ex)
                    {
                        // An extraction failure is recorded as failed against the target folder.
                        // _failed is raised with Interlocked because the uploader raises it at the
                        // same time.
                        tracker.MarkAsProcessed(entryId, "F", folderId);
                        Interlocked.Increment(ref _failed);
                        Log($"Failed to extract message {entryId} in folder '{folderDisplayName}': {ex.Message}");
                        continue;
                    }

                    // The date filter compares delivery time with both ends inclusive. A message
                    // outside the range is logged and skipped without any tracker record.
                    if (viewModel.IsDateFilterChecked && (message.DeliveryTime < viewModel.StartDate || message.DeliveryTime > viewModel.EndDate))
                    {
                        Log($"Skipped (date filter) '{message.Subject}' in folder '{folderDisplayName}'");
                        _skipped++;
                        continue;
                    }

                    // The index is raised only here, so the first message sent is 1, and the
                    // attempt count starts at 0.
                    await ChannelGlobal.Writer.WriteAsync((message, ++index, folderDisplayName, folderId, entryId, total, 0), token);
                }
            }
            finally
            {
                // The writer is completed in finally, even after an error or cancellation, so the
                // uploader's WaitToReadAsync returns false once the channel is drained. Without
                // this, the upload thread would wait forever.
                ChannelGlobal.Writer.TryComplete();
            }
        }

        private Task MessageUploadThread(string folderDisplayName, CancellationToken token)
        {
            return UploadChannelAsync(folderDisplayName, null, token);
        }

        /// <summary>
        /// Selected messages carry no folder id or entry id, so the uploader uses its own target
        /// folder and nothing is recorded in a tracker.
        /// </summary>
        private async Task SelectedMessageLoadThread(string folderName, List<MapiMessage> messages, CancellationToken token)
        {
            try
            {
                _success = _failed = _alreadyMigrated = _skipped = 0;
                // In a demo, only the first GraphBatchMaxRequests messages are sent, though the
                // total passed along stays the full count.
                int limit = App.IsDemo ? GraphBatchMaxRequests : messages.Count;
                int index = 0;
                foreach (var message in messages.Take(limit))
                {
                    await ChannelGlobal.Writer.WriteAsync((message, ++index, folderName, null, null, messages.Count, 0), token);
                }
            }
            finally
            {
                ChannelGlobal.Writer.TryComplete();
            }
        }

        private Task SelectedMessageUploadThread(string targetFolderId, string folderName, CancellationToken token)
        {
            return UploadChannelAsync(folderName, targetFolderId, token);
        }

        private async Task MessageLoadThreadRetryMail(PersonalStorage pst, List<(string entryId, string payload)> failedEntries, CancellationToken token, string folderName)
        {
            try
            {
                _success = _failed = _alreadyMigrated = _skipped = 0;
                int limit = App.IsDemo ? GraphBatchMaxRequests : failedEntries.Count;
                int index = 0;
                foreach (var (entryId, payload) in failedEntries.Take(limit))
                {
                    token.ThrowIfCancellationRequested();
                    // The payload is split on ':' and its second part is the folder id to post
                    // into. For example, "F:abc" goes to folder "abc", while "F" or "F:" is logged
                    // and skipped.
                    var parts = payload.Split(':');
                    if (parts.Length < 2 || string.IsNullOrEmpty(parts[1]))
                    {
                        Log("[SKIP] Invalid failed entry format for EntryId=" + entryId);
                        _skipped++;
                        continue;
                    }

                    try
                    {
                        var message = pst.ExtractMessage(entryId);
                        // The folder name used in logs is the message's parent folder in the PST,
                        // or the given name when there is none.
                        var messageFolderName = pst.GetParentFolder(entryId)?.DisplayName ?? folderName;
                        await ChannelGlobal.Writer.WriteAsync((message, ++index, messageFolderName, parts[1], entryId, failedEntries.Count, 0), token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Interlocked.Increment(ref _failed);
                        Log($"Failed to extract message {entryId}: {ex.Message}");
                    }
                }
            }
            finally
            {
                ChannelGlobal.Writer.TryComplete();
            }
        }

        private Task MessageUploadToCloudRetryMail(string folderName, CancellationToken token)
        {
            return UploadChannelAsync(folderName, null, token);
        }

        /// <summary>Reads the channel and posts its messages to Graph in $batch requests of up to 20; oversized ones alone.</summary>
        private async Task UploadChannelAsync(string folderDisplayName, string targetFolderId, CancellationToken token)
        {
            // The configured batch size is used only up to GraphBatchMaxRequests, and with no
            // config the cap itself is used.
            int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
            var batch = new List<(MapiMessage message, string folder, string folderId, string entryId)>();
            // WaitToReadAsync returns false only after the writer is completed and every item has
            // been read, which ends the loop.
            while (await ChannelGlobal.Reader.WaitToReadAsync(token))
            {
                while (batch.Count < maxRequests && ChannelGlobal.Reader.TryRead(out var item))
                {
                    // A target folder given to this method overrides each item's own folder id.
                    // The index, total and attempt fields are not kept.
                    batch.Add((item.Item1, item.Item3, targetFolderId ?? item.Item4, item.Item5));
                }

                // A batch is posted when it is full or when nothing more is waiting, so a slow
                // loader gives smaller batches instead of holding messages back. For example, with
                // 25 queued and a size of 20, 20 go at once and the other 5 go next round. Each
                // post is followed by a pause of 200 ms unless configured otherwise.
                if (batch.Count == maxRequests || !ChannelGlobal.Reader.TryPeek(out _))
                {
                    await PostMessageBatchAsync(batch, token);
                    batch.Clear();
                    await Task.Delay(_config?.BatchDelayMs ?? 200, token);
                }
            }

            // Whatever is still gathered when the channel closes is posted, without the pause.
            if (batch.Count > 0)
                await PostMessageBatchAsync(batch, token);
        }

        private async Task PostMessageBatchAsync(List<(MapiMessage message, string folder, string folderId, string entryId)> items, CancellationToken token)
        {
            // Read once so the whole batch records its outcomes with the same tracker.
            var tracker = _tracker;
            var batchContent = new BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);
            var requests = new Dictionary<string, (MapiMessage message, string folder, string folderId, string entryId)>();
            foreach (var item in items)
            {
                var graphMessage = BuildGraphMessage(item.message, item.folder);
                var messages = _graphClient.Users[viewModel.TargetMailbox].MailFolders[item.folderId].Messages;
                // A message whose estimated request would not fit under the per-request batch
                // limit, less the headroom, is posted alone with retries and finished at once,
                // never entering the batch.
                if (EstimateMessageRequestSize(item.message) > GraphSingleMaxBytesInBatch - BatchSafetyHeadroomBytes)
                {
                    try
                    {
                        var posted = await ExecuteWithRetryAsync(() => messages.PostAsync(graphMessage, cancellationToken: token), "PostMessageSingle", token);
                        await MessageDoneAsync(item, posted, null, tracker, token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        await MessageDoneAsync(item, null, ex.Message, tracker, token);
                    }
                    continue;
                }

                var requestInfo = messages.ToPostRequestInformation(graphMessage);
                // The step id returned for each request maps its response back to the message.
                var requestId = await batchContent.AddBatchRequestStepAsync(requestInfo);
                requests[requestId] = item;
            }

            // Every message went out alone, so there is no batch to send.
            if (requests.Count == 0)
                return;

            BatchResponseContentCollection response;
            try
            {
                // If the batch request as a whole fails after its retries, every message in it is
                // marked failed.
                response = await ExecuteWithRetryAsync(() => _graphClient.Batch.PostAsync(batchContent, token), "PostMessageBatch", token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                foreach (var item in requests.Values)
                {
                    await MessageDoneAsync(item, null, ex.Message, tracker, token);
                }
                return;
            }

            foreach (var (requestId, item) in requests)
            {
                try
                {
                    // Each step is read by its id, so an error reading one step fails only that
                    // message.
                    var posted = await response.GetResponseByIdAsync<Message>(requestId);
                    await MessageDoneAsync(item, posted, null, tracker, token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    await MessageDoneAsync(item, null, ex.Message, tracker, token);
                }
            }
        }

        private async Task MessageDoneAsync((MapiMessage message, string folder, string folderId, string entryId) item, Message posted, string error, IncrementalHelper tracker, CancellationToken token)
        {
            string subject = item.message.Subject ?? "No Subject";
            // No response, or a response without an id, counts as a failed message. It is recorded
            // against its target folder when it has an entry id.
            if (posted?.Id == null)
            {
                if (item.entryId != null)
                    tracker?.MarkAsProcessed(item.entryId, "F", item.folderId);
                Interlocked.Increment(ref _failed);
                Log($"[ERROR] Failed to migrate message '{subject}' in folder '{item.folder}': {error ?? "no response"}");
                return;
            }

            foreach (var attachment in item.message.Attachments)
            {
                // Missing or empty attachment data is skipped.
                if (!(attachment.BinaryData?.Length > 0))
                    continue;

                try
                {
                    // Attachments above SimpleAttachmentMaxBytes go through
                    // UploadLargeAttachmentAsync. Smaller ones are posted directly onto the
                    // created message.
                    if (attachment.BinaryData.Length > SimpleAttachmentMaxBytes)
                    {
                        await UploadLargeAttachmentAsync(viewModel.TargetMailbox, posted.Id, item.entryId, attachment, tracker, token);
                    }
                    else
                    {
                        var fileAttachment = new FileAttachment
                        {
                            OdataType = "#microsoft.graph.fileAttachment",
                            Name = attachment.FileName ?? "attachment",
                            ContentBytes = attachment.BinaryData,
                            ContentType = attachment.MimeTag ?? "application/octet-stream",
                            IsInline = attachment.IsInline
                        };
                        var attachments = _graphClient.Users[viewModel.TargetMailbox].Messages[posted.Id].Attachments;
                        await ExecuteWithRetryAsync(() => attachments.PostAsync(fileAttachment, cancellationToken: token), "UploadSmallAttachment", token);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed attachment is recorded by its attachment number and does not fail
                    // the message, which is still counted as a success below.
                    tracker?.MarkAttachmentAsFailed(item.entryId, posted.Id, attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM]?.ToString());
                    Log($"Failed to upload attachment '{attachment.FileName}' of '{subject}' in folder '{item.folder}': {ex.Message}");
                }
            }

            // Success is recorded only after every attachment has been tried.
            if (item.entryId != null)
                tracker?.MarkAsProcessed(item.entryId, "S");
            _success++;
            Log($"Migrated message '{subject}' in folder '{item.folder}'");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The progress label shows the folder and subject of the message finished last.
                viewModel.CurrentFolderName = item.folder + "/" + subject;
                viewModel.ProgressValue++;
            }, DispatcherPriority.Background, token);
        }
        #endregion

        #region EWS items
        /// <summary>
        /// A null EWS helper means SaveAllAsync fails an item without first refreshing credentials.
        /// </summary>
        private Task<(int success, int failed, int alreadyMigrated)> ImportCalendarItemsAsyncUsingEWS(FolderInfo folder, ExchangeService ewsService, PersonalStorage pst, IncrementalHelper tracker, CancellationToken token)
        {
            return ImportItemsUsingEws(folder, "IPM.Appointment", pst, tracker, token, items =>
            {
                return EwsUploader.UploadCalendarEventAsync(items, ewsService, viewModel, folder.DisplayName, null, tracker, token);
            });
        }

        private async Task<(int success, int failed)> ImportContactItemsAsyncUsingEws(FolderInfo folder, ExchangeService ewsService, PersonalStorage pst, IncrementalHelper tracker, CancellationToken token)
        {
            // Contacts already migrated are skipped here, but the uploader gets no tracker for
            // them, so new ones are never recorded as processed. The already-migrated count is
            // dropped.
            var (success, failed, _) = await ImportItemsUsingEws(folder, "IPM.Contact", pst, tracker, token, items =>
            {
                var contacts = new List<MapiMessage>();
                foreach (var (message, _) in items)
                {
                    contacts.Add(message);
                }
                return EwsUploader.UploadContactAsync(contacts, ewsService, viewModel, folder.DisplayName, null, token);
            });
            return (success, failed);
        }

        private Task<(int success, int failed, int alreadyMigrated)> ImportTaskItemsAsyncUsingEWS(FolderInfo folder, ExchangeService ewsService, PersonalStorage pst, IncrementalHelper tracker, CancellationToken token)
        {
            return ImportItemsUsingEws(folder, "IPM.Task", pst, tracker, token, items =>
            {
                return EwsUploader.UploadTaskAsync(items, ewsService, viewModel, folder.DisplayName, null, tracker, token);
            });
        }

        private Task<(int success, int failed, int alreadyMigrated)> ImportNoteItemsAsyncUsingEWS(FolderInfo folder, ExchangeService ewsService, PersonalStorage pst, IncrementalHelper tracker, CancellationToken token)
        {
            return ImportItemsUsingEws(folder, "IPM.StickyNote", pst, tracker, token, items =>
            {
                return EwsUploader.UploadNoteAsync(items, ewsService, viewModel, folder.DisplayName, null, tracker, token);
            });
        }

        /// <summary>
        /// Reads the folder's messages one by one, keeps those of the wanted class and hands them
        /// to the upload delegate in groups of GraphBatchMaxRequests, summing what each group
        /// reports.
        /// </summary>
        private async Task<(int success, int failed, int alreadyMigrated)> ImportItemsUsingEws(FolderInfo folder, string messageClass, PersonalStorage pst,
            IncrementalHelper tracker, CancellationToken token, Func<List<(MapiMessage, string)>, Task<(int success, int failed)>> upload)
        {
            int success = 0, failed = 0, alreadyMigrated = 0, processedCount = 0;
            var items = new List<(MapiMessage, string)>();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressValue = 0;
                // In a demo, the progress maximum is the cap when the folder holds at least that
                // many items.
                viewModel.ProgressMaximum = App.IsDemo && folder.ContentCount >= GraphBatchMaxRequests ? GraphBatchMaxRequests : folder.ContentCount;
            }, DispatcherPriority.Background, token);

            foreach (var info in folder.EnumerateMessages())
            {
                token.ThrowIfCancellationRequested();
                // The demo cap counts items already uploaded plus those still waiting in the
                // group.
                if (App.IsDemo && (processedCount + items.Count >= GraphBatchMaxRequests || alreadyMigrated >= GraphBatchMaxRequests))
                    break;

                try
                {
                    var entryId = info.EntryIdString;
                    if (tracker.SkipIfMigrated(viewModel.IsIncrementalChecked, entryId, Log, $"Skipped (already migrated) {entryId} in folder '{folder.DisplayName}'"))
                    {
                        alreadyMigrated++;
                        continue;
                    }

                    var message = pst.ExtractMessage(info);
                    // The class test is a case-insensitive prefix match, so "IPM.Task" also takes
                    // "IPM.Task.Custom". A message of another class is dropped without being
                    // counted anywhere.
                    if (message.MessageClass?.StartsWith(messageClass, StringComparison.OrdinalIgnoreCase) == true)
                        items.Add((message, entryId));

                    // A full group is uploaded at once. If the delegate throws, the whole group
                    // counts as failed and is cleared so the loop can go on.
                    if (items.Count == GraphBatchMaxRequests)
                    {
                        try
                        {
                            var (uploaded, notUploaded) = await upload(items);
                            success += uploaded;
                            failed += notUploaded;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            failed += items.Count;
                            Log("[EWS ERROR] Failed to upload items: " + ex.Message);
                        }
                        processedCount += items.Count;
                        items.Clear();
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // An extraction failure counts one item as failed, and the loop goes on.
                    failed++;
                    Log("[EWS ERROR] Failed to extract item: " + ex.Message);
                }
            }

            // Items left after the last full group are uploaded once the whole folder has been
            // read.
            if (items.Count > 0)
            {
                var (uploaded, notUploaded) = await upload(items);
                success += uploaded;
                failed += notUploaded;
                processedCount += items.Count;
                items.Clear();
            }
            Log($"Folder '{folder.DisplayName}' completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated}");
            return (success, failed, alreadyMigrated);
        }
        #endregion
    }
}
