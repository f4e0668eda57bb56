/*
 * Shows migration history in a grid. The first page loads when the window opens, and further pages
 * load as rows near the end are created.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeRen.ViewModels;

namespace GarbeRen.Views
{
    public partial class HistoryWindow : Window
    {
        public HistoryWindow()
        {
            InitializeComponent();
            DataContext = new HistoryWindowViewModel();
        }

        private async void Window_Opened(object? sender, EventArgs e)
        {
            if (DataContext is HistoryWindowViewModel vm)
                await vm.LoadHistoryData();
        }

        // Rows are virtualised: the last row loads when the list is scrolled to its end, then the next page follows.
        private void HistoryGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            // The last loaded row triggers the next page: with 50 rows loaded, creating row index
            // 49 runs LoadMoreHistoryCommand.
            if (DataContext is HistoryWindowViewModel vm && e.Row.Index >= vm.HistoryCollection.Count - 1)
                vm.LoadMoreHistoryCommand.Execute(null);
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
