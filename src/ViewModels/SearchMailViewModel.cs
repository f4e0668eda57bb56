/*
 * Searches the messages of every folder in the shared tree collection for a text. Search gathers
 * the folders with AddFolders, scans them on a background thread with FindMessages and Matches,
 * then fills Results, reports the counts in Status and selects the first hit. IsSearching disables
 * the command while a search runs.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeRen.Helpers;
using GarbeRen.Models;

namespace GarbeRen.ViewModels
{
    /// <summary>Finds messages by text in every folder of the open PST trees.</summary>
    public partial class SearchMailViewModel : ViewModelBase
    {
        #region Properties

        /// <summary>
        /// The caller's collection itself is kept, so trees opened after construction are included
        /// in later searches.
        /// </summary>
        private readonly ObservableCollection<TreeNode> _nodes;

        public ObservableCollection<MessageInfo> Results { get; } = new();

        [ObservableProperty]
        private string searchText = "";

        [ObservableProperty]
        private string status = "";

        [ObservableProperty]
        private MessageInfo selectedResult;

        /// <summary>
        /// Also raises CanExecuteChanged on SearchCommand, so the command turns off and on with
        /// this flag.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
        private bool isSearching;

        #endregion

        #region Constructor

        public SearchMailViewModel(ObservableCollection<TreeNode> nodes)
        {
            _nodes = nodes;
        }

        #endregion

        #region Commands

        [RelayCommand(CanExecute = nameof(CanSearch))]
        public async Task Search()
        {
            // Results are cleared before the empty check, so an empty search also empties the
            // list.
            var text = SearchText?.Trim() ?? "";
            Results.Clear();
            if (text.Length == 0)
            {
                Status = "Please enter the text to search for.";
                return;
            }
            IsSearching = true;
            Status = "Searching...";
            var folders = new List<TreeNode>();
            AddFolders(_nodes, folders);
            // Folder reading and matching run on a thread-pool thread; Results is filled only
            // after the await.
            var found = await Task.Run(() => FindMessages(folders, text));
            foreach (var message in found)
            {
                Results.Add(message);
            }
            // For example, 3 hits in 12 folders shows "3 message(s) found in 12 folder(s).";
            // folders with no hits still count.
            Status = $"{found.Count} message(s) found in {folders.Count} folder(s).";
            // Null when nothing was found.
            SelectedResult = Results.FirstOrDefault();
            IsSearching = false;
        }

        private bool CanSearch()
        {
            return !IsSearching;
        }

        #endregion

        #region Methods

        // Every folder of the trees, each before the folders under it.
        private static void AddFolders(IEnumerable<TreeNode> nodes, List<TreeNode> folders)
        {
            foreach (var node in nodes)
            {
                if (node.IsFolder)
                    folders.Add(node);
                // Recurses into every node, folder or not, so folders under non-folder nodes are
                // still found.
                AddFolders(node.Nodes, folders);
            }
        }

        private static List<MessageInfo> FindMessages(List<TreeNode> folders, string text)
        {
            var found = new List<MessageInfo>();
            foreach (var folder in folders)
            {
                foreach (var message in PSTHelper.EnumerateMessages(folder.File, folder.EntryIdString))
                {
                    // Null entries from the enumeration are skipped.
                    if (message != null && Matches(message, text))
                        found.Add(message);
                }
            }
            return found;
        }

        // The text is looked for in the header fields and the body (the HTML body's text where there is no plain body).
        private static bool Matches(MessageInfo message, string text)
        {
            // Each tag becomes a space so that words on either side stay apart, then entities are
            // decoded: "<b>a</b>&amp;b" becomes " a &b".
            string body = message.Body ?? WebUtility.HtmlDecode(Regex.Replace(message.BodyHtml ?? "", "<[^>]*>", " "));
            foreach (var field in new[] { message.Subject, message.From, message.SenderEmail, message.To, message.Cc, body })
            {
                // Case-insensitive ordinal substring test. Null fields never match, and the first
                // field that matches ends the loop.
                if (field?.Contains(text, StringComparison.OrdinalIgnoreCase) == true)
                    return true;
            }
            return false;
        }

        #endregion
    }
}
