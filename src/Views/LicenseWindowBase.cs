using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeRen.Helpers.Enums;
using TreeksLicensingLibrary2;

namespace GarbeRen.Views
{
    /// <summary>
    /// What the two activation windows (online key, licence file) have in common: the licence they activate,
    /// their result, the Activate run and the title bar.
    /// </summary>
    public class LicenseWindowBase : Window
    {
        protected readonly TreeksLicense license;

        public DialogResult Result { get; private set; } = DialogResult.None;

        protected LicenseWindowBase(TreeksLicense license)
        {
            this.license = license;
        }

        /// <summary>
        /// Runs one activation with the Activate button off meanwhile and shows its message;
        /// the window closes when the licence was activated.
        /// </summary>
        protected async Task ActivateAsync(Button activateButton, TextBlock statusText, Func<Task<(bool Ok, string Message)>> activation)
        {
            activateButton.IsEnabled = false;
            var (ok, message) = await activation();
            activateButton.IsEnabled = true;
            Result = ok ? DialogResult.Ok : DialogResult.Error;
            statusText.Text = message;
            if (ok)
                Close();
        }

        protected void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        protected void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogResult.Cancel;
            Close();
        }
    }
}
