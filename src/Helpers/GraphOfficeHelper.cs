/*
 * Copies items from a PST file into a Microsoft 365 mailbox through Microsoft Graph, reporting
 * progress to the view model on the Avalonia UI thread. Contacts are grouped into Graph JSON
 * batches, capped both by request count and by an estimated byte budget, and each contact's result
 * is recorded in the incremental tracker as "S" or "F". Folder, selected-message and
 * failed-message migrations each create a fresh bounded channel in the shared ChannelGlobal field,
 * then run a loader task and an uploader task against it concurrently. After both tasks finish,
 * each reads the shared _success, _failed, _alreadyMigrated and _skipped fields for its log.
 * Folder migration recurses through checked tree nodes and creates each target folder under its
 * parent's folder ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Channel = System.Threading.Channels.Channel;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ExternalConnectors;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Azure.Core;
using Azure.Identity;
using Avalonia.Threading;
namespace GarbeRen.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        /// <summary>
        /// Posts one folder's contacts and returns how many succeeded and failed. A null or empty
        /// list returns (0, 0). Cancellation propagates to the caller. Any other exception that
        /// escapes the per-item handlers is logged, and the partial counts gathered so far are
        /// returned.
        /// </summary>
        private async Task<(int success, int failed)> MigrateContactsBatch(
    List<(MapiMessage contact, string entryId, string folderDisplayName)> contactBatch,
    IncrementalHelper tracker,
    CancellationToken token)
        {
            int success = 0, failed = 0;
            if (contactBatch == null || contactBatch.Count == 0)
                return (success, failed);

            // The folder name comes from the first element and is used for every contact, so all
            // entries are expected to share one folder.
            string folderDisplayName = contactBatch[0].folderDisplayName;
            try
            {
                // A configured batch size larger than GraphBatchMaxRequests is capped at it, and a
                // null config falls back to it.
                int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
                int batchDelay = _config?.BatchDelayMs ?? 200;
                // The byte budget keeps headroom below the Graph batch limit, and any contact
                // above half the budget is sent alone. For example, with a 1,000-byte budget, a
                // 600-byte contact is posted on its own, while 400-byte contacts are batched until
                // the next one would push the total past 1,000.
                int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
                int maxSingleBytes = maxBatchBytes / 2;

                // Work moves into a queue so that an item which does not fit the current batch can
                // stay at the front for the next one.
                var workQueue = new Queue<(MapiMessage contact, string entryId)>();
                foreach (var c in contactBatch)
                    workQueue.Enqueue((c.contact, c.entryId));

                // The caller's list is emptied here, so the caller sees no items after this call.
                // Nulling the parameter only affects the local reference.
                contactBatch.Clear();
                contactBatch.TrimExcess();
                contactBatch = null;

                // Each pass of this loop builds and sends one Graph batch.
                while (workQueue.Count > 0)
                {
                    // Capacity is GraphBatchMaxRequests, while the inner loop stops at
                    // maxRequests, which is never larger.
                    var batchRequestContentCollection = new BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);
                    // These maps tie the batch step IDs back to the tracker entry and the source
                    // contact when responses are read.
                    var requestIdToEntryId = new Dictionary<string, string>();
                    var requestIdToMapi = new Dictionary<string, MapiContact>();
                    int currentRequests = 0;
                    int currentBytes = 0;

                    while (workQueue.Count > 0 && currentRequests < maxRequests)
                    {
                        token.ThrowIfCancellationRequested();
                        // The item is only peeked, so a contact that breaks the byte budget stays
                        // queued for the next batch.
                        var (message, entryId) = workQueue.Peek();
                        // Items that are not contacts are dropped without being counted or
                        // recorded in the tracker.
                        var mapiContact = message.ToMapiMessageItem() as MapiContact;
                        if (mapiContact == null)
                        {
                            workQueue.Dequeue();
                            continue;
                        }

                        // This estimate decides both whether the contact is sent alone and whether
                        // it fits the current batch.
                        int estimatedBytes = EstimateContactRequestSize(mapiContact);

                        // Oversized single contact: dispatch immediately on its own
                        if (estimatedBytes > maxSingleBytes)
                        {
                            // Oversized contacts are posted on their own with retries. The loop
                            // then continues, so the current batch keeps filling.
                            workQueue.Dequeue();
                            try
                            {
                                var singleGraphContact = BuildGraphContact(mapiContact);
                                var posted = await ExecuteWithRetryAsync<Microsoft.Graph.Models.Contact>(
                                    () => _graphClient.Users[viewModel.TargetMailbox].Contacts.PostAsync(singleGraphContact, cancellationToken: token), "PostContactSingle",token);
                                if (posted != null)
                                {
                                    tracker.MarkAsProcessed(entryId, "S", null);
                                    success++;
                                    // Attachments are uploaded only after the contact exists,
                                    // because they need its new ID. Attachment failures do not
                                    // change the "S" mark.
                                    if (mapiContact.Attachments != null && mapiContact.Attachments.Count > 0)
                                        await UploadContactAttachmentsAsync(posted.Id, mapiContact, folderDisplayName, token);
                                    // The UI shows the folder and contact name, then advances the
                                    // progress bar once for each created contact.
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.CurrentFolderName = folderDisplayName + "/" + (mapiContact.NameInfo?.DisplayName ?? mapiContact.Subject ?? "No Name");
                                        viewModel.ProgressValue++;
                                    }, DispatcherPriority.Background, token);
                                }
                                else
                                {
                                    // A null result from the retried post counts as a failure,
                                    // just like an exception.
                                    tracker.MarkAsProcessed(entryId, "F", null);
                                    failed++;
                                }
                            }
                            catch (Exception exSingle)
                            {
                                tracker.MarkAsProcessed(entryId, "F", null);
                                failed++;
                                Log($"[ERROR] Single contact post failed for '{mapiContact.Subject ?? "No Subject"}': {exSingle.Message}");
                            }
                            continue;
                        }

                        // Leaving the item queued here cannot loop forever. Any batched item is at
                        // most half the budget, so it always fits in the next, empty batch.
                        if (currentBytes + estimatedBytes > maxBatchBytes)
                            break;

                        var graphContact = BuildGraphContact(mapiContact);
                        var requestInfo = _graphClient.Users[viewModel.TargetMailbox].Contacts.ToPostRequestInformation(graphContact);
                        // The batch collection generates the step ID, and that ID is the key used
                        // later to fetch this step's response.
                        string requestId = await batchRequestContentCollection.AddBatchRequestStepAsync(requestInfo);
                        requestIdToEntryId[requestId] = entryId;
                        requestIdToMapi[requestId] = mapiContact;
                        currentRequests++;
                        currentBytes += estimatedBytes;
                        // The item is removed only after it has been added to the batch.
                        workQueue.Dequeue();
                    }

                    // No step is queued when every item in this pass was skipped or sent alone.
                    // The loop waits briefly and then rechecks the queue, ending once it is empty.
                    if (requestIdToEntryId.Count == 0)
                    {
                        await Task.Delay(batchDelay, token);
                        continue;
                    }

                    BatchResponseContentCollection batchResponse;
                    try
                    {
                        // The whole batch is sent in one call. If the call fails for a reason
                        // other than cancellation, every contact in it is marked "F" and the loop
                        // moves on with no retry.
                        batchResponse = await _graphClient.Batch.PostAsync(batchRequestContentCollection, token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        foreach (var requestId in requestIdToEntryId.Keys)
                        {
                            failed++;
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F", null);
                        }
                        Log($"[ERROR] Contact batch post failed for {requestIdToEntryId.Count} contacts in folder '{folderDisplayName}': {ex.Message}");
                        continue;
                    }
                    // Cancellation is checked again before any responses are processed or tracker
                    // entries written.
                    token.ThrowIfCancellationRequested();

                    // Each step is resolved independently, so one bad response only fails that
                    // contact.
                    foreach (var requestId in requestIdToEntryId.Keys.ToList())
                    {
                        try
                        {
                            // A step that yields no deserialized contact is treated as a failed
                            // migration.
                            var createdContact = await batchResponse.GetResponseByIdAsync<Microsoft.Graph.Models.Contact>(requestId);
                            if (createdContact == null)
                            {
                                failed++;
                                tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F", null);
                                Log($"[ERROR] Failed to migrate contact '{requestIdToMapi[requestId].Subject ?? "No Subject"}' in folder '{folderDisplayName}' with requestId: {requestId}");
                                continue;
                            }

                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "S", null);
                            success++;
                            var mapi = requestIdToMapi[requestId];
                            if (mapi.Attachments != null && mapi.Attachments.Count > 0)
                                await UploadContactAttachmentsAsync(createdContact.Id, mapi, folderDisplayName, token);

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = folderDisplayName + "/" + (mapi.NameInfo?.DisplayName ?? mapi.Subject ?? "No Name");
                                viewModel.ProgressValue++;
                            }, DispatcherPriority.Background, token);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation skips the generic handler below, so a cancelled run is
                            // not recorded as failed contacts.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other error while handling a response marks only that contact as
                            // failed.
                            failed++;
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F", null);
                            Log($"Failed to process message '{requestIdToMapi[requestId].Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message}");
                        }
                    }
                    // Both maps are rebuilt at the top of the next pass anyway.
                    requestIdToEntryId.Clear();
                    requestIdToMapi.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log("Contact batch: " + ex.Message);
            }
            return (success, failed);
        }

        /// <summary>
        /// Posts each attachment of a created contact as a file attachment through a raw Graph
        /// request. Empty attachments and those above SimpleAttachmentMaxBytes are skipped. Each
        /// failure is logged and the loop continues with no retry.
        /// </summary>
        private async Task UploadContactAttachmentsAsync(
            string contactId, MapiContact mapi, string folderDisplayName, CancellationToken token)
        {
            if (mapi.Attachments == null || mapi.Attachments.Count == 0)
                return;
            // The URL is assembled from the target mailbox and the new contact ID without escaping
            // either value.
            string url = $"https://graph.microsoft.com/v1.0/users/{viewModel.TargetMailbox}/contacts/{contactId}/attachments";
            foreach (var attachment in mapi.Attachments)
            {
                try
                {
                    if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0)
                        continue;
                    if (attachment.BinaryData.Length > SimpleAttachmentMaxBytes)
                    {
                        // Oversized attachments are only logged. The size in the message text is
                        // fixed wording, while the actual test uses SimpleAttachmentMaxBytes.
                        Log($"[WARNING] Skipped large contact attachment (>3MB, upload sessions not supported for contacts): {attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}");
                        continue;
                    }
                    // The name falls back from display name to long file name to "attachment", and
                    // the content type defaults to a generic binary type.
                    var attachmentBody = new Microsoft.Graph.Models.FileAttachment
                    {
                        Name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                        ContentBytes = attachment.BinaryData,
                        ContentType = attachment.MimeTag ?? "application/octet-stream",
                        AdditionalData = new Dictionary<string, object>
                {
                    { "@odata.type", "#microsoft.graph.fileAttachment" }
                }
                    };
                    var requestInfo = new RequestInformation
                    {
                        HttpMethod = Method.POST,
                        UrlTemplate = url
                    };
                    requestInfo.Headers.Add("Accept", "application/json");
                    // The body is serialized to JSON through the client's own request adapter.
                    requestInfo.SetContentFromParsable(_graphClient.RequestAdapter, "application/json", attachmentBody);
                    // The response body is not read. Only an error surfaces, as an exception
                    // caught below.
                    await _graphClient.RequestAdapter.SendNoContentAsync(requestInfo, cancellationToken: token);
                }
                catch (Exception ex)
                {
                    Log($"Failed to upload contact attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' for '{mapi.Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns the recipients of one type that have a non-empty address, using the address as
        /// the name when there is no display name. The result is a list and may be empty.
        /// </summary>
        private List<EmailAddress>? GetRecipients(MapiMessage message, MapiRecipientType type)
        {
            return message.Recipients
                .Where(r => r.RecipientType == type && !string.IsNullOrEmpty(r.EmailAddress))
                .Select(r => new EmailAddress
                {
                    Address = r.EmailAddress,
                    Name = r.DisplayName ?? r.EmailAddress
                })
                .ToList();
        }
        /// <summary>
        /// Always returns an address. When the message has no sender address, the target mailbox is
        /// used, and the name falls back from the sender name to the address.
        /// </summary>
        private EmailAddress? GetSender(MapiMessage message)
        {
            return new EmailAddress
            {
                Address = message.SenderEmailAddress ?? viewModel.TargetMailbox,
                Name = message.SenderName ?? message.SenderEmailAddress ?? viewModel.TargetMailbox
            };
        }
        /// <summary>
        /// Tests case-insensitively whether a folder name is in the fixed list of Outlook
        /// housekeeping folders.
        /// </summary>
        private bool IsSystemFolder(string folderName)
        {
            string[] systemFolders = new[] {
        "RSS Feeds", "Quick Step Settings", "Suggested Contacts",
        "Conversation Action Settings", "Search Folders", "Sync Issues",
        "Local Failures", "Server Failures", "Conflicts"
    };
            return systemFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tests case-insensitively whether a folder is one of the item-type folders that mail
        /// migration skips.
        /// </summary>
        private bool IsSpecialSystemFolder(string folderName)
        {
            string[] specialFolders = new[] {
        "Calendar", "Contacts", "Tasks", "Notes", "Journal"
    };
            return specialFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Migrates one folder and then its checked subfolders recursively, passing each subfolder
        /// this folder's Graph ID as its parent. Skipped special folders, unchecked nodes and
        /// folders whose target cannot be resolved end the recursion for their whole subtree.
        /// </summary>
        private async Task MigrateFolder(TreeNode node, FolderInfo folderInfo, string parentPath, PersonalStorage pst, CancellationToken token, IncrementalHelper tracker, string? parentFolderId = null)
        {
            // Builds the slash-joined path, so "Inbox" under "Top/Mail" becomes "Top/Mail/Inbox".
            // A root folder uses just its own name.
            string currentPath = string.IsNullOrEmpty(parentPath) ? folderInfo.DisplayName : parentPath + "/" + folderInfo.DisplayName;
            // The path is shown even when the folder is skipped, because the check comes
            // afterwards.
            await Dispatcher.UIThread.InvokeAsync(() => viewModel.CurrentFolderName = currentPath, DispatcherPriority.Background);
            if (!viewModel.IsNodeChecked(node)) return;
            string folderNameLower = folderInfo.DisplayName.ToLowerInvariant();
            // Lowercasing has no effect on the match, because the comparison already ignores case.
            if (IsSpecialSystemFolder(folderNameLower)) { Log($"Skipping special system folder: {folderInfo.DisplayName}"); return; }
            // With a parent ID the folder is resolved under that parent; without one, the overload
            // taking only the name is used.
            string targetFolderId;
            if (!string.IsNullOrEmpty(parentFolderId))
                targetFolderId = await GetOrCreateO365Folder(folderInfo.DisplayName, parentFolderId);
            else
                targetFolderId = await GetOrCreateO365Folder(folderInfo.DisplayName);
            // With no target ID, the folder and all its subfolders are skipped.
            if (string.IsNullOrEmpty(targetFolderId)) { Log($"Failed to get/create folder: {folderInfo.DisplayName}"); return; }
            try
            {
                // node.IsChecked only gates copying this folder's messages. A node that passes
                // IsNodeChecked but not this test still gets its folder created and its children
                // walked.
                if (node.IsChecked)
                {
                    token.ThrowIfCancellationRequested();
                    int success = 0, failed = 0, alreadyMigrated = 0, skipped = 0;
                    await Dispatcher.UIThread.InvokeAsync(() => viewModel.TotalMessagesInCurrentFolder = "0", DispatcherPriority.Background);
                    int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
                    int batchDelay = _config?.BatchDelayMs ?? 200;
                    int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
                    int maxSingleBytes = maxBatchBytes / 2;
                    // The channel holds twice the batch size, kept within GraphBatchMaxRequests
                    // and 50. If maxRequests were 10 with a minimum of 20, the capacity would be
                    // raised to 20.
                    int channelCapacity = Math.Clamp(maxRequests * 2, GraphBatchMaxRequests, 50);
                    // ChannelGlobal is replaced for every folder and must be set before the tasks
                    // start. Single reader and single writer match the one loader and one
                    // uploader, and Wait blocks the loader when the channel is full, which caps
                    // how many loaded messages sit in memory.
                    ChannelGlobal = Channel.CreateBounded<(MapiMessage message, int index, string folderDisplayName, string folderId, string entryId,
                    int totalMessagesInFolder, int attempt)>(
                        new BoundedChannelOptions(channelCapacity)
                        {
                            SingleReader = true,
                            SingleWriter = true,
                            FullMode = BoundedChannelFullMode.Wait
                        });
                    // The loader and uploader run concurrently. WhenAll waits for both and
                    // rethrows the first fault.
                    var loaderTask = Task.Run(async () => await MessageLoadThread(node, folderInfo, pst, token, tracker, folderInfo.DisplayName), token);
                    var uploadTask = Task.Run(async () => await MessageUploadThread(folderInfo.DisplayName, token), token);
                    await Task.WhenAll(uploadTask, loaderTask);
                    (success, failed, alreadyMigrated, skipped) = (_success, _failed, _alreadyMigrated, _skipped);
                    // The counts are read from shared fields after both tasks have finished.
                    Log($"Folder '{folderInfo.DisplayName}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");
                }
            }
            catch (OperationCanceledException) { throw; }
            // Only cancellation is rethrown above. Other errors from this folder escape, and the
            // parent's loop below logs them before moving on to the next sibling.
            foreach (TreeNode childNode in node.Nodes)
            {
                if (viewModel.IsNodeChecked(childNode))
                {
                    // Subfolders are looked up by entry ID, and one that is not found is skipped
                    // without a log entry.
                    try { token.ThrowIfCancellationRequested(); var subFolder = pst.GetFolderById(childNode.EntryIdString); if (subFolder != null) await MigrateFolder(childNode, subFolder, currentPath, pst, token, tracker, targetFolderId); }
                    catch (OperationCanceledException) { throw; } catch (Exception ex) { Log($"Failed to process subfolder '{childNode.Name}': " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Runs the same loader and uploader pipeline for an explicit list of messages into an
        /// already known target folder ID. No tracker is passed to either task.
        /// </summary>
        public async Task MigrateSelectedMessages(List<MapiMessage> messages, string folderName, string targetFolderId, CancellationToken token)
        {
            await Dispatcher.UIThread.InvokeAsync(() => viewModel.CurrentFolderName = folderName, DispatcherPriority.Background);
            try
            {
                token.ThrowIfCancellationRequested();
                int success = 0, failed = 0, alreadyMigrated = 0, skipped = 0;
                // The total is known up front here, unlike folder migration, which starts the
                // count at "0".
                await Dispatcher.UIThread.InvokeAsync(() => viewModel.TotalMessagesInCurrentFolder = messages.Count.ToString(), DispatcherPriority.Background);
                int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
                int batchDelay = _config?.BatchDelayMs ?? 200;
                int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
                int maxSingleBytes = maxBatchBytes / 2;
                int channelCapacity = Math.Clamp(maxRequests * 2, GraphBatchMaxRequests, 50);
                // A fresh channel replaces ChannelGlobal, so this must not overlap with another
                // running pipeline.
                ChannelGlobal = Channel.CreateBounded<(MapiMessage message, int index, string folderDisplayName, string folderId, string entryId, int totalMessagesInFolder, int attempt)>(
                    new BoundedChannelOptions(channelCapacity) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait }
                );
                var loaderTask = Task.Run(async () => await SelectedMessageLoadThread(folderName, messages, token),token);
                var uploadTask = Task.Run(async () => await SelectedMessageUploadThread(targetFolderId, folderName, token), token);
                await Task.WhenAll(uploadTask, loaderTask);
                (success, failed, alreadyMigrated, skipped) = (_success, _failed, _alreadyMigrated, _skipped);
                Log($"Folder '{folderName}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");
            }
            catch (OperationCanceledException) { throw; }
        }
        /// <summary>
        /// Re-runs the pipeline for every entry the tracker lists as failed.
        /// history.IsFailedProcessing is true for the whole run and is cleared on the early return
        /// and in finally.
        /// </summary>
        public async Task MigrateFailedMessages( PersonalStorage pst, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            history.IsFailedProcessing = true;
            // The failed entries are materialized once, so the empty check and the loader work
            // from the same snapshot.
            var failedEntries = tracker.EnumerateFailedEntries().ToList();
            if (failedEntries.Count == 0)
            {
                Log("No failed messages found for retry.");
                history.IsFailedProcessing = false;
                return;
            }
            try
            {
                token.ThrowIfCancellationRequested();
                int success = 0, failed = 0, alreadyMigrated = 0, skipped = 0;
                // An empty folder name is passed to both tasks and appears as '' in the completion
                // log.
                string folderName = "";
                int maxRequests = Math.Min(_config?.GraphBatchSize ?? GraphBatchMaxRequests, GraphBatchMaxRequests);
                int batchDelay = _config?.BatchDelayMs ?? 200;
                int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
                int maxSingleBytes = maxBatchBytes / 2;
                int channelCapacity = Math.Clamp(maxRequests * 2, GraphBatchMaxRequests, 50);
                ChannelGlobal = Channel.CreateBounded<(MapiMessage message, int index, string folderDisplayName, string folderId, string entryId, int totalMessagesInFolder, int attempt)>(
                    new BoundedChannelOptions(channelCapacity) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait }
                );
                // The retry loader reads the failed entries from the PST while the retry uploader
                // drains the channel.
                var loaderTask = Task.Run(async () =>
                    await MessageLoadThreadRetryMail(pst, failedEntries, token, folderName), token);
                var uploadTask = Task.Run(async () =>
                    await MessageUploadToCloudRetryMail(folderName, token), token);
                await Task.WhenAll(uploadTask, loaderTask);
                (success, failed, alreadyMigrated, skipped) = (_success, _failed, _alreadyMigrated, _skipped);
                Log($"Folder '{folderName}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");
            }
            catch (OperationCanceledException) { throw; }
            finally { history.IsFailedProcessing = false; }
        }
        // Estimate the serialized size of a migrated item so
        // we can batch by payload bytes instead of a fixed 20 items.

        private int EstimateMessageRequestSize(MapiMessage message)
        {
            int size = 1024; // JSON envelope overhead
            string subject = message.Subject ?? string.Empty;
            // Only one body is counted, with HTML preferred over plain text.
            string body = message.BodyHtml ?? message.Body ?? "";
            size += System.Text.Encoding.UTF8.GetByteCount(subject);
            size += System.Text.Encoding.UTF8.GetByteCount(body);
            // A null recipient collection counts as empty.
            var recipients = message.Recipients ?? Enumerable.Empty<MapiRecipient>();
            foreach (var r in recipients)
            {
                // Recipients without an address add nothing, which matches GetRecipients dropping
                // them.
                if (!string.IsNullOrEmpty(r.EmailAddress))
                {
                    size += 64; // per-recipient JSON overhead
                    size += System.Text.Encoding.UTF8.GetByteCount(r.EmailAddress);
                    if (!string.IsNullOrEmpty(r.DisplayName))
                        size += System.Text.Encoding.UTF8.GetByteCount(r.DisplayName);
                }
            }
            // Each category adds 16 bytes on top of its text.
            if (message.Categories != null)
            {
                foreach (var c in message.Categories)
                {
                    size += 16;
                    size += System.Text.Encoding.UTF8.GetByteCount(c);
                }
            }
            // Attachment contents are not counted, only this flat allowance.
            size += 256; // attachment metadata + other properties
            return size;
        }

        /// <summary>
        /// Estimates a contact's JSON size for the single-versus-batch decision in
        /// MigrateContactsBatch.
        /// </summary>
        private int EstimateContactRequestSize(MapiContact contact)
        {
            int size = 1024; // JSON envelope overhead
            // The local helper skips null or empty values and adds to the captured running total.
            // For example, given name "Ann", surname "Lee" and display name "Ann Lee" with nothing
            // else set give 1024 + 3 + 3 + 7 + 512 = 1549.
            void Add(string? s)
            {
                if (!string.IsNullOrEmpty(s))
                    size += System.Text.Encoding.UTF8.GetByteCount(s);
            }
            Add(contact.NameInfo?.GivenName);
            Add(contact.NameInfo?.Surname);
            Add(contact.NameInfo?.DisplayName);
            Add(contact.Subject);
            Add(contact.ProfessionalInfo?.CompanyName);
            Add(contact.ProfessionalInfo?.Title);
            Add(contact.ProfessionalInfo?.DepartmentName);
            Add(contact.ProfessionalInfo?.OfficeLocation);
            Add(contact.Telephones?.MobileTelephoneNumber);
            Add(contact.Telephones?.BusinessTelephoneNumber);
            Add(contact.Telephones?.HomeTelephoneNumber);
            Add(contact.PhysicalAddresses?.HomeAddress?.Street);
            Add(contact.PhysicalAddresses?.HomeAddress?.City);
            Add(contact.PhysicalAddresses?.HomeAddress?.StateOrProvince);
            Add(contact.PhysicalAddresses?.HomeAddress?.Country);
            Add(contact.PhysicalAddresses?.HomeAddress?.PostalCode);
            Add(contact.PhysicalAddresses?.WorkAddress?.Street);
            Add(contact.PhysicalAddresses?.WorkAddress?.City);
            Add(contact.PhysicalAddresses?.WorkAddress?.StateOrProvince);
            Add(contact.PhysicalAddresses?.WorkAddress?.Country);
            Add(contact.PhysicalAddresses?.WorkAddress?.PostalCode);
            Add(contact.PhysicalAddresses?.OtherAddress?.Street);
            Add(contact.PhysicalAddresses?.OtherAddress?.City);
            Add(contact.PhysicalAddresses?.OtherAddress?.StateOrProvince);
            Add(contact.PhysicalAddresses?.OtherAddress?.Country);
            Add(contact.PhysicalAddresses?.OtherAddress?.PostalCode);
            Add(contact.ElectronicAddresses?.Email1?.EmailAddress);
            Add(contact.ElectronicAddresses?.Email2?.EmailAddress);
            Add(contact.ElectronicAddresses?.Email3?.EmailAddress);
            // Category and child names add only their text bytes, with no per-item overhead.
            if (contact.Categories != null)
            {
                foreach (var c in contact.Categories)
                    Add(c);
            }
            if (contact.PersonalInfo?.Children != null)
            {
                foreach (var child in contact.PersonalInfo.Children)
                    Add(child);
            }
            // Notes are measured after RtfToPlainText conversion rather than as raw RTF.
            if (!string.IsNullOrEmpty(contact.PersonalInfo?.Notes))
            {
                string notes = RtfToPlainText(contact.PersonalInfo.Notes);
                size += System.Text.Encoding.UTF8.GetByteCount(notes);
            }
            // The flat 512 bytes covers the remaining properties.
            size += 512; // other properties
            return size;
        }
    }
}
