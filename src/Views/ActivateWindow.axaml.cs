/*
 * Window that activates a licence online with a typed key. The activation run, result handling and
 * title bar come from LicenseWindowBase.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using TreeksLicensingLibrary2;

namespace GarbeRen.Views
{
    public partial class ActivateWindow : LicenseWindowBase
    {
        // Without a licence object (bulk window's demo notice): the main window's one.
        public ActivateWindow() : this(GetMainWindowLicense())
        {
        }

        public ActivateWindow(TreeksLicense license) : base(license)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prefers the running main window's licence object so that both windows work on the same
        /// one. Otherwise, for example when no main window exists, a fresh licence object for the
        /// same product is used.
        /// </summary>
        private static TreeksLicense GetMainWindowLicense()
        {
            var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (desktop?.MainWindow is MainWindow mainWindow && mainWindow.tlli != null)
            {
                return mainWindow.tlli;
            }

            return new TreeksLicense("NordeLix PST to Office 365 Migration Tool");
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // A missing key is sent as an empty string, and the key is trimmed first.
            await ActivateAsync(ActivateButton, StatusText, () => license.ActivateOnlineAsync(KeyText.Text?.Trim() ?? ""));
        }
    }
}
