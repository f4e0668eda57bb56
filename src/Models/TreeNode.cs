using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarbeRen.Models
{
    /// <summary>
    /// A node of a PST folder tree: the PST itself at the root, then its folders.
    /// </summary>
    public partial class TreeNode : ObservableObject
    {
        public TreeNode(string name, string file, string entryIdString, int contentCount, string icon, bool isChecked, bool isFolder, string folderType)
        {
            Name = name;
            File = file;
            EntryIdString = entryIdString;
            ContentCount = contentCount;
            Icon = icon;
            this.isChecked = isChecked;
            IsFolder = isFolder;
            FolderType = folderType;
        }

        public string Name { get; }
        public string File { get; set; }
        public string EntryIdString { get; }
        public int ContentCount { get; }
        public string Icon { get; }
        public bool IsFolder { get; }
        public string FolderType { get; }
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
    }
}
