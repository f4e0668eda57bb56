using System.Collections.ObjectModel;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Models;
using GarbeRen.Services;

namespace GarbeRen.ViewModels
{
    public record ContactItem(string Name, string Email, string Company, string Phone);

    public partial class ContactViewModel : ViewModelBase, IPstTreeView
    {
        private readonly IPSTDataService _pstDataService;

        public ContactViewModel(IPSTDataService pstDataService)
        {
            _pstDataService = pstDataService;
            Nodes.CollectionChanged += (s, e) => { if (Nodes.Count == 0) Contacts.Clear(); };
        }

        public ObservableCollection<TreeNode> Nodes { get; } = new();
        /// <summary>The contacts of the selected folder, or of every contact folder when none is selected.</summary>
        public ObservableCollection<ContactItem> Contacts { get; } = new();
        [ObservableProperty] private TreeNode selectedNode;

        partial void OnSelectedNodeChanged(TreeNode value) => _ = LoadContacts();

        public async Task PopulateTree(string pstFilePath)
        {
            var root = new TreeNode(Path.GetFileNameWithoutExtension(pstFilePath), pstFilePath, "", 0, "PersonMailRegular", false, false, "") { IsExpanded = true };
            foreach (var f in await _pstDataService.GetContactFoldersAsync(pstFilePath))
                root.Nodes.Add(new TreeNode(f.DisplayName, pstFilePath, f.EntryIdString, f.ContentCount, "ContactsRegular", false, true, "Contacts"));
            Nodes.Add(root);
            await LoadContacts();
        }

        private async Task LoadContacts()
        {
            var node = SelectedNode;
            var folders = node?.IsFolder == true ? new List<TreeNode> { node } : (node != null ? new[] { node } : Nodes.ToArray()).SelectMany(n => n.Nodes).ToList();
            var contacts = await Task.Run(() => folders.SelectMany(Read).ToList());
            Contacts.Clear();
            foreach (var c in contacts.OrderBy(c => c.Name)) Contacts.Add(c);
        }

        private static IEnumerable<ContactItem> Read(TreeNode folder) =>
            PSTHelper.ReadItems(folder.File, folder.EntryIdString).OfType<MapiContact>().Select(c => new ContactItem(
                c.NameInfo?.DisplayName ?? c.Subject ?? "", c.ElectronicAddresses?.Email1?.EmailAddress ?? "", c.ProfessionalInfo?.CompanyName ?? "",
                c.Telephones?.MobileTelephoneNumber ?? c.Telephones?.BusinessTelephoneNumber ?? c.Telephones?.HomeTelephoneNumber ?? ""));
    }
}
