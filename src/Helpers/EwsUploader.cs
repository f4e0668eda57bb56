using Aspose.Email.Mapi;
using Avalonia.Threading;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using Microsoft.Exchange.WebServices.Data;
using Task = System.Threading.Tasks.Task;

namespace GarbeRen.Helpers
{
    /// <summary>Saves PST items into a mailbox through EWS, each item logged and recorded by the tracker.</summary>
    public static class EwsUploader
    {
        public static Task<(int success, int failed, int alreadyMigrated)> UploadMailAsync(List<(MapiMessage, string)> items, FolderId targetFolderId,
            ExchangeService service, EWSOfficeHelper ewsHelper, ExportProgressViewModel viewModel, string folderDisplayName, IncrementalHelper tracker, CancellationToken token) =>
            SaveAllAsync(items, () => targetFolderId, service, ewsHelper, viewModel, folderDisplayName, m => LoggingHelper.Log(viewModel.LogFilePath, $"{DateTime.Now}:: {m}"), tracker, token);

        public static Task<(int success, int failed, int alreadyMigrated)> UploadFailedMailAsync(List<(MapiMessage, string)> items, FolderId targetFolderId,
            ExchangeService service, string folderName, EWSOfficeHelper ewsHelper, HistoryInfo history, IncrementalHelper tracker, CancellationToken token) =>
            SaveAllAsync(items, () => targetFolderId, service, ewsHelper, null, folderName, m => LoggingHelper.Log(history.LogFilePath, $"{DateTime.Now}:: {m}"), tracker, token, history);

        public static Task<(int success, int failed)> UploadCalendarEventAsync(List<(MapiMessage msg, string Eid)> items, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token) =>
            UploadToFolderAsync(items, "IPF.Appointment", service, viewModel, folderDisplayName, ewsHelper, tracker, token);

        public static Task<(int success, int failed)> UploadContactAsync(List<MapiMessage> items, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, CancellationToken token) =>
            UploadToFolderAsync(items.Select(m => (m, (string)null)).ToList(), "IPF.Contact", service, viewModel, folderDisplayName, ewsHelper, null, token);

        public static Task<(int success, int failed)> UploadTaskAsync(List<(MapiMessage, string)> items, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token) =>
            UploadToFolderAsync(items, "IPF.Task", service, viewModel, folderDisplayName, ewsHelper, tracker, token);

        public static Task<(int success, int failed)> UploadNoteAsync(List<(MapiMessage, string)> items, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token) =>
            UploadToFolderAsync(items, "IPF.StickyNote", service, viewModel, folderDisplayName, ewsHelper, tracker, token);

        /// <summary>Calendar, contacts, tasks and notes go into a folder of their kind, named after the PST folder, under the chosen folder.</summary>
        private static async Task<(int success, int failed)> UploadToFolderAsync(List<(MapiMessage, string)> items, string folderClass, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token)
        {
            FolderId target = null;
            var (success, failed, _) = await SaveAllAsync(items, () =>
            {
                if (target != null) return target;
                var parent = new FolderId(WellKnownFolderName.MsgFolderRoot);
                if (!string.IsNullOrWhiteSpace(viewModel.ArchiveName))
                    parent = FindOrCreateFolder(service, parent, viewModel.ArchiveName, "IPF.Note");
                return target = FindOrCreateFolder(service, parent, folderDisplayName, folderClass);
            }, service, ewsHelper, viewModel, folderDisplayName, m => LoggingHelper.Log(viewModel.LogFilePath, $"{DateTime.Now}:: {m}"), tracker, token);
            return (success, failed);
        }

