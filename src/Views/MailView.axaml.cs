/*
 * Drives the mail browsing view: it opens PST files, builds the folder trees, pages the messages
 * of the selected folder and lists their attachments. It also saves and prints messages and
 * attachments, and opens the guide, purchase, activation and about windows. On first load it
 * copies the demo flag from the main window and reopens the stored last file, or a .pst path given
 * as the first command-line argument. OpenFile adds a path to MainWindowViewModel.PstFilePaths,
 * then ClearTree and RefreshTree rebuild the mail tree and any created calendar, contact, task and
 * note trees from the whole list. Opening, saving and printing attachments or messages is refused
 * while IsDemo is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using GarbeRen.Helpers;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using System;
using System.Collections.Generic;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Aspose.Email.Mapi;
using System.IO;
using System.Linq;
using Aspose.Email;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GarbeRen.Views;

public partial class MailView : UserControl
{
    /// <summary>
    /// Starts as true and is replaced by the main window's value on first load, so the gated
    /// actions stay refused until that copy happens.
    /// </summary>
    public bool IsDemo = true;
    /// <summary>
    /// Set on the first Loaded run with a MainWindow root, so a later Loaded (for example after the
    /// control is re-attached) does not reload files or reset IsDemo.
    /// </summary>
    private bool _started;
    public MailView()
    {
        InitializeComponent();
        // Startup work waits for Loaded because VisualRoot is null until the control sits inside a
        // window.
        Loaded += async (sender, e) =>
        {
            var mainWindow = this.VisualRoot as MainWindow;
            if (mainWindow != null && !_started)
            {
                _started = true;
                IsDemo = mainWindow.IsDemo;
                if (this.DataContext is MailViewModel viewModel)
                {
                    viewModel.IsDemo = IsDemo;
                    // The stored path is read first and may be replaced on the next lines, so a
                    // .pst command-line argument wins over the remembered file.
                    var lastOpenedFile = await viewModel._settingsService.GetLastOpenedFilePathAsync();
                    var args = Environment.GetCommandLineArgs();
                    // args[0] is the program itself, so args[1] is the first user argument.
                    // ToLower makes the check case-insensitive, so "D:\mail\box.PST" is accepted.
                    if (args.Length > 1 && args[1].ToLower().EndsWith(".pst"))
                    {
                        lastOpenedFile = args[1];
                    }
                    // A path that no longer exists is skipped without any message.
                    if (!string.IsNullOrEmpty(lastOpenedFile) && File.Exists(lastOpenedFile))
                    {
                        await OpenFile(lastOpenedFile);
                    }
                }
            }
        };
    }
    /// <summary>
    /// Uses the storage-provider picker first. The legacy OpenFileDialog below runs only when
    /// StorageProvider is null or the picker throws a COMException.
    /// </summary>
    private async void OpenFileButton_Click(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(App.TopLevel);
        if (topLevel == null) return;

        if (topLevel.StorageProvider != null)
        {
            // Use new async API
            try
            {
                var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Open PST File",
                    FileTypeFilter = new List<FilePickerFileType>
                    {
                        new FilePickerFileType("PST File")
                        {
                            // Both letter cases are listed so the filter matches on platforms that
                            // compare patterns case-sensitively.
                            Patterns = new[] { "*.pst", "*.PST" },
                            MimeTypes = new[] { "application/octet-stream" }
                        }
                    },
                    AllowMultiple = true
                });

                if (result.Count > 0)
                {
                    foreach (var file in result)
                    {
                        // The path is unescaped so percent-encoded characters become literal, e.g.
                        // "My%20Mail.pst" becomes "My Mail.pst".
                        string filePath = Uri.UnescapeDataString(file.Path.LocalPath);
                        // Each chosen file is checked and opened on its own. A failure shows a
                        // message and the loop continues with the next file.
                        if (!string.IsNullOrWhiteSpace(filePath) && filePath.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) && File.Exists(filePath))
                        {
                            try
                            {
                                await OpenFile(filePath);
                            }
                            catch (Exception ex)
                            {
                                await MessageBox.ShowAsync((Window)VisualRoot, "Failed to open PST file: " + ex.Message, "Error", false, "OK");
                            }
                        }
                    }
                }
                // Returning here keeps the legacy dialog from also appearing, both after files
                // were opened and when the picker was cancelled with an empty result.
                return;
            }
            catch (Exception ex) when (ex is COMException)
            {
                // Native dialog errors fall through to the legacy dialog
            }
            catch (Exception ex)
            {
                // Errors other than COMException end the handler after the message, with no legacy
                // fallback.
                await MessageBox.ShowAsync((Window)VisualRoot, ex.Message, "Error", false, "OK");
                return;
            }
        }

        // Fallback or explicit choice: legacy API
        var dialog = new OpenFileDialog
        {
            Title = "Open PST File",
            AllowMultiple = true,
            Filters = new List<FileDialogFilter> { new FileDialogFilter { Name = "PST File", Extensions = new List<string> { "pst" } } }
        };
        
        if (VisualRoot is Window window)
        {
            // ShowAsync returns null when the dialog is cancelled.
            var result = await dialog.ShowAsync(window);
            if (result != null)
            {
                foreach (var filePath in result)
                {
                    // Paths from the legacy dialog skip the extension check; OpenFile still
                    // rejects empty or missing paths.
                    await OpenFile(filePath);
                }
            }
        }
    }
    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = this.VisualRoot as MainWindow;
        try{
            if(mainWindow.DataContext is MainWindowViewModel viewModel)
            {
                // An empty path list means nothing is loaded, so the user is asked to open a file
                // instead of getting an empty export window.
                if (viewModel.PstFilePaths.Count <= 0)
                {
                    await MessageBox.ShowAsync((Window)VisualRoot, "Please click on open button to select the folder!", "Message", false, "OK");
                    return;
                }
                // The whole PstFilePaths collection is handed over, so this export covers every
                // loaded file.
                ExportWindowViewModel expviewmodel=new ExportWindowViewModel(viewModel.PstFilePaths);
                ExportWindow export=new ExportWindow(mainWindow);
                export.DataContext = expviewmodel;
                await export.ShowDialog((Window)VisualRoot);
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(mainWindow, ex.Message, "Error", false, "OK");
        }
    }
    private void SoftwareGuideButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the OS open the address with the default browser. Any failure
            // is swallowed, so a missing browser shows no error.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.nordelix.example/pst-to-office-365-migration-tool/how-it-works.php",
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }
    private async void BuyButton_Click(object? sender, RoutedEventArgs e)
    {
        // The purchase page is opened through FileHelper.OpenUrl rather than Process.Start.
        await FileHelper.OpenUrl("https://www.nordelix.example/pst-to-office-365-migration-tool/purchase.php");
    }
    private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)this.VisualRoot;
        if (mainWindow != null)
        {
            // Only an Ok result changes anything; cancelling or closing the activation window
            // leaves the main window open.
            var activate = new ActivateWindow(mainWindow.tlli);
            await activate.ShowDialog(mainWindow);
            if (activate.Result == Helpers.Enums.DialogResult.Ok)
            {
                // Exit is set before Close, so the main window sees the flag while it handles the
                // close.
                mainWindow.Exit = true;
                mainWindow.Close();
            }
        }
    }
    private async void OfflineActivationButton_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)this.VisualRoot;
        if (mainWindow != null)
        {
            // Offline activation sets Exit on Ok but, unlike ActivateButton_Click, does not close
            // the main window.
            var activate = new OfflineLicenseWindow(mainWindow.tlli);
            await activate.ShowDialog(mainWindow);
            if (activate.Result == Helpers.Enums.DialogResult.Ok)
            {
                mainWindow.Exit = true;
            }
        }
    }
    private async void AboutButton_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)this.VisualRoot;
        if (mainWindow != null)
        {
            var about = new AboutWindow();
            await about.ShowDialog(mainWindow);
        }
    }
    /// <summary>
    /// A new folder selection resets paging, both message lists and every quick filter before
    /// loading. Without this, messages or filters from the previous folder would carry over.
    /// </summary>
    private async void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var viewModel = this.DataContext as MailViewModel;
        if (viewModel != null && viewModel.SelectedNode != null)
        {
            viewModel.IsLoading = true;
            viewModel.LoadIndex = 0;
            viewModel.Messages.Clear();
            viewModel.FilteredMessages.Clear();
            viewModel.IsReadChecked = false;
            viewModel.IsUnreadChecked = false;
            viewModel.IsHasAttachmentsChecked = false;
            viewModel.FilterText = "";
            await viewModel.LoadMoreAsync();
            // The first message is auto-selected and HasMessages updated only when LoadIndex is
            // still within one page after this load.
            if(viewModel.LoadIndex<=MailViewModel.PageSize)
            {
                // OfType skips group header rows, so the first real message is selected, or null
                // when the folder is empty.
                viewModel.SelectedMessage = viewModel.FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
                viewModel.HasMessages= viewModel.FilteredMessages.Count > 0;
            }
            viewModel.IsLoading =false;
        }
    }
    private async void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Group headers are not messages, so the selection moves to the next row. That raises
            // SelectionChanged again, and the message is handled on that pass.
            if (ListView.SelectedItem is GroupHeaderItem)
            {
                ListView.SelectedIndex += 1;
                return;
            }
            var viewModel = this.DataContext as MailViewModel;
            if (viewModel != null)
            {
                // Attachments are cleared first, so a message without attachments, or no
                // selection, shows an empty list.
                viewModel.Attachments.Clear();
                if (ListView.SelectedItem is MessageInfo selected)
                {
                    viewModel.SelectedMessage = selected;
                    if (selected.HasAttachment)
                    {
                        // Attachments are read from the PST file of the selected folder node,
                        // matched by the message's EntryId, and only for messages flagged as
                        // having attachments.
                        var attachments = await PSTHelper.FetchAttachmentsAsync(viewModel.SelectedNode?.File, selected.EntryId);
                        foreach (var att in attachments)
                            viewModel.Attachments.Add(att);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Failed to read the attachments: " + ex.Message, "Error", false, "OK");
        }
    }
    private void SearchBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            // Clicking the search border opens the flyout attached to it in the markup.
            Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(control);
        }
    }
    private async void OpenAttachment_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Opening attachments is refused in demo mode before any file is written.
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            // The menu item's CommandParameter carries the attachment the menu was opened on; any
            // other parameter type is ignored.
            if (sender is MenuItem menuItem && menuItem.CommandParameter is MapiAttachment attachment)
            {
                await FileHelper.SaveAndOpenAttachment(attachment);
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Failed to open attachment: " + ex.Message, "Error", false, "OK");
        }
    }
    private async void SaveAttachment_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            var topLevel = TopLevel.GetTopLevel(App.TopLevel);
            if(sender is MenuItem menuItem && menuItem.CommandParameter is MapiAttachment attach)
            {
                // The attachment's extension drives the picker. For example, "report.pdf" gives
                // ".pdf", a choice named "PDF File" and the pattern "*.pdf". A name without an
                // extension gives " File" and the pattern "*".
                var fileExtension = Path.GetExtension(attach.FileName);
                var folder = topLevel.StorageProvider;
                var saveFile = await folder.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Attachment",
                    SuggestedFileName = attach.FileName,
                    DefaultExtension = fileExtension,
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new List<FilePickerFileType>
                    {
                        new FilePickerFileType($"{fileExtension.TrimStart('.').ToUpper()} File")
                        {
                            Patterns = new[] { "*" + fileExtension },
                            MimeTypes = new[] { attach.MimeTag }
                        }
                    }
                });
                // A null result means the user cancelled the save dialog, so nothing is written.
                if (saveFile != null)
                {
                    using (var stream = await saveFile.OpenWriteAsync())
                    {
                        // The attachment content is written into the picked file, and the using
                        // block closes the stream afterwards.
                        attach.Save(stream);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Failed to save attachment: " + ex.Message, "Error", false, "OK");
        }
    }
    private async void SaveMessage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            var topLevel = TopLevel.GetTopLevel(App.TopLevel);
            if (sender is MenuItem menuItem && menuItem.CommandParameter is MessageInfo messageInfo)
            {
                var subject = messageInfo.Subject;
                // An empty subject gets a placeholder name. Otherwise each character that is
                // invalid in file names splits the text, and the pieces are joined with "_", e.g.
                // "Q1: plan?" becomes "Q1_ plan_" where ':' and '?' are invalid.
                if (string.IsNullOrEmpty(subject))
                {
                    subject = "(no subject)";
                }
                else
                {
                    subject = string.Join("_", subject.Split(Path.GetInvalidFileNameChars()));
                }
                // The suggested name is cut to 25 characters, e.g. a 40-character subject keeps
                // only its first 25.
                var defaultName = subject.Length > 25 ? subject.Substring(0, 25) : subject;
                var defaultExtension = ".eml";
                var folder = topLevel.StorageProvider;
                var saveFile = await folder.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Message",
                    SuggestedFileName = defaultName,
                    DefaultExtension = defaultExtension,
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new List<FilePickerFileType>
                    {
                        // EML File Format -> (*.eml)
                        new FilePickerFileType($"{defaultExtension.TrimStart('.').ToUpper()} Format")
                        {
                            Patterns = new[] { "*" + defaultExtension }
                        },
                        // EMLX File Format -> (*.emlx)
                        new FilePickerFileType("EMLX Format")
                        {
                            Patterns = new[] { "*.emlx" }
                        },
                        // MSG File Format -> (*.msg)
                        new FilePickerFileType("MSG Format")
                        {
                            Patterns = new[] { "*.msg" }
                        },
                        // HTML File Format -> (*.html)
                        new FilePickerFileType("HTML Format")
                        {
                            Patterns = new[] { "*.html" }
                        },
                        // MHTML File Format -> (*.mhtml)
                        new FilePickerFileType("MHTML Format")
                        {
                            Patterns = new[] { "*.mhtml" }
                        },
                        // Outlook Template Format -> (*.oft)
                        new FilePickerFileType("Outlook Template Format")
                        {
                            Patterns = new[] { "*.oft" }
                        }
                    }
                });
                if (saveFile != null)
                {
                    if (DataContext is MailViewModel viewModel)
                    {
                        // The full message is fetched from the selected folder's PST by EntryId
                        // only after a target file was chosen.
                        var msg = await PSTHelper.FetchMessageAsync(viewModel.SelectedNode.File, messageInfo.EntryId);
                        using (var stream = await saveFile.OpenWriteAsync())
                        {
                            // The format follows the extension of the chosen file name. The match
                            // is exact, so ".MSG" or an unlisted extension falls through to EML.
                            var extension = Path.GetExtension(saveFile.Name);
                            switch (extension)
                            {
                                case ".emlx":
                                    msg.Save(stream,SaveOptions.DefaultEmlx);
                                    break;
                                case ".msg":
                                    msg.Save(stream, SaveOptions.DefaultMsgUnicode);
                                    break;
                                case ".html":
                                    msg.Save(stream, SaveOptions.DefaultHtml);
                                    break;
                                case ".mhtml":
                                    msg.Save(stream, SaveOptions.DefaultMhtml);
                                    break;
                                case ".oft":
                                    msg.Save(stream, SaveOptions.DefaultOft);
                                    break;
                                default:
                                    msg.Save(stream, SaveOptions.DefaultEml);
                                    break;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Failed to save message: " + ex.Message, "Error", false, "OK");
        }
    }
    private async void PrintMessage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            if (this.DataContext is MailViewModel viewModel)
            {
                // The print script runs through the embedded mail viewer on the UI thread, so the
                // viewer's own print dialog prints the shown message.
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    await viewModel.MailViewer.ExecuteScriptAsync("window.print()");
                });
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Failed to print the message: " + ex.Message, "Error", false, "OK");
        }
    }
    /// <summary>
    /// Resets the quick filters and filter text and reloads the first page of the current folder.
    /// Unlike a folder change, it does not reselect the first message.
    /// </summary>
    private async void ClearQuickFiltersButton_Click(object? sender, RoutedEventArgs e)
    {
        var mailViewModel = this.DataContext as MailViewModel;
        if (mailViewModel != null)
        {
            mailViewModel.IsLoading = true;
            mailViewModel.IsReadChecked = false;
            mailViewModel.IsUnreadChecked = false;
            mailViewModel.IsHasAttachmentsChecked = false;
            mailViewModel.LoadIndex = 0;
            mailViewModel.Messages.Clear();
            mailViewModel.FilteredMessages.Clear();
            mailViewModel.IsUnreadChecked = false;
            mailViewModel.IsHasAttachmentsChecked = false;
            mailViewModel.FilterText = "";
            await mailViewModel.LoadMoreAsync();
            mailViewModel.IsLoading = false;
        }
    }
    /// <summary>
    /// Adds one PST path and rebuilds all trees. A path that is already loaded is ignored, and an
    /// empty or missing path only clears the stored last-opened file.
    /// </summary>
    private async Task OpenFile(string pstFilePath)
    {
        var mainWindow = this.VisualRoot as MainWindow;
        try{
            if (mainWindow.DataContext is MainWindowViewModel mainViewModel)
            {
                if (this.DataContext is MailViewModel mailViewModel)
                {
                    if (!string.IsNullOrEmpty(pstFilePath) && File.Exists(pstFilePath))
                    {
                        if (!mainViewModel.PstFilePaths.Contains(pstFilePath))
                        {
                            try
                            {
                                // The path is added before the rebuild because RefreshTree walks
                                // the whole list, including the new file.
                                mainViewModel.PstFilePaths.Add(pstFilePath);
                                await ClearTree(mainViewModel);
                                await RefreshTree(mainViewModel);
                            }
                            catch (Exception ex)
                            {
                                // On failure the path is taken off the list again, so later
                                // refreshes do not try to load the failing file.
                                mainViewModel.PstFilePaths.Remove(pstFilePath);
                                await MessageBox.ShowAsync((Window)VisualRoot, "Failed to load PST file: " + ex.Message, "Error", false, "OK");
                                return;
                            }
                        }
                    }
                    else
                    {
                        await mailViewModel._settingsService.SaveLastOpenedFilePathAsync(null);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(mainWindow, ex.Message, "Error", false, "OK");
        }
    }
    /// <summary>
    /// Populates the trees for every loaded path in list order. Each path is also stored as the
    /// last opened file, so with paths [a, b] the stored value ends as b.
    /// </summary>
    private async Task RefreshTree(MainWindowViewModel mainViewModel)
    {
        foreach (var pstFilePath in mainViewModel.PstFilePaths)
        {
            if (this.DataContext is MailViewModel viewModel)
            {
                await viewModel.PopulateTree(pstFilePath);
                await viewModel._settingsService.SaveLastOpenedFilePathAsync(pstFilePath);
            }
            // The calendar, contact, task and note views are populated only if they have been
            // created. The calendar is also redrawn after each file.
            if (mainViewModel.CalendarView != null)
            {
                await mainViewModel.CalendarView.PopulateTree(pstFilePath);
                await mainViewModel.CalendarView.UpdateCalendar();
            }
            if (mainViewModel.ContactView != null)
            {
                await mainViewModel.ContactView.PopulateTree(pstFilePath);
            }
            if (mainViewModel.TaskView != null)
            {
                await mainViewModel.TaskView.PopulateTree(pstFilePath);
            }
            if (mainViewModel.NoteView != null)
            {
                await mainViewModel.NoteView.PopulateTree(pstFilePath);
            }
        }
        if (FolderTree.Items.Count > 0)
        {
            // The expansion is posted to the UI dispatcher. If the first root has no container
            // yet, ContainerFromItem returns null and nothing is expanded.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (FolderTree.ContainerFromItem(FolderTree.Items[0]) is TreeViewItem nodeContainer)
                {
                    nodeContainer.IsExpanded = true;
                }
            });
        }
    }
    /// <summary>
    /// Empties the mail tree and its message list and forgets the stored last file. It also empties
    /// any created calendar, contact, task and note trees.
    /// </summary>
    private async Task ClearTree(MainWindowViewModel mainViewModel)
    {
        if (this.DataContext is MailViewModel viewModel)
        {
            viewModel.Nodes.Clear();
            await viewModel._settingsService.SaveLastOpenedFilePathAsync(null);
            viewModel.FilteredMessages.Clear();
        }
        if (mainViewModel.CalendarView != null)
        {
            mainViewModel.CalendarView.Nodes.Clear();
        }
        if (mainViewModel.ContactView != null)
        {
            mainViewModel.ContactView.Nodes.Clear();
        }
        if (mainViewModel.TaskView != null)
        {
            mainViewModel.TaskView.Nodes.Clear();
        }
        if (mainViewModel.NoteView != null)
        {
            mainViewModel.NoteView.Nodes.Clear();
        }
    }
    /// <summary>
    /// Opens the search window over the loaded mail folders, or asks the user to open a file first
    /// when the tree is empty.
    /// </summary>
    private async void SearchButton_Click(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is MailViewModel mailViewModel)
        {
            if (mailViewModel.Nodes.Count <= 0)
            {
                await MessageBox.ShowAsync((Window)VisualRoot, "Please click on open button to select the folder!", "Message", false, "OK");
                return;
            }
            SearchMailWindow search = new SearchMailWindow();
            // The search view model receives the live Nodes collection of this view rather than a
            // separate list.
            SearchMailViewModel viewModel = new SearchMailViewModel(mailViewModel.Nodes);
            search.DataContext = viewModel;
            await search.ShowDialog((Window)VisualRoot);
        }
    }
}
