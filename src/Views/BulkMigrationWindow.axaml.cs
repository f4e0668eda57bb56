/*
 * Collects several PST files for migration, each with its own target mailbox, plus shared item
 * types, date filter and log folder. Next checks the input and signs in once through
 * MicrosoftLoginWindow. It then copies the shared options onto every job, closes this window and
 * shows the progress window over the owner.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using System.Collections.ObjectModel;

namespace GarbeRen.Views
{
    public partial class BulkMigrationWindow : Window
    {
        /// <summary>
        /// Owner for the progress window, which is shown after this window closes.
        /// </summary>
        private readonly Window _owner;

        public ObservableCollection<BulkMigrationInfo> Jobs { get; } = new();

        public MailboxType[] MailboxTypes { get; } = Enum.GetValues<MailboxType>();

        public BulkMigrationWindow(Window owner)
        {
            _owner = owner;
            InitializeComponent();
            JobsList.ItemsSource = Jobs;
        }

        private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its job as DataContext, which identifies the job to
            // remove.
            if ((sender as Control)?.DataContext is BulkMigrationInfo job)
                Jobs.Remove(job);
        }

        private async void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select PST Files",
                AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType("PST Files") { Patterns = new[] { "*.pst" } } }
            });

            foreach (var file in files)
            {
                // Files without a local path are skipped, and a path already listed is not added
                // twice.
                var path = file.TryGetLocalPath();
                if (path != null && !Jobs.Any(j => j.PstFilePath == path))
                    Jobs.Add(new BulkMigrationInfo { PstFilePath = path });
            }
        }

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select Log Location" });
            // A cancelled picker or a folder without a local path leaves the log path unchanged.
            if (folders.FirstOrDefault()?.TryGetLocalPath() is { } path)
                LogPathText.Text = path;
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            string problem = GetInputProblem();
            if (problem != null)
            {
                await MessageBox.ShowAsync(this, problem, "Message", false, "OK");
                return;
            }

            // One sign-in covers all jobs; the first job's mailbox type and user name prefill the
            // login window.
            var loginWindow = new MicrosoftLoginWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SelectedMailboxOption = Jobs[0].SelectedMailboxType
            };
            loginWindow.TargetMailboxText.Text = Jobs[0].UserName;
            await loginWindow.ShowDialog(this);
            // Cancel ends silently; only an Error result shows a message.
            if (loginWindow.Result != DialogResult.Ok)
            {
                if (loginWindow.Result == DialogResult.Error)
                    await MessageBox.ShowAsync(this, "Microsoft login failed.", "Message", false, "OK");

                return;
            }

            foreach (var job in Jobs)
            {
                // GetInputProblem has already checked that every name is non-blank, so Trim never
                // meets null here.
                job.UserName = job.UserName.Trim();
                job.IsMail = MailCheck.IsChecked == true;
                job.IsContact = ContactCheck.IsChecked == true;
                job.IsCalendar = CalendarCheck.IsChecked == true;
                job.IsTask = TaskCheck.IsChecked == true;
                job.IsNote = NoteCheck.IsChecked == true;
                job.IsIncrementalChecked = IncrementalCheck.IsChecked == true;
                job.IsDateFilterChecked = DateFilterCheck.IsChecked == true;
                // Start is midnight of the picked day, and end moves to midnight after its picked
                // day, so that whole day is included: an end on day D becomes D+1 at 00:00 local.
                // Both are converted to UTC.
                job.StartDate = StartDatePicker.SelectedDate?.ToUniversalTime();
                job.EndDate = EndDatePicker.SelectedDate?.AddDays(1).ToUniversalTime();
                // A job's own server is kept. A blank one takes the login window's server, or
                // outlook.office365.com when that is blank too.
                if (string.IsNullOrWhiteSpace(job.Server))
                    job.Server = string.IsNullOrWhiteSpace(loginWindow.SelectedServer) ? "outlook.office365.com" : loginWindow.SelectedServer;
            }

            var progressWindow = new BulkProgressWindow
            {
                DataContext = new BulkProgressViewModel(Jobs, loginWindow.Credentials, LogPathText.Text)
            };
            // This window closes first, so the progress dialog is modal to the owner instead.
            Close();
            await progressWindow.ShowDialog(_owner);
        }

        /// <summary>What is missing before the bulk migration can start, or null when nothing is.</summary>
        private string GetInputProblem()
        {
            // The checks run in this order, and only the first failure is reported.
            if (Jobs.Count == 0)
                return "Please add at least one PST file.";

            if (Jobs.Any(j => string.IsNullOrWhiteSpace(j.UserName)))
                return "Please enter the target mailbox for every PST file.";

            if (MailCheck.IsChecked != true &&
                ContactCheck.IsChecked != true &&
                CalendarCheck.IsChecked != true &&
                TaskCheck.IsChecked != true &&
                NoteCheck.IsChecked != true)
            {
                return "Please select at least one item type.";
            }

            if (string.IsNullOrWhiteSpace(LogPathText.Text))
                return "Select a location to create and store logs.";

            return null;
        }
    }
}
