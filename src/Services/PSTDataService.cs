/*
 * Finds the folders of each kind in a PST by their container class. Each search opens the file on
 * a worker thread, walks the folder tree below the root, collects the folders that match, and
 * disposes the PST before returning. Mail folders are taken only from the root's direct children
 * and exclude system, calendar and contact folders. The other kinds are searched at every depth.
 */
using Aspose.Email.Storage.Pst;
using GarbeRen.ViewModels;

namespace GarbeRen.Services
{
    /// <summary>Finds the folders of a PST by kind (their FolderInfo objects stay readable after the PST is closed).</summary>
    public class PSTDataService : IPSTDataService
    {
        private static bool Is(FolderInfo folder, string containerClass)
        {
            // Case-insensitive prefix match, so a class that extends a prefix such as IPF.Contact
            // also matches; a folder with a null container class never matches.
            return folder.ContainerClass?.StartsWith(containerClass, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>The top-level folders of the mail tree: all but system, calendar and contact folders (the export window leaves out the same system folders).</summary>
        public Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath)
        {
            // deep is false: only the root's direct subfolders are tested, so nested mail folders
            // are not listed separately.
            return Find(pstFilePath, f => !ExportWindowViewModel.IsSystemFolder(f.DisplayName) && !Is(f, "IPF.Appointment") && !Is(f, "IPF.Contact"), false);
        }

        public Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath)
        {
            return Find(pstFilePath, f => Is(f, "IPF.Contact"));
        }

        public Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath)
        {
            return Find(pstFilePath, f => Is(f, "IPF.Appointment"));
        }

        public Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath)
        {
            return Find(pstFilePath, f => Is(f, "IPF.Task"));
        }

        public Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath)
        {
            return Find(pstFilePath, f => Is(f, "IPF.StickyNote"));
        }

        private static Task<IEnumerable<FolderInfo>> Find(string path, Func<FolderInfo, bool> match, bool deep = true)
        {
            return Task.Run<IEnumerable<FolderInfo>>(() =>
            {
                using var pst = new PersonalStorage(path);
                var found = new List<FolderInfo>();
                Walk(pst.RootFolder, match, deep, found);
                return found;
            });
        }

        /// <summary>
        /// The root itself is never tested, only folders below it; a folder is added before its
        /// subfolders, and with deep every subfolder is descended into whether it matched or not.
        /// </summary>
        private static void Walk(FolderInfo folder, Func<FolderInfo, bool> match, bool deep, List<FolderInfo> found)
        {
            foreach (var sub in folder.GetSubFolders())
            {
                if (match(sub))
                    found.Add(sub);
                if (deep)
                    Walk(sub, match, deep, found);
            }
        }
    }
}
