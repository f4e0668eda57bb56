/*
 * Lets the user pick PST files' folders and export options. It builds one folder tree per PST path
 * in Nodes and holds the bound export options: destination, mailbox type, archive name, item-type
 * toggles, date range and incremental mode. The constructor starts a tree load for each file
 * without awaiting it, and any failure is reported later on the UI thread. Each load opens the
 * file read-only and walks the top-level folders, skipping system names. It then recurses into
 * subfolders, mapping folder names to icon keys and container classes to type labels.
 * IsAnyNodeChecked searches the finished trees for a selection.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Aspose.Email.Storage.Pst;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GarbeRen.ViewModels
{
    partial class ExportWindowViewModel : ViewModelBase
    {
        #region Properties

        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();

        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        private bool isDateFilterChecked;

        [ObservableProperty]
        public string destinationPath;


        [ObservableProperty]
        private MailboxType selectedMailboxOption;

        [ObservableProperty]
        private string archiveName;

        [ObservableProperty]
        private bool isDemo;

        /// <summary>
        /// Incremental mode and every item-type toggle below start enabled.
        /// </summary>
        [ObservableProperty]
        private bool isIncrementalChecked = true;

        [ObservableProperty]
        private bool isMail = true;

        [ObservableProperty]
        private bool isContact = true;

        [ObservableProperty]
        private bool isCalendar = true;

        [ObservableProperty]
        private bool isTask = true;

        [ObservableProperty]
        private bool isNote = true;

        // Used by the date picker
        [ObservableProperty]
        private DateTimeOffset? startDate;

        [ObservableProperty]
        private DateTimeOffset? endDate;

        public ObservableCollection<string> PstFiles { get; set; } = new ObservableCollection<string>();


        #endregion

        #region Constructor

        public ExportWindowViewModel(ObservableCollection<string>  pstFiles)
        {
            // The caller's collection instance is kept, not copied, so later changes made by the
            // caller show through PstFiles.
            PstFiles = pstFiles;
            foreach (var pstFile in PstFiles)
            {

                // The loads run concurrently, so root nodes are added as each one finishes and
                // their order may differ from PstFiles. The continuation runs only on failure and
                // unwraps the AggregateException to show the first inner message.
                _ = CreateTreeAsync(pstFile).ContinueWith(t => Dispatcher.UIThread.Post(() => _ = Views.MessageBox.ShowAsync(App.TopLevel as Avalonia.Controls.Window,
                    "Failed to load PST file: " + t.Exception.InnerException.Message, "Error", false, "OK")), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        #endregion

        #region Commands

        [RelayCommand]
        public async void DestinationPathFolder()
        {
            // Returns silently when there is no top-level window or it has no storage provider.
            if (App.TopLevel?.StorageProvider is not { } provider) return;

            var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Destination Folder"
            });

            if (folders.Count > 0)
            {
                var path = folders[0].Path;
                // A file URI is turned into its local path. A relative string is resolved against
                // the current working directory.
                DestinationPath = path.IsAbsoluteUri
                    ? path.LocalPath
                    : Path.GetFullPath(path.OriginalString);
            }
        }

        #endregion

        #region Methods

        public async Task CreateTreeAsync(string PSTFilePath)
        {
            // The root node stands for the file itself and is named by the file name without its
            // extension.
            TreeNode RootNode = new TreeNode(Path.GetFileNameWithoutExtension(PSTFilePath),PSTFilePath, "", 0, "PersonMailRegular", true, false, "");
            RootNode.File = PSTFilePath;
            // The file is opened read-only and shared for reading. Parsing runs off the calling
            // thread via Task.Run, and the stream and storage are disposed once the walk ends.
            using (FileStream stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var pst = await Task.Run(() => PersonalStorage.FromStream(stream)))
            {
                // Create nodes for root folders
                foreach (FolderInfo rootFolder in pst.RootFolder.EnumerateFolders())
                {
                    // The system-folder filter is applied only at this top level. Subfolders are
                    // always included.
                    if (!IsSystemFolder(rootFolder.DisplayName)) // Exclude system folder
                    {
                        TreeNode directoryNode = new TreeNode(rootFolder.DisplayName,PSTFilePath,rootFolder.EntryIdString,rootFolder.ContentCount,GetFolderIcon(rootFolder.DisplayName),true,true,GetFolderType(rootFolder.ContainerClass));
                        // The whole subtree is filled before the folder is attached to the root.
                        await CreateDirectoryNodeAsync(rootFolder, directoryNode, PSTFilePath);
                        RootNode.Nodes.Add(directoryNode);
                    }
                }
            }
            // The root is published only after the entire file has been walked, so the bound tree
            // never shows a partial file.
            this.Nodes.Add(RootNode);  
        }

        public async Task CreateDirectoryNodeAsync(FolderInfo parentFolder, TreeNode parentNode, string PSTFilePath)
        {
            // Depth-first recursion: each child is attached to its parent before its own children
            // are filled.
            if (parentFolder.HasSubFolders)
            {
                foreach (FolderInfo subFolder in parentFolder.GetSubFolders())
                {
                    TreeNode childNode = new TreeNode(subFolder.DisplayName,PSTFilePath,subFolder.EntryIdString,subFolder.ContentCount,GetFolderIcon(subFolder.DisplayName),true,true,GetFolderType(subFolder.ContainerClass));

                    parentNode.Nodes.Add(childNode);
                    await CreateDirectoryNodeAsync(subFolder, childNode, PSTFilePath);
                }
            }
        }

        public static string GetFolderIcon(string folderName)
        {
            // Matching is exact and case-sensitive, so "inbox" or "Sent Mail" falls through to
            // "FolderRegular".
            return folderName switch
            {
                "Inbox" => "MailInboxRegular",
                "Sent" => "SendRegular",
                "Sent Items" => "SendRegular",
                "Outbox" => "MailOutboxRegular",
                "Drafts" => "DraftsRegular",
                "Deleted Items" => "DeleteRegular",
                "Junk E-mail" => "FolderJunkRegular",
                "Contacts" => "ContactsRegular",
                "Calendar" => "CalendarRegular",
                "Tasks" => "TaskListRegular",
                "Notes" => "NoteRegular",
                "Journals" => "NotebookRegular",
                _ => "FolderRegular"
            };
        }

        public string GetFolderType(string containerClass)
        {
            // Lowercasing makes the match case-insensitive, so "IPM.Note" gives "Mail". A null
            // class or a longer one such as "IPM.Note.Custom" gives "FolderRegular".
            switch (containerClass?.ToLower())
            {
                case "ipm.note":
                    return "Mail";
                case "ipm.contact":
                    return "Contacts";
                case "ipm.appointment":
                    return "Calendar";
                case "ipm.task":
                    return "Tasks";
                case "ipm.stickynote":
                    return "Notes";
                default:
                    return "FolderRegular";
            }
        }

        public static bool IsSystemFolder(string folderName)
        {
            // A folder counts as a system folder only on a whole-name match, ignoring case; "Sync
            // Issues" matches but "Sync Issues (This computer only)" does not.
            return new[] {
             "conversation history", "sync issues", "local failures", "server failures",
             "externalcontacts", "rss feeds", "conflicts", "quick step settings",
             "recoverable items", "yammer root", "files", "to-do search", "deferred action",
             "audits", "scheduled", "dumpster", "conversation action settings",  "social activity notifications"
             }.Any(f => f.Equals(folderName, StringComparison.OrdinalIgnoreCase));
        }

        public bool ContainsInvalidFolderCharacters(string name)
        {
            char[] invalidCharsForFolderName = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '[', ']' };
            // True as soon as any character of the set occurs anywhere in the name.
            return name.IndexOfAny(invalidCharsForFolderName) >= 0;
        }


        public static bool IsAnyNodeChecked(ObservableCollection<TreeNode> nodes)
        {
            // A node counts if it or any descendant is checked, and the search stops at the first
            // hit. An empty collection gives false.
            return nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));
        }

        #endregion
    }
}
