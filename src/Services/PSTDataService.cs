using Aspose.Email.Storage.Pst;

namespace GarbeRen.Services
{
    /// <summary>Finds the folders of a PST by kind (their FolderInfo objects stay readable after the PST is closed).</summary>
    public class PSTDataService : IPSTDataService
    {
        private static readonly HashSet<string> SystemFolders = new(StringComparer.OrdinalIgnoreCase) {
            "conversation history", "sync issues", "local failures", "server failures", "externalcontacts", "rss feeds", "conflicts", "quick step settings",
            "recoverable items", "yammer root", "files", "to-do search", "deferred action", "audits", "scheduled", "dumpster", "conversation action settings", "social activity notifications" };

        private static bool Is(FolderInfo f, string containerClass) => f.ContainerClass?.StartsWith(containerClass, StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>The top-level folders of the mail tree: all but system, calendar and contact folders.</summary>
        public Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath) =>
            Find(pstFilePath, f => !SystemFolders.Contains(f.DisplayName) && !Is(f, "IPF.Appointment") && !Is(f, "IPF.Contact"), false);
        public Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath) => Find(pstFilePath, f => Is(f, "IPF.Contact"));
        public Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath) => Find(pstFilePath, f => Is(f, "IPF.Appointment"));
        public Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath) => Find(pstFilePath, f => Is(f, "IPF.Task"));
        public Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath) => Find(pstFilePath, f => Is(f, "IPF.StickyNote"));

        private static Task<IEnumerable<FolderInfo>> Find(string path, Func<FolderInfo, bool> match, bool deep = true) => Task.Run<IEnumerable<FolderInfo>>(() =>
        {
            using var pst = new PersonalStorage(path);
            var found = new List<FolderInfo>();
            void Walk(FolderInfo folder)
            {
                foreach (var sub in folder.GetSubFolders())
                {
                    if (match(sub)) found.Add(sub);
                    if (deep) Walk(sub);
                }
            }
            Walk(pst.RootFolder);
            return found;
        });
    }
}
