/*
 * Runs the migration of the ExportProgressViewModel held in DataContext on a worker thread as soon
 * as the window opens, then closes itself and leaves the outcome in Result. The _running flag
 * blocks closing while MigrateAsync runs, and one CancellationTokenSource links the Cancel
 * button's confirmed request to that migration.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeRen.Helpers.Enums;
using GarbeRen.ViewModels;

namespace GarbeRen.Views
{
    public partial class ProgressWindow : Window
    {
        private readonly CancellationTokenSource _cts = new();
        private bool _running;

        public ProgressWindow()
        {
            InitializeComponent();
            Opened += Window_Opened;
            Closing += Window_Closing;
        }

        /// <summary>Ok when the migration finished, Error when the user cancelled it, Cancel when it failed (its message is shown here).</summary>
        public DialogResult Result { get; private set; }

        private async void Window_Opened(object? sender, EventArgs e)
        {
            await RunAsync();
        }

        // The window stays open while the migration runs: Cancel stops it first.
        private void Window_Closing(object? sender, WindowClosingEventArgs e)
        {
            e.Cancel = _running;
        }

        private async Task RunAsync()
        {
            if (DataContext is not ExportProgressViewModel vm)
                return;

            _running = true;
            // Awaiting from the UI thread resumes there, so the message box, Result and Close
            // below run on it.
            var result = await Task.Run(() => vm.MigrateAsync(_cts.Token));
            _running = false;

            if (result == DialogResult.Error)
                await MessageBox.ShowAsync(this, vm.ErrorMessage, "Message", false, "OK");

            // Error, and any value other than Ok and Cancel, falls to the default arm.
            Result = result switch
            {
                DialogResult.Ok => DialogResult.Ok,
                DialogResult.Cancel => DialogResult.Error,
                _ => DialogResult.Cancel
            };
            Close();
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var answer = await MessageBox.ShowAsync(this, "Do you want to stop the migration?", "Confirm", true, "Yes");
            if (answer != MessageBoxResult.Ok)
                return;

            // Cancelling only requests a stop: the window stays open until MigrateAsync returns,
            // and disabling the button prevents a second prompt.
            CancelButton.IsEnabled = false;
            _cts.Cancel();
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }
    }
}
