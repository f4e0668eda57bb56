using System.Diagnostics;
using Aspose.Email.Mapi;

namespace GarbeRen.Helpers
{
    public static class FileHelper
    {
        /// <summary>Opens a web address or a file with the system's handler (on Linux .NET runs xdg-open for it).</summary>
        public static Task OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        /// <summary>Saves an attachment into a temp folder and opens it with its program.</summary>
        public static async Task SaveAndOpenAttachment(MapiAttachment attachment)
        {
            // A new GUID subfolder per call keeps attachments with the same name from overwriting
            // each other.
            var tempFolder = Path.Combine(Path.GetTempPath(), "NordeLix PST to Office 365 Migration Tool", Guid.NewGuid().ToString("N"));
            var folder = Directory.CreateDirectory(tempFolder).FullName;
            // Each character not allowed in file names becomes an underscore, e.g. "a:b.txt"
            // becomes "a_b.txt".
            var name = string.Join("_", (attachment.FileName ?? "attachment").Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(folder, name);

            await using (var stream = File.Create(path))
            {
                attachment.Save(stream);
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
