/*
 * Collects where exported messages should go (the primary mailbox or an archive folder name),
 * checks the inputs, then runs a Microsoft login dialog and an export progress dialog in turn.
 * NextButton_Click drives the flow. It reads the radio buttons and text boxes and writes the
 * choice into the SelectedExportViewModel held in DataContext. It then builds an
 * ExportProgressViewModel, fills it with the login window's server, mailbox and credentials, and
 * shows the ProgressWindow modally. The two Checked handlers keep the radio buttons exclusive and
 * clear the other option's text.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeRen.Helpers.Enums;
using GarbeRen.ViewModels;
using GarbeRen.Views;

namespace GarbeRen
{
    public partial class SelectedExportWindow : Window
    {
        public SelectedExportWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Lets the user move the borderless window by dragging the border element; BeginMoveDrag
        /// needs the pointer-pressed event that started the drag.
        /// </summary>
        private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Every early return leaves this window open so the user can correct the input or retry
        /// the login, while reaching the end closes it.
        /// </summary>
        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // When DataContext is not a SelectedExportViewModel, nothing is validated or exported
            // and the window just closes.
            if (this.DataContext is SelectedExportViewModel vm)
            {
                // Only the checked option's text box is tested, and IsNullOrEmpty lets a name made
                // only of spaces pass.
                if (rbtnPrimary.IsChecked == true && string.IsNullOrEmpty(PrimaryText.Text))
                {
                    await GarbeRen.Views.MessageBox.ShowAsync(this, "Please enter a folder name to migrate PST file data inside that folder!", "Message", false, "OK");
                    return;
                }
                if (rbtnArchive.IsChecked == true && string.IsNullOrEmpty(ArchiveText.Text))
                {
                    await GarbeRen.Views.MessageBox.ShowAsync(this, "Please enter folder name to migrate PST file data inside that folder!", "Message", false, "OK");
                    return;
                }
                if (string.IsNullOrEmpty(vm.DestinationPath))
                {
                    await GarbeRen.Views.MessageBox.ShowAsync(this.VisualRoot as Window, "Select a location to create and store logs.", "Message", false, "OK");
                    return;
                }
                // Anything other than a checked primary button selects Archive, and the folder
                // name is taken from the matching text box.
                vm.SelectedMailboxOption = rbtnPrimary.IsChecked == true ? MailboxType.Primary : MailboxType.Archive;
                vm.ArchiveName = rbtnPrimary.IsChecked == true ? PrimaryText.Text : ArchiveText.Text;
                // The progress model gets the messages, log path, mailbox type and folder name
                // now; the login details are added after the login dialog succeeds.
                var progressViewModel = new ExportProgressViewModel(vm.Messages, vm.DestinationPath, vm.SelectedMailboxOption, vm.ArchiveName);
                var loginWindow = new MicrosoftLoginWindow
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                await loginWindow.ShowDialog(this);
                // Any result other than Ok ends the flow. Only Error shows a message, so a
                // cancelled login returns silently.
                if (loginWindow.Result != DialogResult.Ok)
                {
                    if (loginWindow.Result == DialogResult.Error)
                    {
                        await GarbeRen.Views.MessageBox.ShowAsync(this.VisualRoot as Window, "Microsoft login failed.", "Message", false, "OK");
                    }

                    return;
                }

                // Username, TenantId and ClientSecret must all be non-blank before the export can
                // start; ClientId is not checked here.
                if (string.IsNullOrWhiteSpace(loginWindow.Credentials.Username) ||
                    string.IsNullOrWhiteSpace(loginWindow.Credentials.TenantId) ||
                    string.IsNullOrWhiteSpace(loginWindow.Credentials.ClientSecret))
                {
                    await GarbeRen.Views.MessageBox.ShowAsync(
                        this.VisualRoot as Window,
                        "Microsoft login succeeded, but required app credentials could not be obtained.",
                        "Message", false, "OK");
                    return;
                }

                if (string.IsNullOrWhiteSpace(loginWindow.Credentials.Username))
                {
                    await GarbeRen.Views.MessageBox.ShowAsync(
                        this.VisualRoot as Window,
                        "Microsoft login succeeded, but the signed-in email address could not be resolved. Please ensure the selected account has a mailbox.",
                        "Message", false, "OK");
                    return;
                }

                if (loginWindow.Result == DialogResult.Ok)
                {
                    // ProgressWindow reads these values through its DataContext, so they must be
                    // set before the dialog is shown.
                    progressViewModel.Server = loginWindow.SelectedServer;
                    progressViewModel.TargetMailbox = loginWindow.TargetMailbox;
                    progressViewModel.ClientId = loginWindow.Credentials.ClientId;
                    progressViewModel.ClientSecret = loginWindow.Credentials.ClientSecret;
                    progressViewModel.TenantId = loginWindow.Credentials.TenantId;
                    progressViewModel.UserEmail = loginWindow.Credentials.Username;
                }
                else
                {
                    return;
                }
                var progressWindow = new ProgressWindow
                {
                    DataContext = progressViewModel
                };

                await progressWindow.ShowDialog(this);
                // Ok reports success and Error is reported as a user cancel. Any other result
                // shows no message before the window closes.
                if (progressWindow.Result == DialogResult.Ok)
                {
                    await Views.MessageBox.ShowAsync(this.VisualRoot as Window, "Your data has been migrated successfully to your Microsoft account, Please check log file for more details.", "Success", false, "OK");
                }
                else if (progressWindow.Result == DialogResult.Error)
                {
                    await Views.MessageBox.ShowAsync(this.VisualRoot as Window, "Process cancelled by user.", "Message", false, "OK");
                }
            }
            Close();

        }
        private void PrimaryRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Each handler unchecks the other button and clears its text, so a name typed for the
            // inactive option is not used later.
            rbtnArchive.IsChecked = false;
            this.ArchiveText.Text = "";
        }
        private void ArchiveRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            rbtnPrimary.IsChecked = false;
            this.PrimaryText.Text = "";
        }
    }
}
