using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using GarbeRen.Helpers.Enums;
using TreeksLicensingLibrary2;

namespace GarbeRen.Views
{
    public partial class OfflineLicenseWindow : Window
    {
        private readonly TreeksLicense license;

        public DialogResult Result { get; private set; } = DialogResult.None;

        public OfflineLicenseWindow(TreeksLicense license)
        {
            this.license = license;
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

            if (files.Count > 0)
                FilePathText.Text = files[0].TryGetLocalPath();
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            Result = await ActivateWindow.RunActivationAsync(ActivateButton, StatusText, () => license.ActivateOfflineAsync(FilePathText.Text ?? ""));
            if (Result == DialogResult.Ok)
                Close();
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogResult.Cancel;
            Close();
        }
    }
}
