/*
 * Moves the task and sticky-note items of one PST folder to Exchange through EWS, in batches. Each
 * method walks the folder's messages and extracts each one. When incremental mode is on, it skips
 * items the tracker already lists as migrated. It collects items of the matching message class and
 * passes the list to EwsUploader once it holds GraphBatchMaxRequests entries, then sends any
 * partial batch after the loop. Success, failure and skip counts are kept per call and logged at
 * the end, and the view model's progress value is updated on the UI thread after each batch.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using Azure.Identity;
using GarbeRen.Helpers;
using Microsoft.Data.Sqlite;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using RocksDbSharp;
using Task = System.Threading.Tasks.Task;


namespace GarbeRen.Helpers;
public partial class GraphOfficeHelper : IDisposable
{
    private async Task MigrateTasksWithEwsAsync(PersonalStorage pst, FolderInfo tasksFolder, ExchangeService ewsService, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token)
    {
        int success = 0;
        int failed = 0;
        int alreadyMigrated = 0;
        int processedCount = 0;
        var taskList = new List<(MapiMessage, string)>();

        foreach (MessageInfo messageInfo in tasksFolder.EnumerateMessages())
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // The demo limit is checked only between messages, and the counts only grow after
                // a batch upload. With a cap of 20, the first full batch sets processedCount to
                // 20, so the next message ends the loop. Because the list was just cleared, no
                // final batch is sent.
                if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                    break;

                // Extraction runs before the incremental check, so a message that cannot be
                // extracted counts as failed even if it was migrated before.
                MapiMessage message = pst.ExtractMessage(messageInfo);
                string entryId = messageInfo.EntryIdString;

                if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                {
                    // Skipped items are still marked as processed with "K", so the tracker records
                    // that this run saw them.
                    tracker.MarkAsProcessed(entryId, "K", null);
                    alreadyMigrated++;
                    continue;
                }

                // Messages of any other class are dropped without being counted in success, failed
                // or processedCount.
                if (message.MessageClass == "IPM.Task")
                    taskList.Add((message, entryId));

                // An equality test is enough because the list grows by at most one item per
                // message and is cleared after every upload.
                if (taskList.Count == GraphBatchMaxRequests)
                {
                    try
                    {
                        var (uploaded, notUploaded) = await EwsUploader.UploadTaskAsync(taskList, ewsService, viewModel, tasksFolder.DisplayName, ewsHelper, tracker, token);
                        success += uploaded;
                        failed += notUploaded;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        failed += taskList.Count;
                        Console.WriteLine("[EWS ERROR] Failed to upload tasks: " + ex.Message);
                    }
                    // processedCount counts items handed to the uploader whatever the outcome, so
                    // progress moves by the batch size.
                    processedCount += taskList.Count;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = processedCount;
                    }, DispatcherPriority.Background);
                    taskList.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrowing stops the migration on cancellation instead of counting it as a
                // failed extraction.
                throw;
            }
            catch (Exception ex)
            {
                // A single bad message costs one failure, and the loop continues with the next
                // message.
                failed++;
                Console.WriteLine("[EWS ERROR] Failed to extract task: " + ex.Message);
            }
        }

        // The last partial batch is not wrapped in a try block, so an exception from this upload
        // reaches the caller instead of being counted as failures.
        if (taskList.Count > 0)
        {
            var (uploaded, notUploaded) = await EwsUploader.UploadTaskAsync(taskList, ewsService, viewModel, tasksFolder.DisplayName, ewsHelper, tracker, token);
            success += uploaded;
            failed += notUploaded;
            processedCount += taskList.Count;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressValue = processedCount;
            }, DispatcherPriority.Background);
            taskList.Clear();
        }

        Log($"Tasks migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {tasksFolder.DisplayName}");
    }

    private async Task MigrateNotesWithEwsAsync(PersonalStorage pst, FolderInfo notesFolder, ExchangeService ewsService, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token)
    {
        int success = 0;
        int failed = 0;
        int alreadyMigrated = 0;
        int processedCount = 0;

        // The notes pass resets the progress bar first. In demo mode the maximum is capped at
        // GraphBatchMaxRequests: with a cap of 20, a folder of 50 notes gets a maximum of 20.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            viewModel.ProgressValue = 0;
            viewModel.ProgressMaximum = App.IsDemo && notesFolder.ContentCount >= GraphBatchMaxRequests ? GraphBatchMaxRequests : notesFolder.ContentCount;
        });

        var noteList = new List<(MapiMessage, string)>();

        foreach (MessageInfo messageInfo in notesFolder.EnumerateMessages())
        {
            try
            {
                token.ThrowIfCancellationRequested();
                if (App.IsDemo && (success >= GraphBatchMaxRequests || processedCount >= GraphBatchMaxRequests))
                    break;

                MapiMessage message = pst.ExtractMessage(messageInfo);
                string entryId = messageInfo.EntryIdString;

                if (viewModel.IsIncrementalChecked && tracker.HasMigrated(entryId))
                {
                    tracker.MarkAsProcessed(entryId, "K", null);
                    alreadyMigrated++;
                    continue;
                }

                // Only IPM.StickyNote items are queued. The same rules for skipping, counting and
                // the demo limit apply as in the task pass.
                if (message.MessageClass == "IPM.StickyNote")
                    noteList.Add((message, entryId));

                if (noteList.Count == GraphBatchMaxRequests)
                {
                    try
                    {
                        var (uploaded, notUploaded) = await EwsUploader.UploadNoteAsync(noteList, ewsService, viewModel, notesFolder.DisplayName, ewsHelper, tracker, token);
                        success += uploaded;
                        failed += notUploaded;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        failed += noteList.Count;
                        Console.WriteLine("[EWS ERROR] Failed to upload notes: " + ex.Message);
                    }
                    processedCount += noteList.Count;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = processedCount;
                    }, DispatcherPriority.Background);
                    noteList.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failed++;
                Console.WriteLine("[EWS ERROR] Failed to extract note: " + ex.Message);
            }
        }

        if (noteList.Count > 0)
        {
            // As in the task pass, an exception from this final upload propagates without being
            // counted.
            var (uploaded, notUploaded) = await EwsUploader.UploadNoteAsync(noteList, ewsService, viewModel, notesFolder.DisplayName, ewsHelper, tracker, token);
            success += uploaded;
            failed += notUploaded;
            processedCount += noteList.Count;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressValue = processedCount;
            }, DispatcherPriority.Background);
            noteList.Clear();
        }

        // The summary reports counts only from this call, for the one folder named.
        Log($"Notes migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {notesFolder.DisplayName}");
    }
}
