/*
 * Opens a PST by path and reads messages, attachments or typed items from it, turning messages
 * into MessageInfo rows for the message list. Each reading method opens its own PersonalStorage
 * and disposes it before it finishes, so no PST handle is held between calls. EnumerateMessages
 * keeps the file open only while its iterator is being consumed. Unreadable entries become null
 * rows in EnumerateMessages and are dropped in ReadItems, so one bad item does not stop a folder.
 * DateGroup turns a row's date into the header the list groups it under.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using MessageInfo = GarbeRen.Models.MessageInfo;

namespace GarbeRen.Helpers
{
    /// <summary>Reads messages of a PST by entry id for the viewer.</summary>
    public static class PSTHelper
    {
        public static Task<MapiMessage> FetchMessageAsync(string pstPath, string entryIdString)
        {
            // Task.Run moves the blocking open and extract off the caller's thread; the PST is
            // disposed as soon as the message has been extracted.
            return Task.Run(() =>
            {
                using var pst = new PersonalStorage(pstPath);
                return pst.ExtractMessage(entryIdString);
            });
        }

        public static async Task<List<MapiAttachment>> FetchAttachmentsAsync(string pstPath, string entryId)
        {
            var message = await FetchMessageAsync(pstPath, entryId);
            // ToList gives the caller its own list of the message's attachments.
            return message.Attachments.ToList();
        }

        /// <summary>The messages of a folder in file order, from the skip-th on (a null item for one that cannot be read).</summary>
        public static IEnumerable<MessageInfo> EnumerateMessages(string pstPath, string folderEntryId, int skip = 0)
        {
            // A using in an iterator keeps the PST open until the enumeration ends or the
            // enumerator is disposed; foreach disposes it even when the caller stops early.
            using var pst = new PersonalStorage(pstPath);
            var folder = pst.GetFolderById(folderEntryId);
            // An unknown folder id yields an empty sequence rather than an error.
            if (folder == null)
                yield break;

            // Skip lets a caller resume where it stopped: with skip 40 the first 40 entries are
            // passed over without being extracted.
            foreach (var info in folder.EnumerateMessages().Skip(skip))
            {
                MessageInfo messageInfo = null;
                try
                {
                    messageInfo = ToMessageInfo(pst.ExtractMessage(info), info.EntryIdString, folder.DisplayName);
                }
                catch
                {
                    // an unreadable message stays a null item
                }
                // Yielding null instead of skipping keeps each item at its position in the
                // folder's entry order.
                yield return messageInfo;
            }
        }

        /// <summary>The typed items (appointments, contacts, ...) of a folder; unreadable ones are left out.</summary>
        public static List<IMapiMessageItem> ReadItems(string pstPath, string folderEntryId)
        {
            using var pst = new PersonalStorage(pstPath);
            var items = new List<IMapiMessageItem>();
            var folder = pst.GetFolderById(folderEntryId);
            if (folder == null)
                return items;

            foreach (var info in folder.EnumerateMessages())
            {
                try
                {
                    // Each entry is converted to its typed item; callers pick the kind they need,
                    // as the calendar does with OfType<MapiCalendar>.
                    items.Add(pst.ExtractMessage(info).ToMapiMessageItem());
                }
                catch
                {
                    // an unreadable item is left out
                }
            }
            return items;
        }

        public static MessageInfo ToMessageInfo(MapiMessage m, string entryId, string folderName)
        {
            // A DeliveryTime of MinValue counts as unset, so the submit time is used; if both are
            // unset the date stays MinValue.
            var date = m.DeliveryTime != DateTime.MinValue ? m.DeliveryTime : m.ClientSubmitTime;
            // MinValue is kept as is rather than converted to local time, so DateGroup can still
            // report it as "No date"; From falls back from sender name to address to empty.
            return new MessageInfo
            {
                EntryId = entryId,
                FolderName = folderName,
                Subject = m.Subject ?? "",
                From = m.SenderName ?? m.SenderEmailAddress ?? "",
                SenderEmail = m.SenderEmailAddress ?? "",
                To = RecipientNames(m, MapiRecipientType.MAPI_TO),
                Cc = RecipientNames(m, MapiRecipientType.MAPI_CC),
                Date = date == DateTime.MinValue ? date : date.ToLocalTime(),
                IsRead = m.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ),
                HasAttachment = m.Attachments.Count > 0,
                Body = m.Body,
                BodyHtml = m.BodyHtml
            };
        }

        /// <summary>
        /// Joins the recipients of one type with "; ", using the address where a display name is
        /// null; no matching recipient gives an empty string.
        /// </summary>
        private static string RecipientNames(MapiMessage message, MapiRecipientType type)
        {
            var names = new List<string>();
            foreach (var recipient in message.Recipients)
            {
                if (recipient.RecipientType == type)
                    names.Add(recipient.DisplayName ?? recipient.EmailAddress);
            }
            return string.Join("; ", names);
        }

        /// <summary>The date group a message falls in, as the message list shows it.</summary>
        public static string DateGroup(DateTime date)
        {
            // MinValue's date is never today or yesterday, so testing these first does not hide
            // the "No date" case.
            if (date.Date == DateTime.Today)
                return "Today";
            if (date.Date == DateTime.Today.AddDays(-1))
                return "Yesterday";
            if (date == DateTime.MinValue)
                return "No date";

            // Any other date groups by month: the month name and four-digit year, so all messages
            // of one month share a header.
            return date.ToString("MMMM yyyy");
        }
    }
}
