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
        public ActivateWindow() : this(((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow)?.tlli
                                       ?? new TreeksLicense("NordeLix PST to Office 365 Migration Tool")) { }

        public ActivateWindow(TreeksLicense license)
        {
            this.license = license;
            InitializeComponent();
        }

        private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
        {
            ActivateButton.IsEnabled = false;
            var (ok, message) = await license.ActivateOnlineAsync(KeyText.Text?.Trim() ?? "");
            ActivateButton.IsEnabled = true;
            Result = ok ? DialogResult.Ok : DialogResult.Error;
            StatusText.Text = message;
            if (ok)
                Close();
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e) => BeginMoveDrag(e);

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Result = DialogResult.Cancel;
            Close();
        }
    }
}
