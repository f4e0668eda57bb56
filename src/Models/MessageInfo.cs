namespace GarbeRen.Models
{
    /// <summary>A row of the message list: one message of a PST folder.</summary>
    public class MessageInfo
    {
        public string EntryId { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string SenderEmail { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public DateTime Date { get; set; }
        public bool IsRead { get; set; }
        public bool HasAttachment { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        public string FolderName { get; set; }

        /// <summary>The page the message's web view shows: the HTML body, else the plain body.</summary>
        public string Html
        {
            get => !string.IsNullOrEmpty(BodyHtml) ? BodyHtml : "<pre>" + System.Net.WebUtility.HtmlEncode(Body ?? "") + "</pre>";
        }
    }
}
