/*
 * Drives the mail screen: it builds one folder tree per opened PST, lists the selected folder's
 * messages a page at a time through the quick filters, and shows the selected message's HTML in an
 * embedded web view. PopulateTree gets the folder list from the data service, then opens the PST
 * again on a worker thread to build the TreeNodes recursively. LoadMoreAsync reads on from folder
 * position _read until PageSize messages pass the filters. It adds a date-group header to
 * FilteredMessages whenever the group changes. A LoadIndex of 0 starts a new listing generation,
 * so pages from an older read are dropped. Every filter property change calls Refilter, which
 * empties both lists and loads the first page again.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Aspose.Email.Mapi;
using FolderInfo = Aspose.Email.Storage.Pst.FolderInfo;
using PersonalStorage = Aspose.Email.Storage.Pst.PersonalStorage;
using AvaloniaWebView;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Models;
using GarbeRen.Services;

namespace GarbeRen.ViewModels
{
    public partial class MailViewModel : ViewModelBase, IPstTreeView
    {
        #region Properties

        public const int PageSize = 20;
        public ISettingsService _settingsService;
        private readonly IPSTDataService _pstDataService;
        /// <summary>
        /// Raised each time a listing starts over (LoadIndex 0). A page whose read began under an
        /// older generation is discarded when it returns.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Set once a read reaches the folder's end, so later scroll loads return at once until the
        /// next restart.
        /// </summary>
        private bool _end;
        /// <summary>
        /// Numbers the Refilter calls in flight and is 0 when none is pending. This lets Refilter
        /// tell its own IsLoading apart from a folder reload's.
        /// </summary>
        private int _refilter;
        /// <summary>
        /// Counts the folder messages read so far, whether they passed the filters or not, so the
        /// next page continues after them. It runs ahead of LoadIndex whenever the filters drop
        /// messages.
        /// </summary>
        private int _read;

        public ObservableCollection<TreeNode> Nodes { get; } = new();
        /// <summary>The messages loaded so far; FilteredMessages holds them with their date headers.</summary>
        public ObservableCollection<object> Messages { get; } = new();
        public ObservableCollection<object> FilteredMessages { get; } = new();
        public ObservableCollection<MapiAttachment> Attachments { get; } = new();
        public WebView MailViewer { get; } = new();

        [ObservableProperty]
        private TreeNode selectedNode;

        [ObservableProperty]
        private MessageInfo selectedMessage;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool hasMessages;

        [ObservableProperty]
        private bool isDemo;

        [ObservableProperty]
        private int loadIndex;

        [ObservableProperty]
        private string filterText = "";

        [ObservableProperty]
        private bool isReadChecked;

        [ObservableProperty]
        private bool isUnreadChecked;

        [ObservableProperty]
        private bool isHasAttachmentsChecked;

        #endregion

        #region Constructor

        public MailViewModel(IPSTDataService pstDataService, ISettingsService settingsService)
        {
            _pstDataService = pstDataService;
            _settingsService = settingsService;
            // The handler clears SelectedMessage each time the list becomes empty, including at
            // every Clear in Refilter.
            FilteredMessages.CollectionChanged += FilteredMessages_CollectionChanged;
        }

        #endregion

        #region Methods

        // The list was emptied: the reading pane is cleared with it.
        private void FilteredMessages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (FilteredMessages.Count == 0)
                SelectedMessage = null;
        }

        partial void OnSelectedMessageChanged(MessageInfo value)
        {
            // A null selection shows an empty page.
            MailViewer.HtmlContent = value?.Html ?? "";
        }

        partial void OnFilterTextChanged(string value)
        {
            Refilter();
        }

        partial void OnIsReadCheckedChanged(bool value)
        {
            Refilter();
        }

        partial void OnIsUnreadCheckedChanged(bool value)
        {
            Refilter();
        }

        partial void OnIsHasAttachmentsCheckedChanged(bool value)
        {
            Refilter();
        }

        public async Task PopulateTree(string pstFilePath)
        {
            var folders = await _pstDataService.GetEmailFoldersAsync(pstFilePath);
            var rootNode = TreeNode.CreatePstRoot(pstFilePath);
            // The storage is opened on a worker thread so the UI stays responsive. Each folder is
            // fetched again from it by entry id, so its subfolders can be walked while the file is
            // open.
            var folderNodes = await Task.Run(() => CreateFolderNodes(pstFilePath, folders));
            foreach (var folderNode in folderNodes)
            {
                rootNode.Nodes.Add(folderNode);
            }
            Nodes.Add(rootNode);
        }

        private static List<TreeNode> CreateFolderNodes(string pstFilePath, IEnumerable<FolderInfo> folders)
        {
            var folderNodes = new List<TreeNode>();
            using (var pst = new PersonalStorage(pstFilePath))
            {
                foreach (var folder in folders)
                {
                    folderNodes.Add(Node(pst.GetFolderById(folder.EntryIdString), pstFilePath));
                }
            }
            return folderNodes;
        }

        private static TreeNode Node(FolderInfo folder, string file)
        {
            // Recurses through every subfolder, so the tree is as deep as the PST's folder
            // nesting.
            var node = new TreeNode(folder.DisplayName, file, folder.EntryIdString, folder.ContentCount, ExportWindowViewModel.GetFolderIcon(folder.DisplayName), false, true, "Mail");
            foreach (var subFolder in folder.GetSubFolders())
            {
                node.Nodes.Add(Node(subFolder, file));
            }
            return node;
        }

        /// <summary>Loads the next page of the selected folder's messages that pass the quick filters; LoadIndex = rows listed so far.</summary>
        public async Task LoadMoreAsync()
        {
            var node = SelectedNode;
            if (node == null || !node.IsFolder)
                return;
            // A zero LoadIndex means the list was just cleared, so a new generation starts reading
            // from the folder's first message.
            if (LoadIndex == 0)
            {
                _generation++;
                _end = false;
                _read = 0;
            }
            if (_end)
                return;

            // The generation and filter values are copied before the await, so the worker reads
            // one fixed set even if the user changes the filters meanwhile.
            int generation = _generation;
            int start = _read;
            string text = FilterText?.Trim() ?? "";
            bool read = IsReadChecked;
            bool unread = IsUnreadChecked;
            bool attach = IsHasAttachmentsChecked;
            var (page, count, end) = await Task.Run(() => ReadPage(node, start, text, read, unread, attach));
            // A restart (refilter or reload) happened while this page was read, so its messages
            // belong to the old listing.
            if (generation != _generation)
                return;

            // Example: start 20, 35 messages read, 20 passed. _read becomes 55, while LoadIndex
            // grows by 20.
            _read = start + count;
            LoadIndex += page.Count;
            _end = end;
            foreach (var message in page)
            {
                var group = PSTHelper.DateGroup(message.Date);
                // Only the latest header is compared, so a group that reappears after a different
                // one gets a second header.
                if (FilteredMessages.OfType<GroupHeaderItem>().LastOrDefault()?.Title != group)
                    FilteredMessages.Add(new GroupHeaderItem { Title = group });
                Messages.Add(message);
                FilteredMessages.Add(message);
            }
        }

        // Reads the folder from start until a page of messages passed the filters: the page, how many were read, and whether the folder ended.
        private static (List<MessageInfo> Page, int Count, bool End) ReadPage(TreeNode node, int start, string text, bool read, bool unread, bool attach)
        {
            var page = new List<MessageInfo>();
            int count = 0;
            try
            {
                // count includes null and filtered-out messages, so the caller's next start skips
                // all of them.
                foreach (var message in PSTHelper.EnumerateMessages(node.File, node.EntryIdString, start))
                {
                    count++;
                    if (message != null && PassesFilters(message, text, read, unread, attach))
                        page.Add(message);
                    // Returns End false at exactly PageSize hits even if nothing follows. The next
                    // call then reads nothing and returns End true.
                    if (page.Count == PageSize)
                        return (page, count, false);
                }
            }
            catch (Exception)
            {
                // the PST went away: show what was read
            }
            // Reached when enumeration finishes or throws. Anything collected before the throw is
            // still returned.
            return (page, count, true);
        }

        private static bool PassesFilters(MessageInfo message, string text, bool read, bool unread, bool attach)
        {
            // Checking both Read and Unread lets no message pass.
            if (read && !message.IsRead)
                return false;
            if (unread && message.IsRead)
                return false;
            if (attach && !message.HasAttachment)
                return false;
            // Non-empty text matches case-insensitively against subject, sender, sender address or
            // recipients. Null fields are skipped.
            if (text.Length == 0)
                return true;
            foreach (var field in new[] { message.Subject, message.From, message.SenderEmail, message.To })
            {
                if (field?.Contains(text, StringComparison.OrdinalIgnoreCase) == true)
                    return true;
            }
            return false;
        }

        /// <summary>A quick filter changed: list the folder again from its start through the filters (the latest change wins).</summary>
        private async void Refilter()
        {
            // no folder is selected, or the view is reloading the folder itself
            if (SelectedNode == null || (IsLoading && _refilter == 0))
                return;

            // Each call takes a new number. After the await, an older call sees a higher number
            // and returns, leaving IsLoading and the selection to the latest call.
            int call = ++_refilter;
            IsLoading = true;
            // Resetting LoadIndex makes LoadMoreAsync start a new generation, so a page still
            // loading for an earlier call is discarded.
            LoadIndex = 0;
            Messages.Clear();
            FilteredMessages.Clear();
            await LoadMoreAsync();
            if (call != _refilter)
                return;

            // Reset to 0 so that a later folder reload (IsLoading with _refilter 0) is again told
            // apart from a refilter.
            _refilter = 0;
            // Picks the first real message and skips headers. The result is null when the list is
            // empty.
            SelectedMessage = FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
            HasMessages = FilteredMessages.Count > 0;
            IsLoading = false;
        }

        #endregion
    }
}
