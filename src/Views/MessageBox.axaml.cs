/*
 * A movable message dialog with an OK button and an optional Cancel button. ShowAsync fills it in,
 * shows it and returns how it was closed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeRen.Helpers.Enums;

namespace GarbeRen.Views
{
    public partial class MessageBox : Window
    {
        /// <summary>
        /// Stays Cancel unless OK is clicked, so closing by any other means reports Cancel.
        /// </summary>
        private MessageBoxResult result = MessageBoxResult.Cancel;

        public MessageBox()
        {
            InitializeComponent();
        }

        public static async Task<MessageBoxResult> ShowAsync(Window? owner, string message, string title, bool showCancel = false, string okButtonText = "OK")
        {
            var box = new MessageBox { Title = title };
            box.TitleText.Text = title;
            box.MessageText.Text = message;
            box.OkButton.Content = okButtonText;
            box.CancelButton.IsVisible = showCancel;

            // ShowDialog needs a visible owner. Without one, the box is shown modeless and its
            // Closed event completes the wait instead.
            if (owner is { IsVisible: true })
            {
                await box.ShowDialog(owner);
            }
            else
            {
                var closed = new TaskCompletionSource();
                box.Closed += (_, _) => closed.TrySetResult();
                box.Show();
                await closed.Task;
            }

            return box.result;
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.Ok;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
