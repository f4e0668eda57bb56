using System.Collections.ObjectModel;
using Aspose.Email.Mapi;
using AvaloniaWebView;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Models;
using GarbeRen.Services;

namespace GarbeRen.ViewModels
{
    public partial class MailViewModel : ViewModelBase, IPstTreeView
    {
        public const int PageSize = 20;
        public ISettingsService _settingsService;
        private readonly IPSTDataService _pstDataService;
        private int _generation;
        private bool _end;
        private int _refilter;
        private int _read;

        public MailViewModel(IPSTDataService pstDataService, ISettingsService settingsService)
        {
            _pstDataService = pstDataService;
            _settingsService = settingsService;
            FilteredMessages.CollectionChanged += (_, _) => { if (FilteredMessages.Count == 0) SelectedMessage = null; };
        }

        public ObservableCollection<TreeNode> Nodes { get; } = new();
        /// <summary>The messages loaded so far; FilteredMessages holds them with their date headers.</summary>
        public ObservableCollection<object> Messages { get; } = new();
        public ObservableCollection<object> FilteredMessages { get; } = new();
        public ObservableCollection<MapiAttachment> Attachments { get; } = new();
        public WebView MailViewer { get; } = new();

        [ObservableProperty] private TreeNode selectedNode;
        [ObservableProperty] private MessageInfo selectedMessage;
        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private bool hasMessages;
        [ObservableProperty] private bool isDemo;
        [ObservableProperty] private int loadIndex;
        [ObservableProperty] private string filterText = "";
        [ObservableProperty] private bool isReadChecked;
        [ObservableProperty] private bool isUnreadChecked;
        [ObservableProperty] private bool isHasAttachmentsChecked;

        partial void OnSelectedMessageChanged(MessageInfo value) => MailViewer.HtmlContent = value?.Html ?? "";
        partial void OnFilterTextChanged(string value) => Refilter();
        partial void OnIsReadCheckedChanged(bool value) => Refilter();
        partial void OnIsUnreadCheckedChanged(bool value) => Refilter();
        partial void OnIsHasAttachmentsCheckedChanged(bool value) => Refilter();

        public async Task PopulateTree(string pstFilePath)
        {
            var folders = await _pstDataService.GetEmailFoldersAsync(pstFilePath);
            var root = new TreeNode(Path.GetFileNameWithoutExtension(pstFilePath), pstFilePath, "", 0, "PersonMailRegular", false, false, "") { IsExpanded = true };
            foreach (var node in await Task.Run(() =>
            {
                using var pst = new Aspose.Email.Storage.Pst.PersonalStorage(pstFilePath);
                return folders.Select(f => Node(pst.GetFolderById(f.EntryIdString), pstFilePath)).ToList();
            }))
                root.Nodes.Add(node);
            Nodes.Add(root);
        }

        private static TreeNode Node(Aspose.Email.Storage.Pst.FolderInfo folder, string file)
        {
            var node = new TreeNode(folder.DisplayName, file, folder.EntryIdString, folder.ContentCount, Icon(folder.DisplayName), false, true, "Mail");
            foreach (var sub in folder.GetSubFolders()) node.Nodes.Add(Node(sub, file));
            return node;
        }

        public static string Icon(string folderName) => folderName switch
        {
            "Inbox" => "MailInboxRegular", "Sent" or "Sent Items" => "SendRegular", "Outbox" => "MailOutboxRegular", "Drafts" => "DraftsRegular",
            "Deleted Items" => "DeleteRegular", "Junk E-mail" => "FolderJunkRegular", "Contacts" => "ContactsRegular", "Calendar" => "CalendarRegular",
            "Tasks" => "TaskListRegular", "Notes" => "NoteRegular", "Journals" => "NotebookRegular", _ => "FolderRegular"
        };

        /// <summary>Loads the next page of the selected folder's messages that pass the quick filters; LoadIndex = rows listed so far.</summary>
        public async Task LoadMoreCommand()
        {
            var node = SelectedNode;
            if (node == null || !node.IsFolder) return;
            if (LoadIndex == 0) { _generation++; _end = false; _read = 0; }
            if (_end) return;
            int generation = _generation, start = _read;
            var (text, read, unread, attach) = (FilterText?.Trim() ?? "", IsReadChecked, IsUnreadChecked, IsHasAttachmentsChecked);
            bool Passes(MessageInfo m) => (!read || m.IsRead) && (!unread || !m.IsRead) && (!attach || m.HasAttachment) && (text.Length == 0
                || new[] { m.Subject, m.From, m.SenderEmail, m.To }.Any(s => s?.Contains(text, StringComparison.OrdinalIgnoreCase) == true));
            var (page, count, end) = await Task.Run(() =>
            {
                var list = new List<MessageInfo>();
                int n = 0;
                try
                {
                    foreach (var m in PSTHelper.EnumerateMessages(node.File, node.EntryIdString, start))
                    {
                        n++;
                        if (m != null && Passes(m)) list.Add(m);
                        if (list.Count == PageSize) return (list, n, false);
                    }
                }
                catch (Exception) { } // the PST went away: show what was read
                return (list, n, true);
            });
            if (generation != _generation) return;
            _read = start + count;
            LoadIndex += page.Count;
            _end = end;
            foreach (var m in page)
            {
                var group = PSTHelper.DateGroup(m.Date);
                if (FilteredMessages.OfType<GroupHeaderItem>().LastOrDefault()?.Title != group)
                    FilteredMessages.Add(new GroupHeaderItem { Title = group });
                Messages.Add(m);
                FilteredMessages.Add(m);
            }
        }

        /// <summary>A quick filter changed: list the folder again from its start through the filters (the latest change wins).</summary>
        private async void Refilter()
        {
            if (SelectedNode == null || (IsLoading && _refilter == 0)) return; // the view is reloading the folder itself
            int call = ++_refilter;
            IsLoading = true;
            LoadIndex = 0;
            Messages.Clear();
            FilteredMessages.Clear();
            await LoadMoreCommand();
            if (call != _refilter) return;
            _refilter = 0;
            SelectedMessage = FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
            HasMessages = FilteredMessages.Count > 0;
            IsLoading = false;
        }
    }
}
