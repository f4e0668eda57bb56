/*
 * Moves calendar items, contacts and tasks out of a PST file into the target mailbox, one folder
 * per call. Each message is read through Aspose's PersonalStorage, and items of the matching
 * message class are collected into a batch that is handed to EwsUploader. The three folder methods
 * share one shape: post the progress range to the UI thread, open the PST, optionally skip entries
 * the IncrementalHelper already knows, flush each batch when it reaches GraphBatchMaxRequests and
 * flush the remainder after the loop, then log totals. Two small helpers compute retry backoff
 * delays and look up a Graph mail child folder by display name.
 */
using Avalonia.Threading;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using GarbeRen.Helpers;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.MailFolders.Item.ChildFolders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace GarbeRen.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        private sealed partial class ResilientRetryHandler : DelegatingHandler
        {
            /// <summary>
            /// Exponential backoff: the base delay doubles per attempt, jitter is added and the
            /// result is capped. For example, with a 500 ms base and attempt 3, the delay is 500 ×
            /// 8 = 4000 ms plus 50–249 ms, cut down to _maxDelay if that is smaller.
            /// </summary>
            private TimeSpan GetBackoffDelay(int attempt)
            {
                // Random.Next's upper bound is exclusive, so the jitter is 50 to 249 ms; it
                // spreads out retries that would otherwise fire at the same moment.
                var jitter = new Random().Next(50, 250);
                var delay = _baseDelay.TotalMilliseconds * Math.Pow(2, attempt) + jitter;
                // The cap applies after jitter is added, so at high attempt counts every delay
                // equals _maxDelay exactly.
                return TimeSpan.FromMilliseconds(Math.Min(_maxDelay.TotalMilliseconds, delay));
            }
        }

        /// <summary>
        /// Returns the id of a direct child folder of parentFolderId whose display name matches
        /// exactly, or null when none does; deeper descendants are not searched.
        /// </summary>
        private async Task<string?> GetMailFolderIdByDisplayNameAsync(
      string parentFolderId,
        string displayName,
        CancellationToken token)
        {
            // Escape single quotes for OData filter
            string escaped = displayName.Replace("'", "''");

            var response = await _graphClient.Users[viewModel.TargetMailbox].MailFolders[parentFolderId]
                .ChildFolders.GetAsync(req =>
                {
                    // Only these fields are requested, which keeps the response small since just
                    // the id is read.
                    req.QueryParameters.Select = new[] { "id", "displayName", "parentFolderId" };
                    // With Top = 1, only the first match the server returns is used if several
                    // siblings share the name.
                    req.QueryParameters.Top = 1;
                    req.QueryParameters.Filter = $"displayName eq '{escaped}'";
                });

            // Null-conditional access yields null for a missing response, a missing list or an
            // empty result alike.
            return response?.Value?.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Migrates the appointments of one PST calendar folder in batches and logs success,
        /// failure and skip totals.
        /// </summary>
        public async Task CalLogicAsync(FolderInfo calendarFolder, CancellationToken token)
        {
            var success = 0;
            var processedCount = 0;

            // Post does not wait, so the loop can start before the range is set. A demo build caps
            // the maximum at GraphBatchMaxRequests when the folder holds at least that many items.
            Dispatcher.UIThread.Post(() =>
            {
                viewModel.ProgressValue = 0;
                viewModel.ProgressMaximum = App.IsDemo && calendarFolder.ContentCount >= GraphBatchMaxRequests
                    ? GraphBatchMaxRequests : calendarFolder.ContentCount;
            });

            // The PST is opened per call and disposed when the method exits, including when an
            // exception propagates.
            using var pst = new PersonalStorage(viewModel.FilePath);
            // Incremental state is kept under the system temp directory, so HasMigrated reflects
            // whatever earlier runs recorded there.
            var tracker = new IncrementalHelper(Path.GetTempPath());

            var calendarList = new List<(MapiMessage msg, string Eid)>();
            var alreadyMigrated = 0;
            var failed = 0;

            ExchangeService ewsService = null;
            EWSOfficeHelper ewsHelper = null;


            try
            {
                foreach (var messageInfo in calendarFolder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();
                    // processedCount only grows after a full batch is flushed, so in demo mode the
                    // loop stops right after the first full batch; smaller folders are processed
                    // completely.
                    if (App.IsDemo)
                    {
                        if (success >= GraphBatchMaxRequests) break;
                        if (processedCount >= GraphBatchMaxRequests) break;
                    }

                    try
                    {
                        var message = pst.ExtractMessage(messageInfo);
                        var entryId = messageInfo.EntryIdString;
                        // Entries already known to the tracker are recorded again and counted as
                        // already migrated. They never enter a batch and do not advance
                        // processedCount.
                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            tracker.MarkAsProcessed(entryId, "K", null);
                            alreadyMigrated++;
                            continue;
                        }
                        // Only appointments are queued, and only when the calendar option is on;
                        // other message classes fall through without being counted anywhere.
                        if (message.MessageClass == "IPM.Appointment" && viewModel.IsCalendar)
                        {
                            calendarList.Add((message, entryId));

                        }

                        // The list grows by at most one item per iteration and is cleared after
                        // each flush, so an equality test is enough to catch each full batch.
                        if (calendarList.Count == GraphBatchMaxRequests)
                        {
                            var (returnSuccess, returnFailed) = await EwsUploader.UploadCalendarEventAsync(calendarList, ewsService, this.viewModel, calendarFolder.DisplayName, ewsHelper, tracker, token);

                            success += returnSuccess;
                            failed += returnFailed;
                            // Progress advances by the batch size, not by the number that
                            // succeeded, so failed uploads still move the bar.
                            processedCount += calendarList.Count;

                            // Run UI update on UI thread, but don’t block.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // processedCount is captured by the lambda and read when the UI
                                // thread runs it; awaiting InvokeAsync means the value is not
                                // changed underneath it.
                                viewModel.ProgressValue = processedCount;
                            }, DispatcherPriority.Background);

                            // Clearing after the flush lets the next batch start empty, so no item
                            // is uploaded twice.
                            calendarList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so that it ends the whole migration rather than
                        // being swallowed by the general catch below as one more failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A message that cannot be read counts as a single failure and the loop
                        // moves on to the next entry.
                        failed++;
                        Console.WriteLine($"[EWS ERROR] Failed to extract message: {ex.Message}");
                    }
                }

                // Upload remaining items after loop ends
                if (calendarList.Count > 0)
                {
                    var (returnSuccess, returnFailed) = await EwsUploader.UploadCalendarEventAsync(calendarList, ewsService, this.viewModel, calendarFolder.DisplayName, ewsHelper, tracker, token);

                    success += returnSuccess;
                    failed += returnFailed;
                    processedCount += calendarList.Count;

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = processedCount;
                    }, DispatcherPriority.Background);

                    calendarList.Clear();
                }

                // The totals logged here are the sums returned by the uploader plus this method's
                // own extraction failures.
                Log($"Calendar migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {calendarFolder.DisplayName}");
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Same batching flow as the calendar method with a few differences: contacts are queued
        /// without their entry ids, and the tracker is not given to the uploader. No view-model
        /// option gates the IPM.Contact class.
        /// </summary>
        public async Task ContactLogicAsync(FolderInfo contactsFolder, CancellationToken token)
        {
            var success = 0;
            var processedCount = 0;

            Dispatcher.UIThread.Post(() =>
            {
                viewModel.ProgressMaximum = App.IsDemo && contactsFolder.ContentCount >= GraphBatchMaxRequests
                    ? GraphBatchMaxRequests : contactsFolder.ContentCount;
                viewModel.ProgressValue = 0;
            });

            using var pst = new PersonalStorage(viewModel.FilePath);
            var tracker = new IncrementalHelper(Path.GetTempPath());

            var contactList = new List<MapiMessage>();
            var failed = 0;

            ExchangeService ewsService = null;
            EWSOfficeHelper ewsHelper = null;

            try
            {
                foreach (var messageInfo in contactsFolder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();
                    if (App.IsDemo)
                    {
                        if (success >= GraphBatchMaxRequests) break;
                        if (processedCount >= GraphBatchMaxRequests) break;
                    }

                    try
                    {
                        var message = pst.ExtractMessage(messageInfo);
                        var entryId = messageInfo.EntryIdString;
                        // Here a known entry is simply skipped, without being marked again or
                        // counted in any total.
                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            continue;
                        }

                        if (message.MessageClass == "IPM.Contact")
                        {
                            contactList.Add(message);
                        }

                        if (contactList.Count == GraphBatchMaxRequests)
                        {
                            // The uploader receives only the message list, so success and failure
                            // counts come back without per-entry tracking from this method.
                            var (returnSuccess, returnFailed) = await EwsUploader.UploadContactAsync(contactList, ewsService, this.viewModel, contactsFolder.DisplayName, ewsHelper, token);

                            success += returnSuccess;
                            failed += returnFailed;
                            processedCount += contactList.Count;

                            // Run UI update on UI thread, but don’t block.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProgressValue = processedCount;
                            }, DispatcherPriority.Background);

                            contactList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Console.WriteLine($"[EWS ERROR] Failed to extract contact: {ex.Message}");
                    }
                }

                // Upload remaining items after loop ends
                if (contactList.Count > 0)
                {
                    var (returnSuccess, returnFailed) = await EwsUploader.UploadContactAsync(contactList, ewsService, this.viewModel, contactsFolder.DisplayName, ewsHelper, token);

                    success += returnSuccess;
                    failed += returnFailed;
                    processedCount += contactList.Count;

                    // Only this final progress update receives the token, so it can be cancelled
                    // before it runs; the in-loop updates cannot.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = processedCount;
                    }, DispatcherPriority.Background, token);

                    contactList.Clear();
                }


                // The contacts log has no already-migrated figure because skipped entries are not
                // counted.
                Log($"Contacts migration completed. Success: {success}, Failed: {failed} from folder: {contactsFolder.DisplayName}");
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Same flow as the calendar method, applied to IPM.Task items and gated by the task
        /// option.
        /// </summary>
        public async Task TaskLogicAsync(FolderInfo tasksFolder, CancellationToken token)
        {
            var success = 0;
            var processedCount = 0;

            Dispatcher.UIThread.Post(() =>
            {
                viewModel.ProgressValue = 0;
                viewModel.ProgressMaximum = App.IsDemo && tasksFolder.ContentCount >= GraphBatchMaxRequests
                    ? GraphBatchMaxRequests : tasksFolder.ContentCount;
            });

            using var pst = new PersonalStorage(viewModel.FilePath);
            var tracker = new IncrementalHelper(Path.GetTempPath());

            var taskList = new List<(MapiMessage msg, string Eid)>();
            var alreadyMigrated = 0;
            var failed = 0;

            ExchangeService ewsService = null;
            EWSOfficeHelper ewsHelper = null;

            try
            {
                foreach (var messageInfo in tasksFolder.EnumerateMessages())
                {
                    token.ThrowIfCancellationRequested();
                    if (App.IsDemo)
                    {
                        if (success >= GraphBatchMaxRequests) break;
                        if (processedCount >= GraphBatchMaxRequests) break;
                    }

                    try
                    {
                        var message = pst.ExtractMessage(messageInfo);
                        var entryId = messageInfo.EntryIdString;
                        if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            // A skipped task is recorded under its own code, which differs from
                            // the calendar one.
                            tracker.MarkAsProcessed(entryId, "T", null);
                            alreadyMigrated++;
                            continue;
                        }
                        if (message.MessageClass == "IPM.Task" && viewModel.IsTask)
                        {
                            taskList.Add((message, entryId));

                        }

                        if (taskList.Count == GraphBatchMaxRequests)
                        {
                            // The tuples carry each entry id together with the tracker, so the
                            // uploader can match results to source entries.
                            var (returnSuccess, returnFailed) = await EwsUploader.UploadTaskAsync(taskList, ewsService, this.viewModel, tasksFolder.DisplayName, ewsHelper, tracker, token);

                            success += returnSuccess;
                            failed += returnFailed;
                            processedCount += taskList.Count;

                            // Run UI update on UI thread, but don’t block.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProgressValue = processedCount;
                            }, DispatcherPriority.Background);

                            taskList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Console.WriteLine($"[EWS ERROR] Failed to extract message: {ex.Message}");
                    }
                }

                // Upload remaining items after loop ends
                if (taskList.Count > 0)
                {
                    var (returnSuccess, returnFailed) = await EwsUploader.UploadTaskAsync(taskList, ewsService, this.viewModel, tasksFolder.DisplayName, ewsHelper, tracker, token);

                    success += returnSuccess;
                    failed += returnFailed;
                    processedCount += taskList.Count;

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = processedCount;
                    }, DispatcherPriority.Background);

                    taskList.Clear();
                }

                // The totals are summed the same way as in the calendar method: uploader results
                // plus extraction failures, with skipped entries counted separately.
                Log($"Calendar migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {tasksFolder.DisplayName}");
            }
            catch
            {
                throw;
            }
        }
    }
}
