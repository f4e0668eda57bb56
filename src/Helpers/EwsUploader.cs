/*
 * Writes Aspose MAPI items into an Exchange mailbox through EWS, one item at a time. The public
 * entry points only choose the target: mail goes into a given folder, while calendar, contact,
 * task and note items go into a folder of their class, found or made on the first save.
 * SaveAllAsync drives every path: it skips items the tracker reports as migrated, saves each with
 * Save, retries once after an OAuth refresh when a helper is given, records each outcome by entry
 * id and returns the counts. Save picks the EWS item type from the MAPI item's kind, then adds
 * categories and attachments.
 */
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
        /// <summary>
        /// For mail with a progress view model, its incremental setting decides skipping, and each
        /// save advances its progress bar.
        /// </summary>
        public static Task<(int success, int failed, int alreadyMigrated)> UploadMailAsync(List<(MapiMessage, string)> items, FolderId targetFolderId,
            ExchangeService service, EWSOfficeHelper ewsHelper, ExportProgressViewModel viewModel, string folderDisplayName, IncrementalHelper tracker, CancellationToken token)
        {
            return SaveAllAsync(items, () => targetFolderId, service, ewsHelper, viewModel, folderDisplayName, LogTo(viewModel.LogFilePath), tracker, token);
        }

        /// <summary>
        /// On the retry path there is no view model, so incremental skipping is off and no progress
        /// is reported; each success raises the history's RetryFailedCount.
        /// </summary>
        public static Task<(int success, int failed, int alreadyMigrated)> UploadFailedMailAsync(List<(MapiMessage, string)> items, FolderId targetFolderId,
            ExchangeService service, string folderName, EWSOfficeHelper ewsHelper, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            return SaveAllAsync(items, () => targetFolderId, service, ewsHelper, null, folderName, LogTo(history.LogFilePath), tracker, token, history);
        }

        public static Task<(int success, int failed)> UploadCalendarEventAsync(List<(MapiMessage msg, string Eid)> items, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token)
        {
            return UploadToFolderAsync(items, "IPF.Appointment", service, viewModel, folderDisplayName, ewsHelper, tracker, token);
        }

        /// <summary>
        /// Contacts carry no entry id and no tracker is passed, so they are never skipped as
        /// migrated nor recorded as processed.
        /// </summary>
        public static Task<(int success, int failed)> UploadContactAsync(List<MapiMessage> items, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, CancellationToken token)
        {
            var contacts = new List<(MapiMessage, string)>();
            foreach (var message in items)
            {
                contacts.Add((message, null));
            }
            return UploadToFolderAsync(contacts, "IPF.Contact", service, viewModel, folderDisplayName, ewsHelper, null, token);
        }

        public static Task<(int success, int failed)> UploadTaskAsync(List<(MapiMessage, string)> items, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token)
        {
            return UploadToFolderAsync(items, "IPF.Task", service, viewModel, folderDisplayName, ewsHelper, tracker, token);
        }

        public static Task<(int success, int failed)> UploadNoteAsync(List<(MapiMessage, string)> items, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token)
        {
            return UploadToFolderAsync(items, "IPF.StickyNote", service, viewModel, folderDisplayName, ewsHelper, tracker, token);
        }

        /// <summary>Calendar, contacts, tasks and notes go into a folder of their kind, named after the PST folder, under the chosen folder.</summary>
        private static async Task<(int success, int failed)> UploadToFolderAsync(List<(MapiMessage, string)> items, string folderClass, ExchangeService service,
            ExportProgressViewModel viewModel, string folderDisplayName, EWSOfficeHelper ewsHelper, IncrementalHelper tracker, CancellationToken token)
        {
            // The folder is looked up (or made) when the first item is saved, so a run that skips every item makes none.
            FolderId target = null;
            // Caches the resolved folder in the captured variable so later items reuse it without
            // more FindFolders calls. If resolving throws, target stays null and the next item
            // tries again.
            Func<FolderId> findTarget = () =>
            {
                if (target == null)
                    target = FindOrCreateKindFolder(service, viewModel.ArchiveName, folderDisplayName, folderClass);
                return target;
            };

            // The already-migrated count is dropped because these callers report only successes
            // and failures.
            var (success, failed, _) = await SaveAllAsync(items, findTarget, service, ewsHelper, viewModel, folderDisplayName, LogTo(viewModel.LogFilePath), tracker, token);
            return (success, failed);
        }

        /// <summary>
        /// The folder named <paramref name="folderName"/> of class <paramref name="folderClass"/> under the mailbox root,
        /// or under its folder <paramref name="parentName"/> if one is given; missing folders are made.
        /// </summary>
        internal static FolderId FindOrCreateKindFolder(ExchangeService service, string parentName, string folderName, string folderClass)
        {
            // Example: parent "Archive", folder "Work" and class "IPF.Task" give a mail folder
            // Archive under the root with a task folder Work inside it. With no parent name, Work
            // sits straight under the root.
            var parent = new FolderId(WellKnownFolderName.MsgFolderRoot);
            if (!string.IsNullOrWhiteSpace(parentName))
                parent = FindOrCreateFolder(service, parent, parentName, "IPF.Note");

            return FindOrCreateFolder(service, parent, folderName, folderClass);
        }

        internal static FolderId FindOrCreateFolder(ExchangeService service, FolderId parent, string name, string folderClass)
        {
            // Pages through the children 100 at a time. The first child whose display name equals
            // the wanted one, ignoring case, wins whatever its folder class.
            var view = new FolderView(100);
            FindFoldersResults page;
            do
            {
                page = service.FindFolders(parent, view);
                foreach (Folder existing in page)
                {
                    if (string.Equals(existing.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                        return existing.Id;
                }
                // NextPageOffset moves the view to the next page, and the loop ends when the
                // server reports no more.
                view.Offset = page.NextPageOffset ?? 0;
            } while (page.MoreAvailable);

            // This is reached only when no child matched, so each call makes at most one folder.
            var folder = new Folder(service)
            {
                DisplayName = name,
                FolderClass = folderClass
            };
            folder.Save(parent);
            return folder.Id;
        }

        private static Action<string> LogTo(string logFilePath)
        {
            // Each log line is prefixed with the local time, followed by "::".
            return message => LoggingHelper.Log(logFilePath, $"{DateTime.Now}:: {message}");
        }

        private static async Task<(int success, int failed, int alreadyMigrated)> SaveAllAsync(List<(MapiMessage, string)> items, Func<FolderId> target,
            ExchangeService service, EWSOfficeHelper ewsHelper, ExportProgressViewModel viewModel, string folderDisplayName, Action<string> log,
            IncrementalHelper tracker, CancellationToken token, HistoryInfo history = null)
        {
            int success = 0, failed = 0, alreadyMigrated = 0;
            // Incremental skipping needs a view model, so the retry path, which passes none, never
            // skips by this flag.
            bool isIncremental = viewModel != null && viewModel.IsIncrementalChecked;
            foreach (var (message, entryId) in items)
            {
                token.ThrowIfCancellationRequested();
                string subject = message.Subject ?? "No Subject";
                // With a null tracker, nothing is skipped.
                if (tracker != null && tracker.SkipIfMigrated(isIncremental, entryId, log, $"Skipped (already migrated) '{subject}' in folder '{folderDisplayName}'"))
                {
                    alreadyMigrated++;
                    continue;
                }

                // Declared outside the try so the failure record below can carry the folder id
                // when it was resolved before the error.
                FolderId folderId = null;
                try
                {
                    // Resolving the folder runs inside the try, so a failure there counts against
                    // this item and the loop goes on.
                    folderId = target();
                    try
                    {
                        // The EWS calls here are synchronous, so the save runs on a pool thread;
                        // the token only keeps it from starting once cancelled.
                        await Task.Run(() => Save(service, message, folderId), token);
                    }
                    catch (ServiceRequestException) when (ewsHelper != null)
                    {
                        await ewsHelper.RefreshOAuthCredentialsAsync(service, true);
                        await Task.Run(() => Save(service, message, folderId), token);
                    }

                    // Items without an entry id, such as contacts, are counted but not recorded.
                    if (entryId != null)
                        tracker?.MarkAsProcessed(entryId, "S");
                    success++;
                    // On the retry path, this counts items that now made it.
                    if (history != null)
                        history.RetryFailedCount++;
                    log($"Migrated '{subject}' in folder '{folderDisplayName}'");

                    if (viewModel != null)
                    {
                        // Progress is raised through the UI dispatcher at background priority.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Records "F" with the target folder's UniqueId when it is known, or null when
                    // the folder lookup itself failed.
                    if (entryId != null)
                        tracker?.MarkAsProcessed(entryId, "F", folderId?.UniqueId);
                    failed++;
                    log($"[ERROR] Failed to migrate '{subject}' in folder '{folderDisplayName}': {ex.Message}");
                }
            }
            return (success, failed, alreadyMigrated);
        }

        internal static void Save(ExchangeService service, MapiMessage message, FolderId folderId)
        {
            MessageBody body;
            // The HTML body wins. Plain text is used only when the HTML body is empty, and a
            // missing plain body becomes empty text.
            if (string.IsNullOrEmpty(message.BodyHtml))
                body = new MessageBody(BodyType.Text, message.Body ?? "");
            else
                body = new MessageBody(BodyType.HTML, message.BodyHtml);

            Item item;
            // ToMapiMessageItem gives a typed view of the message. Any kind not listed, plain mail
            // included, becomes an EmailMessage keeping the message's own class.
            switch (message.ToMapiMessageItem())
            {
                case MapiCalendar calendar:
                    item = new Appointment(service)
                    {
                        Subject = calendar.Subject,
                        Body = body,
                        Location = calendar.Location,
                        Start = calendar.StartDate,
                        End = calendar.EndDate
                    };
                    break;
                case MapiContact contact:
                    item = BuildContact(service, contact);
                    break;
                case MapiTask task:
                    item = BuildTask(service, task, body);
                    break;
                // A note is saved as an EmailMessage whose ItemClass is the sticky-note class,
                // with only a subject and a plain-text body.
                case MapiNote note:
                    item = new EmailMessage(service)
                    {
                        ItemClass = "IPM.StickyNote",
                        Subject = note.Subject,
                        Body = new MessageBody(BodyType.Text, note.Body ?? "")
                    };
                    break;
                default:
                    item = BuildMail(service, message, body);
                    break;
            }

            if (message.Categories != null)
                item.Categories.AddRange(message.Categories);

            // Attachments without binary data are left out, and a missing file name becomes
            // "attachment".
            foreach (var attachment in message.Attachments)
            {
                if (attachment.BinaryData != null)
                    item.Attachments.AddFileAttachment(attachment.FileName ?? "attachment", attachment.BinaryData).ContentType = attachment.MimeTag;
            }
            // SendToNone saves the appointment without mailing invitations to its attendees.
            if (item is Appointment appointment)
                appointment.Save(folderId, SendInvitationsMode.SendToNone);
            else
                item.Save(folderId);
        }

        private static Contact BuildContact(ExchangeService service, MapiContact contact)
        {
            var ewsContact = new Contact(service)
            {
                Subject = contact.Subject,
                DisplayName = contact.NameInfo?.DisplayName ?? contact.Subject,
                GivenName = contact.NameInfo?.GivenName,
                Surname = contact.NameInfo?.Surname,
                CompanyName = contact.ProfessionalInfo?.CompanyName,
                JobTitle = contact.ProfessionalInfo?.Title,
                Department = contact.ProfessionalInfo?.DepartmentName
            };

            // Only the first e-mail address and the mobile and business numbers are copied, each
            // only when it has text.
            if (!string.IsNullOrEmpty(contact.ElectronicAddresses?.Email1?.EmailAddress))
                ewsContact.EmailAddresses[EmailAddressKey.EmailAddress1] = contact.ElectronicAddresses.Email1.EmailAddress;
            if (!string.IsNullOrEmpty(contact.Telephones?.MobileTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.MobilePhone] = contact.Telephones.MobileTelephoneNumber;
            if (!string.IsNullOrEmpty(contact.Telephones?.BusinessTelephoneNumber))
                ewsContact.PhoneNumbers[PhoneNumberKey.BusinessPhone] = contact.Telephones.BusinessTelephoneNumber;

            return ewsContact;
        }

        private static EmailMessage BuildTask(ExchangeService service, MapiTask task, MessageBody body)
        {
            var item = new EmailMessage(service)
            {
                ItemClass = "IPM.Task",
                Subject = task.Subject,
                Body = body
            };

            // Start and due dates are set only when present, while status and percent complete are
            // always written.
            if (task.StartDate != null)
                item.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x8104, MapiPropertyType.SystemTime), task.StartDate.Value);
            if (task.DueDate != null)
                item.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x8105, MapiPropertyType.SystemTime), task.DueDate.Value);
            item.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x8101, MapiPropertyType.Integer), task.Status);
            item.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x8102, MapiPropertyType.Double), task.PercentComplete);

            return item;
        }

        private static EmailMessage BuildMail(ExchangeService service, MapiMessage message, MessageBody body)
        {
            var mail = new EmailMessage(service)
            {
                ItemClass = message.MessageClass,
                Subject = message.Subject,
                Body = body,
                IsRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ),
                From = new EmailAddress(message.SenderName, message.SenderEmailAddress)
            };

            foreach (var recipient in message.Recipients)
            {
                // Recipients without an address are dropped. Any type other than CC or BCC,
                // unknown types included, goes to To.
                if (string.IsNullOrEmpty(recipient.EmailAddress))
                    continue;

                if (recipient.RecipientType == MapiRecipientType.MAPI_CC)
                    mail.CcRecipients.Add(recipient.DisplayName, recipient.EmailAddress);
                else if (recipient.RecipientType == MapiRecipientType.MAPI_BCC)
                    mail.BccRecipients.Add(recipient.DisplayName, recipient.EmailAddress);
                else
                    mail.ToRecipients.Add(recipient.DisplayName, recipient.EmailAddress);
            }

            // DateTime.MinValue marks a time the message did not hold, so the property is left
            // unset instead of being written as year one.
            if (message.DeliveryTime != DateTime.MinValue)
                mail.SetExtendedProperty(new ExtendedPropertyDefinition(0x0E06, MapiPropertyType.SystemTime), message.DeliveryTime);
            if (message.ClientSubmitTime != DateTime.MinValue)
                mail.SetExtendedProperty(new ExtendedPropertyDefinition(0x0039, MapiPropertyType.SystemTime), message.ClientSubmitTime);
            // Written from IsRead so it matches the read state set above.
            mail.SetExtendedProperty(new ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer), mail.IsRead ? 1 : 0);

            // A value of 2 gives High and 0 gives Low; any other value leaves the item's default
            // importance.
            var importance = message.GetPropertyInt32(MapiPropertyTag.PR_IMPORTANCE);
            if (importance == 2)
                mail.Importance = Importance.High;
            else if (importance == 0)
                mail.Importance = Importance.Low;

            return mail;
        }
    }
}
