/*
 * Migrates the given PST roots one after another: for each, MigrateAsync builds a MigrationInfo,
 * opens the PST and an incremental tracker, and passes the root node to the Graph helper for the
 * primary mailbox or to the EWS helper for an archive or group mailbox, handing this view model
 * along too. The public connection, target and item-type properties are read inside that loop, so
 * they must be set before MigrateAsync is called. One log file, named in the constructor, gets a
 * line for each start, completion, cancellation and failure.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using Microsoft.Exchange.WebServices.Data;
using Task = System.Threading.Tasks.Task;

namespace GarbeRen.ViewModels
{
    public partial class ExportProgressViewModel : ViewModelBase
    {
        #region Properties

        /// <summary>The PST root nodes (one a PST) whose checked folders are migrated.</summary>
        public List<TreeNode> Nodes { get; }
        /// <summary>
        /// Set only by the message-list constructor.
        /// </summary>
        public List<MapiMessage>? Messages { get; }
        public string DestinationPath { get; }
        public MailboxType SelectedMailboxOption { get; }
        /// <summary>The folder the PST's data goes into.</summary>
        public string? ArchiveName { get; }

        /// <summary>
        /// Used as the host of the EWS endpoint built in MigrateAsync.
        /// </summary>
        public string Server { get; set; } = "outlook.office365.com";
        public string TargetMailbox { get; set; }
        public string UserEmail { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TenantId { get; set; }
        /// <summary>
        /// Copied into each PST's MigrationInfo along with the five type flags below.
        /// </summary>
        public int CredentialId { get; set; }

        /// <summary>The PST being migrated and its log file (set per PST by the progress window).</summary>
        public string FilePath { get; set; }
        public string LogFilePath { get; set; }

        public bool IsIncrementalChecked { get; set; }
        public bool IsMail { get; set; } = true;
        public bool IsContact { get; set; } = true;
        public bool IsCalendar { get; set; } = true;
        public bool IsTask { get; set; } = true;
        public bool IsNote { get; set; } = true;
        public bool IsDateFilterChecked { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }

        [ObservableProperty]
        private string currentFolderName = "";

        [ObservableProperty]
        private long progressValue;

        [ObservableProperty]
        private long progressMaximum = 1;

        [ObservableProperty]
        private string totalMessagesInCurrentFolder = "0";

        [ObservableProperty]
        private string currentFileName = "";

        /// <summary>Why the migration stopped, when it failed.</summary>
        public string ErrorMessage { get; private set; }

        #endregion

        #region Constructor

        public ExportProgressViewModel(IEnumerable<TreeNode> nodes, string destinationPath, MailboxType mailbox, string? archiveName)
        {
            Nodes = nodes.ToList();
            DestinationPath = destinationPath;
            SelectedMailboxOption = mailbox;
            ArchiveName = archiveName;
            // One PST names the log after its file, e.g. work.pst gives work_yyyyMMdd_HHmmss.log
            // with the current time; several give Export_ instead. A null destination becomes an
            // empty string, so the log folder is then relative to the working directory.
            var name = Nodes.Count == 1 ? Path.GetFileNameWithoutExtension(Nodes[0].File) : "Export";
            LogFilePath = Path.Combine(destinationPath ?? "", "NordeLix", $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        }

        public ExportProgressViewModel(List<MapiMessage> messages, string destinationPath, MailboxType mailbox, string? archiveName)
            : this(new List<TreeNode>(), destinationPath, mailbox, archiveName)
        {
            Messages = messages;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Migrates the checked folders of every PST: to the primary mailbox through Graph (calendar, tasks and notes through EWS),
        /// to the archive or a group mailbox through EWS. Ok when done, Cancel when cancelled, Error (with ErrorMessage) when it failed.
        /// </summary>
        public async Task<DialogResult> MigrateAsync(CancellationToken token)
        {
            // Both catches below wrap the whole loop, so a cancellation or failure in any PST ends
            // the run and leaves any later PSTs unmigrated.
            try
            {
                // Roots with nothing checked are skipped entirely: no log line is written and no
                // PST is opened.
                foreach (var root in Nodes.Where(IsNodeChecked))
                {
                    FilePath = root.File;
                    await Dispatcher.UIThread.InvokeAsync(() => CurrentFileName = Path.GetFileName(FilePath));
                    LoggingHelper.Log(LogFilePath, $"{DateTime.Now}:: Starting Migration of '{Path.GetFileName(FilePath)}' to '{TargetMailbox}' [{SelectedMailboxOption} Mailbox]{(IsIncrementalChecked ? " [Incremental]" : "")}");
                    // Example: Archive with ArchiveName "Old" gives "I$Old", Primary with no
                    // ArchiveName gives "P$Root", and Group gives a G prefix; any other mailbox
                    // type falls to P.
                    string mailboxPrefix = SelectedMailboxOption switch
                    {
                        MailboxType.Archive => "I",
                        MailboxType.Group => "G",
                        _ => "P"
                    };
                    var info = new MigrationInfo
                    {
                        Server = Server,
                        CredentialId = CredentialId,
                        PstFilePath = FilePath,
                        UserEmail = TargetMailbox,
                        LogFilePath = LogFilePath,
                        Prefix = mailboxPrefix + "$" + (string.IsNullOrEmpty(ArchiveName) ? "Root" : ArchiveName),
                        Mails = IsMail,
                        Contacts = IsContact,
                        Calendar = IsCalendar,
                        Tasks = IsTask,
                        Notes = IsNote
                    };
                    // Declared with using inside the loop body, the tracker and the PST are
                    // disposed at the end of each PST's pass, or when a return or exception leaves
                    // it.
                    using var tracker = new IncrementalHelper(info);
                    using var pst = new PersonalStorage(FilePath);
                    var config = new MigrationConfig { PstFilePath = FilePath };
                    // For the primary mailbox an empty or whitespace ArchiveName means no parent
                    // folder (null); otherwise the folder of that name is fetched or created first
                    // and passed as the parent.
                    if (SelectedMailboxOption == MailboxType.Primary)
                    {
                        using var graphHelper = new GraphOfficeHelper(GraphOfficeHelper.CreateGraphClient(ClientId, TenantId, ClientSecret), config, this);
                        string parentFolderId = string.IsNullOrWhiteSpace(ArchiveName) ? null : await graphHelper.GetOrCreateO365Folder(ArchiveName);
                        await graphHelper.MigrateGraphPSTFile(root, pst, this, tracker, token, parentFolderId);
                    }
                    else
                    {
                        using var ewsHelper = new EWSOfficeHelper(ClientId, TenantId, ClientSecret, config, this);
                        // The endpoint is /EWS/Exchange.asmx on Server over https, so changing
                        // Server points every EWS call at another host.
                        var service = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
                        {
                            Url = new Uri($"https://{Server}/EWS/Exchange.asmx")
                        };
                        FolderId rootFolderId;
                        // A failure to open the archive or group root gets a mailbox-specific
                        // message instead of the generic one; the filter lets cancellation through
                        // to the outer catch, so it still returns Cancel.
                        try
                        {
                            rootFolderId = SelectedMailboxOption == MailboxType.Archive
                                ? await ewsHelper.GetInPlaceArchiveRootFolderId(service, this)
                                : await ewsHelper.GetGroupMailboxRootFolderId(service, this);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            ErrorMessage = SelectedMailboxOption == MailboxType.Archive
                                ? $"The archive mailbox of '{TargetMailbox}' could not be opened. Please make sure the archive is enabled for this mailbox."
                                : $"The group mailbox '{TargetMailbox}' could not be opened.";
                            LoggingHelper.Log(LogFilePath, $"{DateTime.Now}:: {ErrorMessage} ({ex.Message})");
                            // Returning here also abandons any PSTs left in the loop.
                            return DialogResult.Error;
                        }
                        // With an ArchiveName, a subfolder of that name under the mailbox root
                        // becomes the target root.
                        if (!string.IsNullOrWhiteSpace(ArchiveName))
                            rootFolderId = await ewsHelper.CreateSubFolder(service, rootFolderId, ArchiveName);
                        await ewsHelper.MigratePstFile(root, pst, service, ewsHelper, this, tracker, token, rootFolderId);
                    }
                    // Checked after the helper returns, so a run cancelled while the helper was
                    // finishing is reported as Cancel rather than logged as completed.
                    token.ThrowIfCancellationRequested();
                    LoggingHelper.Log(LogFilePath, $"{DateTime.Now}:: Migration of '{Path.GetFileName(FilePath)}' completed.");
                }
                // Ok is also the result when no root is checked.
                return DialogResult.Ok;
            }
            catch (OperationCanceledException)
            {
                LoggingHelper.Log(LogFilePath, $"{DateTime.Now}:: Migration cancelled by user.");
                return DialogResult.Cancel;
            }
            catch (Exception ex)
            {
                // Only the exception's message reaches ErrorMessage and the log.
                ErrorMessage = "The migration failed: " + ex.Message;
                LoggingHelper.Log(LogFilePath, $"{DateTime.Now}:: {ErrorMessage}");
                return DialogResult.Error;
            }
        }

        /// <summary>A folder takes part when it or a folder under it is checked.</summary>
        public bool IsNodeChecked(TreeNode node)
        {
            return node.IsChecked || ExportWindowViewModel.IsAnyNodeChecked(node.Nodes);
        }

        #endregion
    }
}
