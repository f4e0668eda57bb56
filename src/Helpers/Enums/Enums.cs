/*
 * Named states used across the app; Status decides the bulk row's Cancel button and MailboxType
 * the mailbox label.
 */
namespace GarbeRen.Helpers.Enums
{
    public enum MailboxType
    {
        Primary,
        Archive,
        Group
    }

    public enum DialogResult
    {
        None,
        Ok,
        Cancel,
        Error
    }

    public enum Status
    {
        Pending,
        Processing,
        Completed,
        Failed,
        Canceled
    }

    public enum MessageBoxResult
    {
        Ok,
        Cancel
    }
}