        internal static FolderId FindOrCreateFolder(ExchangeService service, FolderId parent, string name, string folderClass)
        {
            var existing = service.FindFolders(parent, new FolderView(100)).FirstOrDefault(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.Id;
            var folder = new Folder(service) { DisplayName = name, FolderClass = folderClass };
            folder.Save(parent);
            return folder.Id;
        }

        private static async Task<(int success, int failed, int alreadyMigrated)> SaveAllAsync(List<(MapiMessage, string)> items, Func<FolderId> target,
            ExchangeService service, EWSOfficeHelper ewsHelper, ExportProgressViewModel viewModel, string folderDisplayName, Action<string> log,
            IncrementalHelper tracker, CancellationToken token, HistoryInfo history = null)
        {
            int success = 0, failed = 0, alreadyMigrated = 0;
            foreach (var (message, entryId) in items)
            {
                token.ThrowIfCancellationRequested();
                string subject = message.Subject ?? "No Subject";
                if (viewModel != null && viewModel.IsIncrementalChecked && entryId != null && tracker != null && tracker.HasMigrated(entryId))
                {
                    tracker.MarkAsProcessed(entryId, "K");
                    alreadyMigrated++;
                    log($"Skipped (already migrated) '{subject}' in folder '{folderDisplayName}'");
                    continue;
                }
                FolderId folderId = null;
                try
                {
                    folderId = target();
                    try
                    {
                        await Task.Run(() => Save(service, message, folderId), token);
                    }
                    catch (ServiceRequestException) when (ewsHelper != null)
                    {
                        await ewsHelper.RefreshOAuthCredentialsAsync(service, true);
                        await Task.Run(() => Save(service, message, folderId), token);
                    }
                    if (entryId != null) tracker?.MarkAsProcessed(entryId, "S");
                    success++;
                    if (history != null) history.RetryFailedCount++;
                    log($"Migrated '{subject}' in folder '{folderDisplayName}'");
                    if (viewModel != null)
                        await Dispatcher.UIThread.InvokeAsync(() => viewModel.ProgressValue++, DispatcherPriority.Background, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    if (entryId != null) tracker?.MarkAsProcessed(entryId, "F", folderId?.UniqueId);
                    failed++;
                    log($"[ERROR] Failed to migrate '{subject}' in folder '{folderDisplayName}': {ex.Message}");
                }
            }
            return (success, failed, alreadyMigrated);
        }

        internal static void Save(ExchangeService service, MapiMessage message, FolderId folderId)
        {
            var body = string.IsNullOrEmpty(message.BodyHtml) ? new MessageBody(BodyType.Text, message.Body ?? "") : new MessageBody(BodyType.HTML, message.BodyHtml);
            Item item;
            switch (message.ToMapiMessageItem())
            {
                case MapiCalendar calendar:
                    new Appointment(service) { Subject = calendar.Subject, Body = body, Location = calendar.Location, Start = calendar.StartDate, End = calendar.EndDate }
                        .Save(folderId, SendInvitationsMode.SendToNone);
                    return;
                case MapiContact contact:
                    var ewsContact = new Contact(service)
                    {
                        Subject = contact.Subject, DisplayName = contact.NameInfo?.DisplayName ?? contact.Subject, GivenName = contact.NameInfo?.GivenName,
                        Surname = contact.NameInfo?.Surname, CompanyName = contact.ProfessionalInfo?.CompanyName, JobTitle = contact.ProfessionalInfo?.Title,
                        Department = contact.ProfessionalInfo?.DepartmentName
                    };
                    if (!string.IsNullOrEmpty(contact.ElectronicAddresses?.Email1?.EmailAddress))
                        ewsContact.EmailAddresses[EmailAddressKey.EmailAddress1] = contact.ElectronicAddresses.Email1.EmailAddress;
                    if (!string.IsNullOrEmpty(contact.Telephones?.MobileTelephoneNumber))
                        ewsContact.PhoneNumbers[PhoneNumberKey.MobilePhone] = contact.Telephones.MobileTelephoneNumber;
                    if (!string.IsNullOrEmpty(contact.Telephones?.BusinessTelephoneNumber))
                        ewsContact.PhoneNumbers[PhoneNumberKey.BusinessPhone] = contact.Telephones.BusinessTelephoneNumber;
                    item = ewsContact;
                    break;
                case MapiTask task:
                    item = new EmailMessage(service) { ItemClass = "IPM.Task", Subject = task.Subject, Body = body };
                    if (task.StartDate != null) item.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x8104, MapiPropertyType.SystemTime), task.StartDate.Value);
                    if (task.DueDate != null) item.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x8105, MapiPropertyType.SystemTime), task.DueDate.Value);
                    item.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x8101, MapiPropertyType.Integer), task.Status);
                    item.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x8102, MapiPropertyType.Double), task.PercentComplete);
                    break;
                case MapiNote note:
                    item = new EmailMessage(service) { ItemClass = "IPM.StickyNote", Subject = note.Subject, Body = new MessageBody(BodyType.Text, note.Body ?? "") };
                    break;
                default:
                    var mail = new EmailMessage(service)
                    {
                        ItemClass = message.MessageClass, Subject = message.Subject, Body = body, IsRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ),
                        From = new EmailAddress(message.SenderName, message.SenderEmailAddress)
                    };
                    foreach (var r in message.Recipients.Where(r => !string.IsNullOrEmpty(r.EmailAddress)))
                        (r.RecipientType == MapiRecipientType.MAPI_CC ? mail.CcRecipients : r.RecipientType == MapiRecipientType.MAPI_BCC ? mail.BccRecipients : mail.ToRecipients).Add(r.DisplayName, r.EmailAddress);
                    if (message.DeliveryTime != DateTime.MinValue) mail.DateTimeReceived = message.DeliveryTime;
                    if (message.ClientSubmitTime != DateTime.MinValue) mail.DateTimeSent = message.ClientSubmitTime;
                    mail.SetExtendedProperty(new ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer), mail.IsRead ? 1 : 0);
                    var importance = message.GetPropertyInt32(MapiPropertyTag.PR_IMPORTANCE);
                    if (importance == 2)
                        mail.Importance = Importance.High;
                    else if (importance == 0)
                        mail.Importance = Importance.Low;
                    item = mail;
                    break;
            }
            if (message.Categories != null) item.Categories.AddRange(message.Categories);
            foreach (var attachment in message.Attachments.Where(a => a.BinaryData != null))
                item.Attachments.AddFileAttachment(attachment.FileName ?? "attachment", attachment.BinaryData).ContentType = attachment.MimeTag;
            item.Save(folderId);
        }
    }
}
