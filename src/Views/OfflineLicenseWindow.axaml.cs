/*
 * Activates the license offline from a file the user picks: Browse puts the chosen file's local
 * path into FilePathText, and Activate passes that path to the base class's ActivateAsync with the
 * button and status text.
 */
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TreeksLicensingLibrary2;

namespace GarbeRen.Views
{
    public partial class OfflineLicenseWindow : LicenseWindowBase
    {
        public OfflineLicenseWindow(TreeksLicense license) : base(license)
        {
            InitializeComponent();
        }

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select license file",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("License file") { Patterns = ["*.lic", "*.*"] }]
            });

            // Dismissing the picker leaves the earlier path; a file without a local path sets the
            // text to null.
            if (files.Count > 0)
                FilePathText.Text = files[0].TryGetLocalPath();
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            await ActivateAsync(ActivateButton, StatusText, () => license.ActivateOfflineAsync(FilePathText.Text ?? ""));
        }
    }
}
