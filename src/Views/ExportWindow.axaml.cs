/*
 * Options page of a single-PST export. Next checks the view model's selections in a fixed order,
 * takes the mailbox type from the radio buttons and builds an ExportProgressViewModel. It then
 * signs in through MicrosoftLoginWindow, copies the returned credentials and target onto that view
 * model, runs the migration in ProgressWindow and closes. The view model's demo flag is set from
 * App.IsDemo whenever a DataContext is assigned.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;
using GarbeRen.ViewModels;

namespace GarbeRen.Views
{
    public partial class ExportWindow : Window
    {
        public ExportWindow() : this(null)
        {
        }

        public ExportWindow(Window? owner)
        {
            InitializeComponent();
            // The DataContext is set after construction, so the demo flag is applied when it
            // arrives.
            DataContextChanged += Window_DataContextChanged;
        }

        private void Window_DataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is ExportWindowViewModel vm)
                vm.IsDemo = App.IsDemo;
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ExportWindowViewModel vm)
                return;

            // Each check stops at the first failure and shows its message, leaving the window open
            // for a correction.
            if (!ExportWindowViewModel.IsAnyNodeChecked(vm.Nodes))
            {
                await MessageBox.ShowAsync(this, "Please select at least one folder to migrate!", "Message", false, "OK");
                return;
            }
            if (!(vm.IsMail || vm.IsContact || vm.IsCalendar || vm.IsTask || vm.IsNote))
            {
                await MessageBox.ShowAsync(this, "Please select at least one item type to migrate!", "Message", false, "OK");
                return;
            }
            // With the filter on, both dates are needed; start may equal end but not follow it.
            if (vm.IsDateFilterChecked && (vm.StartDate == null || vm.EndDate == null || vm.StartDate > vm.EndDate))
            {
                await MessageBox.ShowAsync(this, "Please select a valid date range!", "Message", false, "OK");
                return;
            }
            if (string.IsNullOrWhiteSpace(vm.ArchiveName))
            {
                await MessageBox.ShowAsync(this, "Please enter a folder name to migrate PST file data inside that folder!", "Message", false, "OK");
                return;
            }
            if (vm.ContainsInvalidFolderCharacters(vm.ArchiveName))
            {
                await MessageBox.ShowAsync(this, "The folder name must not contain any of these characters: \\ / : * ? \" < > | [ ]", "Message", false, "OK");
                return;
            }
            if (string.IsNullOrEmpty(vm.DestinationPath))
            {
                await MessageBox.ShowAsync(this, "Select a location to create and store logs.", "Message", false, "OK");
                return;
            }

            // When neither Primary nor Archive is checked, Group is used.
            if (rbtnPrimary.IsChecked == true)
            {
                vm.SelectedMailboxOption = MailboxType.Primary;
            }
            else if (rbtnArchive.IsChecked == true)
            {
                vm.SelectedMailboxOption = MailboxType.Archive;
            }
            else
            {
                vm.SelectedMailboxOption = MailboxType.Group;
            }

            // Built before sign-in so that a login failure can be written to its LogFilePath. The
            // folder name is trimmed, and dates become whole days: start at 00:00, and an end on
            // day D becomes D 23:59:59.9999999.
            var progressViewModel = new ExportProgressViewModel(vm.Nodes, vm.DestinationPath, vm.SelectedMailboxOption, vm.ArchiveName.Trim())
            {
                IsMail = vm.IsMail,
                IsContact = vm.IsContact,
                IsCalendar = vm.IsCalendar,
                IsTask = vm.IsTask,
                IsNote = vm.IsNote,
                IsIncrementalChecked = vm.IsIncrementalChecked,
                IsDateFilterChecked = vm.IsDateFilterChecked,
                StartDate = vm.StartDate?.Date,
                EndDate = vm.EndDate?.Date.AddDays(1).AddTicks(-1)
            };

            var loginWindow = new MicrosoftLoginWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SelectedMailboxOption = vm.SelectedMailboxOption
            };
            await loginWindow.ShowDialog(this);
            if (loginWindow.Result != DialogResult.Ok)
            {
                if (loginWindow.Result == DialogResult.Error)
                {
                    LoggingHelper.Log(progressViewModel.LogFilePath, $"{DateTime.Now}:: Microsoft login failed: " + loginWindow.ErrorMessage);
                    await MessageBox.ShowAsync(this, "Microsoft login failed.", "Message", false, "OK");
                }

                return;
            }

            // Login can report Ok yet lack these values. The migration needs the username, tenant
            // and secret, so it stops here.
            if (string.IsNullOrWhiteSpace(loginWindow.Credentials.Username) ||
                string.IsNullOrWhiteSpace(loginWindow.Credentials.TenantId) ||
                string.IsNullOrWhiteSpace(loginWindow.Credentials.ClientSecret))
            {
                await MessageBox.ShowAsync(this, "Microsoft login succeeded, but required app credentials could not be obtained.", "Message", false, "OK");
                return;
            }

            progressViewModel.Server = loginWindow.SelectedServer;
            progressViewModel.TargetMailbox = loginWindow.TargetMailbox;
            progressViewModel.ClientId = loginWindow.Credentials.ClientId;
            progressViewModel.ClientSecret = loginWindow.Credentials.ClientSecret;
            progressViewModel.TenantId = loginWindow.Credentials.TenantId;
            progressViewModel.UserEmail = loginWindow.Credentials.Username;
            progressViewModel.CredentialId = loginWindow.Credentials.Id;

            var progressWindow = new ProgressWindow
            {
                DataContext = progressViewModel
            };
            await progressWindow.ShowDialog(this);
            // An Error result from the progress window is reported as a user cancel. Any other
            // result shows nothing before this window closes.
            if (progressWindow.Result == DialogResult.Ok)
            {
                await MessageBox.ShowAsync(this, "Your data has been migrated successfully to your Microsoft account, Please check log file for more details.", "Success", false, "OK");
            }
            else if (progressWindow.Result == DialogResult.Error)
            {
                await MessageBox.ShowAsync(this, "Process cancelled by user.", "Message", false, "OK");
            }

            Close();
        }
    }
}
