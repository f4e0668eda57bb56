using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeRen.Helpers.Enums;
using TreeksLicensingLibrary2;

namespace GarbeRen.Views
{
    public partial class ActivateWindow : Window
    {
        private readonly TreeksLicense license;

        public DialogResult Result { get; private set; } = DialogResult.None;

        // Without a licence object (bulk window's demo notice): the main window's one.
        public ActivateWindow() : this(GetMainWindowLicense())
        {
        }

        public ActivateWindow(TreeksLicense license)
        {
            this.license = license;
            InitializeComponent();
        }

        private static TreeksLicense GetMainWindowLicense()
        {
            var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (desktop?.MainWindow is MainWindow mainWindow && mainWindow.tlli != null)
            {
                return mainWindow.tlli;
            }

            return new TreeksLicense("NordeLix PST to Office 365 Migration Tool");
        }

        /// <summary>
        /// Runs one activation (online here, from a licence file in OfflineLicenseWindow) with the Activate button
        /// off meanwhile, and shows its message. Returns Ok when the licence was activated, else Error.
        /// </summary>
        internal static async Task<DialogResult> RunActivationAsync(Button activateButton, TextBlock statusText, Func<Task<(bool Ok, string Message)>> activation)
        {
            activateButton.IsEnabled = false;
            var (ok, message) = await activation();
            activateButton.IsEnabled = true;
            statusText.Text = message;
            return ok ? DialogResult.Ok : DialogResult.Error;
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            Result = await RunActivationAsync(ActivateButton, StatusText, () => license.ActivateOnlineAsync(KeyText.Text?.Trim() ?? ""));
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
