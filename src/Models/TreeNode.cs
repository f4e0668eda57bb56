using System.Collections.ObjectModel;
using Aspose.Email.Storage.Pst;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarbeRen.Models
{
    /// <summary>
    /// A node of a PST folder tree: the PST itself at the root, then its folders.
    /// </summary>
    public partial class TreeNode : ObservableObject
    {
        // icon and folderType stay because ExportWindowViewModel passes them; no view binds them, so they are not stored.
        public TreeNode(string name, string file, string entryIdString, int contentCount, string icon, bool isChecked, bool isFolder, string folderType)
        {
            Name = name;
            File = file;
            EntryIdString = entryIdString;
            ContentCount = contentCount;
            this.isChecked = isChecked;
            IsFolder = isFolder;
        }

        public string Name { get; }
        public string File { get; set; }
        public string EntryIdString { get; }
        public int ContentCount { get; }
        public bool IsFolder { get; }
        public ObservableCollection<TreeNode> Nodes { get; } = new ObservableCollection<TreeNode>();

        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        private bool isExpanded;

        // Checking or unchecking a folder does the same to the folders under it.
        partial void OnIsCheckedChanged(bool value)
        {
            foreach (var node in Nodes)
                node.IsChecked = value;
        }

        /// <summary>The root node of an open PST in the main window's trees, expanded; its folders go under it.</summary>
        public static TreeNode CreatePstRoot(string pstFilePath)
        {
            TreeNode rootNode = new TreeNode(Path.GetFileNameWithoutExtension(pstFilePath), pstFilePath, "", 0, "PersonMailRegular", false, false, "");
            rootNode.IsExpanded = true;
            return rootNode;
        }

        /// <summary>An open PST's root node with the given folders under it (the calendar and contact trees).</summary>
        public static TreeNode CreatePstTree(string pstFilePath, IEnumerable<FolderInfo> folders, string icon, string folderType)
        {
            TreeNode rootNode = CreatePstRoot(pstFilePath);
            foreach (FolderInfo folder in folders)
            {
                rootNode.Nodes.Add(new TreeNode(folder.DisplayName, pstFilePath, folder.EntryIdString, folder.ContentCount, icon, false, true, folderType));
            }
            return rootNode;
        }
    }
}
