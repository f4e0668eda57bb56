/*
 * Demo-mode notice with three ways out. Continue sets Result to Ok. Activate Now sets
 * ActivateNowRequested and leaves Result at Cancel. The close button leaves both unchanged, and
 * the caller reads both after the dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeRen.Helpers.Enums;

namespace GarbeRen.Views
{
    public partial class DemoNotificationWindow : Window
    {
        public bool ActivateNowRequested { get; private set; }

        public DialogResult Result { get; private set; } = DialogResult.Cancel;

        public DemoNotificationWindow()
        {
            InitializeComponent();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogResult.Ok;
            Close();
        }

        private void ActivateNowButton_Click(object sender, RoutedEventArgs e)
        {
            // Result stays Cancel here, so this flag is what tells an activation request apart
            // from a plain close.
            ActivateNowRequested = true;
            Close();
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
