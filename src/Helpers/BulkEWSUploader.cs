/*
 * Uploads batches of PST items through Exchange Web Services into a folder that matches their
 * kind. Each of the four public kind methods passes a folder class to UploadToFolderAsync.
 * UploadToFolderAsync configures the service for the job's acting mailbox, finds or creates the
 * target folder, and hands the batch to UploadAsync. UploadAsync saves the items one at a time,
 * records each outcome in the incremental tracker and raises the job's processed count on the UI
 * thread. A failed item is logged and counted, and the batch goes on.
 */
using Aspose.Email.Mapi;
using Avalonia.Threading;
using GarbeRen.Models;
using Microsoft.Exchange.WebServices.Data;
using Task = System.Threading.Tasks.Task;

namespace GarbeRen.Helpers
{
    /// <summary>
    /// EWS upload for bulk jobs. As in EwsUploader, calendar, contacts, tasks and notes go into a folder of their kind
    /// named after the PST folder (under the job's folder name, if any); each saved item is marked in the tracker and counted on the job's row.
    /// </summary>
    public static class BulkEWSUploader
    {
        public static Task<(int success, int failed)> UploadCalendarEventAsync(List<(MapiMessage message, string entryId)> batch, ExchangeService service,
            BulkEWSOfficeHelper helper, QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            // IPF.Appointment is the Exchange folder class for calendars; the four wrappers differ
            // only in this class string.
            return UploadToFolderAsync(batch, "IPF.Appointment", service, helper, file, folderName, tracker, token);
        }

        public static Task<(int success, int failed)> UploadContactAsync(List<(MapiMessage message, string entryId)> batch, ExchangeService service,
            BulkEWSOfficeHelper helper, QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            return UploadToFolderAsync(batch, "IPF.Contact", service, helper, file, folderName, tracker, token);
        }

        public static Task<(int success, int failed)> UploadTaskAsync(List<(MapiMessage message, string entryId)> batch, ExchangeService service,
            BulkEWSOfficeHelper helper, QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            return UploadToFolderAsync(batch, "IPF.Task", service, helper, file, folderName, tracker, token);
        }

        public static Task<(int success, int failed)> UploadNoteAsync(List<(MapiMessage message, string entryId)> batch, ExchangeService service,
            BulkEWSOfficeHelper helper, QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            // Notes go into a folder of class IPF.StickyNote.
            return UploadToFolderAsync(batch, "IPF.StickyNote", service, helper, file, folderName, tracker, token);
        }

        private static async Task<(int success, int failed)> UploadToFolderAsync(List<(MapiMessage message, string entryId)> batch, string folderClass,
            ExchangeService service, BulkEWSOfficeHelper helper, QueueItem file, string folderName, IncrementalHelper tracker, CancellationToken token)
        {
            // The service is configured for this job's acting mailbox before the folder lookup, so
            // the lookup runs under that configuration.
            await helper.ConfigureAsync(service, helper.ActingMailbox(file));
            // The folder search runs inside Task.Run, so a blocking call does not hold the
            // caller's thread; the token only prevents the work from starting if it is already
            // cancelled.
            var target = await Task.Run(() => EwsUploader.FindOrCreateKindFolder(service, file.MigrationInfo.SubFolderName, folderName, folderClass), token);
            return await UploadAsync(batch, service, helper, file, folderName, tracker, target, token);
        }

        /// <summary>Saves each item of the batch in <paramref name="target"/> as the EWS item its class calls for.</summary>
        public static async Task<(int success, int failed)> UploadAsync(List<(MapiMessage message, string entryId)> batch, ExchangeService service,
            BulkEWSOfficeHelper helper, QueueItem file, string folderName, IncrementalHelper tracker, FolderId target, CancellationToken token)
        {
            int success = 0, failed = 0;
            // UploadAsync is public and can be called directly with a known target, so it
            // configures the service itself as well.
            await helper.ConfigureAsync(service, helper.ActingMailbox(file));
            foreach (var (message, entryId) in batch)
            {
                // Checked before each item, so cancellation stops the batch between items rather
                // than in the middle of a save.
                token.ThrowIfCancellationRequested();
                try
                {
                    await Task.Run(() => EwsUploader.Save(service, message, target), token);
                    // The item is marked as moved only after Save returns, so a later incremental
                    // run skips it; marking "S" also removes any earlier failed entry for the same
                    // id.
                    tracker.MarkAsProcessed(entryId, "S");
                    success++;
                    // ProcessedItems belongs to the job's row, so it is changed on the UI thread
                    // at background priority, and the update is awaited before the next item
                    // starts.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        file.PstFileInfo.ProcessedItems++;
                    }, DispatcherPriority.Background, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that it ends the whole batch instead of being
                    // counted as a failed item.
                    throw;
                }
                catch (Exception ex)
                {
                    failed++;
                    // The failed entry stores the target folder's id next to the "F" status, so
                    // the record shows where the item was meant to go.
                    tracker.MarkAsProcessed(entryId, "F", target.UniqueId);
                    LoggingHelper.Log(file.PstFileInfo.LogPath, $"{DateTime.Now}:: [EWS ERROR] Failed to migrate '{message.Subject ?? "No Subject"}' in folder '{folderName}': {ex.Message}");
                }
            }
            // With an empty batch both counts are 0; otherwise they add up to the number of items
            // handled.
            return (success, failed);
        }
    }
}
