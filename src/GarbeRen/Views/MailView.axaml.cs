/*
 * Handles the mail view's buttons and tree context menu. The handlers export a tree node's file
 * through a modal export dialog, remove one node's file path or all paths from the main window
 * view model's list, and open the history and bulk-migration dialogs. Each handler finds the main
 * window through VisualRoot and the view model through that window's DataContext, and most catch
 * exceptions and show them in a message box.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using System;
using System.Collections.ObjectModel;

namespace GarbeRen.Views
{
    public partial class MailView : UserControl
    {
        /// <summary>
        /// The menu item's DataContext is the TreeNode that was right-clicked, so the handler does
        /// nothing when the item isn't bound to a TreeNode.
        /// </summary>
        private async void ExportMenuItem_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is TreeNode node)
            {
                string filePath = node.File;

                // Nothing to export without a file path
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }

                // ExportWindowViewModel takes a collection of paths, so the single path is wrapped
                // in a one-element collection.
                var selectedFiles = new ObservableCollection<string> { filePath };

                var exportVm = new ExportWindowViewModel(selectedFiles);

                var exportWindow = new ExportWindow(this.VisualRoot as Window) // Pass MainWindow as owner
                {
                    DataContext = exportVm
                };

                // Awaiting ShowDialog pauses this handler until the export window closes.
                await exportWindow.ShowDialog(this.VisualRoot as Window);
            }
        }

        private async void RemoveNode_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is TreeNode node)
            {
                var mainWindow = this.VisualRoot as MainWindow; // reference to main window

                try
                {
                    var mainViewModel = mainWindow.DataContext as MainWindowViewModel; // use the actual DataContext

                    // Removal and rebuild happen only when the node's file is in PstFilePaths;
                    // other nodes are left alone.
                    if (mainViewModel != null && mainViewModel.PstFilePaths.Contains(node.File))
                    {
                        mainViewModel.PstFilePaths.Remove(node.File);
                        
                        // ClearTree is awaited to completion before RefreshTree starts, so the two
                        // never overlap.
                        await ClearTree(mainViewModel);
                        await RefreshTree(mainViewModel);
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps exceptions from leaving an async void handler and
                    // reports them to the user instead.
                    await MessageBox.ShowAsync(mainWindow, ex.Message, "Error", false, "OK");
                }
            }
        }

        private async void ClearButton_Click(object? sender, RoutedEventArgs e)
        {
            var mainWindow = this.VisualRoot as MainWindow; // reference to main window

            try
            {
                var mainViewModel = mainWindow.DataContext as MainWindowViewModel; // use the actual DataContext

                if (mainViewModel != null)
                {
                    // Unlike removal, clearing empties the path list and tree without calling
                    // RefreshTree.
                    mainViewModel.PstFilePaths.Clear();
                    await ClearTree(mainViewModel);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(mainWindow, ex.Message, "Error", false, "OK");
            }
        }

        private async void HistoryButton_Click(object? sender, RoutedEventArgs e)
        {
            var historyWindow = new HistoryWindow();

            await historyWindow.ShowDialog(this.VisualRoot as Window);
        }

        private async void BulkMigrateButton_Click(object? sender, RoutedEventArgs e)
        {
            var mainWindow = this.VisualRoot as MainWindow; // reference to main window

            try
            {
                var mainViewModel = mainWindow.DataContext as MainWindowViewModel; // use the actual DataContext

                // The view model is not passed to the dialog, so this check only means the dialog
                // opens only when the window's DataContext is a MainWindowViewModel.
                if (mainViewModel != null)
                {
                    var window = new BulkMigrationWindow(mainWindow);
                    await window.ShowDialog(mainWindow);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(mainWindow, ex.Message, "Error", false, "OK");
            }
        }
    }
}
