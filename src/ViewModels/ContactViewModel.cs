/*
 * Shows the contacts of open PST files. Each PopulateTree call adds one contact-folder tree to
 * Nodes and reloads the list, and changing SelectedNode reloads it as well. LoadContacts picks the
 * folders to read from the selection, reads them on a background thread through ReadContacts, and
 * refills Contacts sorted by name after the await. Emptying Nodes clears the list.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Models;
using GarbeRen.Services;

namespace GarbeRen.ViewModels
{
    /// <summary>
    /// One row of the contact list; ToContactItem fills a missing field with an empty string, never
    /// null.
    /// </summary>
    public record ContactItem(string Name, string Email, string Company, string Phone);

    public partial class ContactViewModel : ViewModelBase, IPstTreeView
    {
        #region Properties

        private readonly IPSTDataService _pstDataService;

        public ObservableCollection<TreeNode> Nodes { get; } = new();

        /// <summary>The contacts of the selected folder, or of every contact folder when none is selected.</summary>
        public ObservableCollection<ContactItem> Contacts { get; } = new();

        [ObservableProperty]
        private TreeNode selectedNode;

        #endregion

        #region Constructor

        public ContactViewModel(IPSTDataService pstDataService)
        {
            _pstDataService = pstDataService;
            Nodes.CollectionChanged += Nodes_CollectionChanged;
        }

        #endregion

        #region Methods

        // The last PST was removed: no contacts are left to show.
        private void Nodes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Nodes.Count == 0)
                Contacts.Clear();
        }

        partial void OnSelectedNodeChanged(TreeNode value)
        {
            // The generated setter hook can't await, so the reload is started and its task
            // discarded; the list refreshes when it completes.
            _ = LoadContacts();
        }

        public async Task PopulateTree(string pstFilePath)
        {
            var folders = await _pstDataService.GetContactFoldersAsync(pstFilePath);
            // Each PST gets a new tree appended to Nodes; trees added earlier stay.
            Nodes.Add(TreeNode.CreatePstTree(pstFilePath, folders, "ContactsRegular", "Contacts"));
            // Reloads with the current selection, so with nothing selected the new PST's folders
            // join the list.
            await LoadContacts();
        }

        private async Task LoadContacts()
        {
            var node = SelectedNode;
            var folders = new List<TreeNode>();
            // A folder yields only itself. Any other node, such as a PST root, yields its direct
            // children, one level deep. No selection yields the direct children of every root.
            if (node?.IsFolder == true)
            {
                folders.Add(node);
            }
            else if (node != null)
            {
                folders.AddRange(node.Nodes);
            }
            else
            {
                foreach (var rootNode in Nodes)
                {
                    folders.AddRange(rootNode.Nodes);
                }
            }

            // Reading runs on a thread-pool thread; Contacts is changed only after the await, on
            // the context that called LoadContacts.
            var contacts = await Task.Run(() => ReadContacts(folders));
            Contacts.Clear();
            // OrderBy is stable, so contacts with equal names keep their read order.
            foreach (var contact in contacts.OrderBy(c => c.Name))
            {
                Contacts.Add(contact);
            }
        }

        private static List<ContactItem> ReadContacts(List<TreeNode> folders)
        {
            var contacts = new List<ContactItem>();
            foreach (var folder in folders)
            {
                // Items that are not contacts are dropped by OfType.
                foreach (var contact in PSTHelper.ReadItems(folder.File, folder.EntryIdString).OfType<MapiContact>())
                {
                    contacts.Add(ToContactItem(contact));
                }
            }
            return contacts;
        }

        private static ContactItem ToContactItem(MapiContact contact)
        {
            // Name falls back from display name to subject, then to empty. Phone takes the first
            // of mobile, business and home: a contact with no mobile but a business number gets
            // the business number.
            string name = contact.NameInfo?.DisplayName ?? contact.Subject ?? "";
            string email = contact.ElectronicAddresses?.Email1?.EmailAddress ?? "";
            string company = contact.ProfessionalInfo?.CompanyName ?? "";
            string phone = contact.Telephones?.MobileTelephoneNumber ?? contact.Telephones?.BusinessTelephoneNumber ?? contact.Telephones?.HomeTelephoneNumber ?? "";
            return new ContactItem(name, email, company, phone);
        }

        #endregion
    }
}
