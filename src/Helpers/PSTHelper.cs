using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using MessageInfo = GarbeRen.Models.MessageInfo;

namespace GarbeRen.Helpers
{
    /// <summary>Reads messages of a PST by entry id for the viewer.</summary>
    public static class PSTHelper
    {
        public static Task<MapiMessage> FetchMessageAsync(string pstPath, string entryIdString) => Task.Run(() =>
        {
            using var pst = new PersonalStorage(pstPath);
            return pst.ExtractMessage(entryIdString);
        });

        public static async Task<List<MapiAttachment>> FetchAttachmentsAsync(string pstPath, string entryId) =>
            (await FetchMessageAsync(pstPath, entryId)).Attachments.ToList();

        /// <summary>The messages of a folder in file order, from the skip-th on (a null item for one that cannot be read).</summary>
        public static IEnumerable<MessageInfo> EnumerateMessages(string pstPath, string folderEntryId, int skip = 0)
        {
            using var pst = new PersonalStorage(pstPath);
            var folder = pst.GetFolderById(folderEntryId);
            if (folder == null) yield break;
            foreach (var info in folder.EnumerateMessages().Skip(skip))
            {
                MessageInfo m = null;
                try { m = ToMessageInfo(pst.ExtractMessage(info), info.EntryIdString, folder.DisplayName); } catch { }
                yield return m;
            }
        }

        /// <summary>The typed items (appointments, contacts, ...) of a folder; unreadable ones are left out.</summary>
        public static List<IMapiMessageItem> ReadItems(string pstPath, string folderEntryId)
        {
            using var pst = new PersonalStorage(pstPath);
            var items = new List<IMapiMessageItem>();
            foreach (var info in pst.GetFolderById(folderEntryId)?.EnumerateMessages() ?? Enumerable.Empty<Aspose.Email.Storage.Pst.MessageInfo>())
                try { items.Add(pst.ExtractMessage(info).ToMapiMessageItem()); } catch { }
            return items;
        }

        public static MessageInfo ToMessageInfo(MapiMessage m, string entryId, string folderName)
        {
            string Names(MapiRecipientType t) => string.Join("; ", m.Recipients.Where(r => r.RecipientType == t).Select(r => r.DisplayName ?? r.EmailAddress));
            var date = m.DeliveryTime != DateTime.MinValue ? m.DeliveryTime : m.ClientSubmitTime;
            return new MessageInfo
            {
                EntryId = entryId, FolderName = folderName, Subject = m.Subject ?? "", From = m.SenderName ?? m.SenderEmailAddress ?? "",
                SenderEmail = m.SenderEmailAddress ?? "", To = Names(MapiRecipientType.MAPI_TO), Cc = Names(MapiRecipientType.MAPI_CC),
                Date = date == DateTime.MinValue ? date : date.ToLocalTime(), IsRead = m.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ),
                HasAttachment = m.Attachments.Count > 0, Body = m.Body, BodyHtml = m.BodyHtml
            };
        }

        /// <summary>The date group a message falls in, as the message list shows it.</summary>
        public static string DateGroup(DateTime date) =>
            date.Date == DateTime.Today ? "Today" : date.Date == DateTime.Today.AddDays(-1) ? "Yesterday" : date == DateTime.MinValue ? "No date" : date.ToString("MMMM yyyy");
    }
}
