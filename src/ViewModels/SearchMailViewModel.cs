using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeRen.Helpers;
using GarbeRen.Models;

namespace GarbeRen.ViewModels
{
    /// <summary>Finds messages by text in every folder of the open PST trees.</summary>
    public partial class SearchMailViewModel : ViewModelBase
    {
        private readonly ObservableCollection<TreeNode> _nodes;

        public SearchMailViewModel(ObservableCollection<TreeNode> nodes) => _nodes = nodes;

        public ObservableCollection<MessageInfo> Results { get; } = new();
        [ObservableProperty] private string searchText = "";
        [ObservableProperty] private string status = "";
        [ObservableProperty] private MessageInfo selectedResult;
        [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SearchCommand))] private bool isSearching;

        [RelayCommand(CanExecute = nameof(CanSearch))]
        public async Task Search()
        {
            var text = SearchText?.Trim() ?? "";
            Results.Clear();
            if (text.Length == 0) { Status = "Please enter the text to search for."; return; }
            IsSearching = true;
            Status = "Searching...";
            IEnumerable<TreeNode> Folders(IEnumerable<TreeNode> nodes) => nodes.SelectMany(n => (n.IsFolder ? new[] { n } : Array.Empty<TreeNode>()).Concat(Folders(n.Nodes)));
            var folders = Folders(_nodes).ToList();
            var found = await Task.Run(() => folders.SelectMany(f => PSTHelper.EnumerateMessages(f.File, f.EntryIdString)).Where(m => m != null &&
                new[] { m.Subject, m.From, m.SenderEmail, m.To, m.Cc, m.Body ?? System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(m.BodyHtml ?? "", "<[^>]*>", " ")) }
                    .Any(s => s?.Contains(text, StringComparison.OrdinalIgnoreCase) == true)).ToList());
            foreach (var m in found) Results.Add(m);
            Status = $"{found.Count} message(s) found in {folders.Count} folder(s).";
            SelectedResult = Results.FirstOrDefault();
            IsSearching = false;
        }

        private bool CanSearch() => !IsSearching;
    }
}
