/*
 * Handles the context-menu and toolbar actions that act on the list of loaded PST files. These
 * actions export one tree node's file, remove one file, clear every file, and open the history and
 * bulk-migration dialogs. Removing or clearing edits MainWindowViewModel.PstFilePaths and then
 * rebuilds the folder trees through ClearTree and RefreshTree, which live in the other part of
 * MailView. Errors caught by the remove, clear and bulk-migration handlers are shown in a message
 * box over the main window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GarbeRen.Views
{
    public partial class MailView : UserControl
    {
        
        /// <summary>
        /// The menu item's DataContext is the tree node the context menu was opened on, so only
        /// that node's PST file is exported.
        /// </summary>
        private async void ExportMenuItem_Click(object? sender, RoutedEventArgs e)
        {
            
            // Handle export menu item click
            if (sender is MenuItem menuItem && menuItem.DataContext is TreeNode treeNode)
            {
                // A node with no file path has nothing to export, so the click ends silently
                // without opening a window.
                if (string.IsNullOrEmpty(treeNode.File))
                {
                    return;
                }

                // Create collection with selected node's file
                var pstFiles = new ObservableCollection<string> { treeNode.File };

                // Create and configure export window
                var mainWindow = (Window)this.VisualRoot;
                // The export view model gets a one-item collection, so this export covers only the
                // clicked node's file. The toolbar export passes every loaded path instead.
                var exportWindow = new ExportWindow(mainWindow)
                {
                    DataContext = new ExportWindowViewModel(pstFiles)
                };

                await exportWindow.ShowDialog(mainWindow);
            }
        }

       

        /// <summary>
        /// Removes the clicked node's PST from the shared path list and rebuilds all trees from the
        /// paths that remain. A file that is not in the list leaves the list and the trees
        /// unchanged.
        /// </summary>
        private async void RemoveNode_Click(object? sender, RoutedEventArgs e)
        {
            
            if (sender is MenuItem menuItem && menuItem.DataContext is TreeNode treeNode)
            {
                var mainWindow = this.VisualRoot as MainWindow;
                try
                {
                    

                    if (mainWindow?.DataContext is MainWindowViewModel mainViewModel)
                    {
                        if (mainViewModel.PstFilePaths.Contains(treeNode.File))
                        {
                            mainViewModel.PstFilePaths.Remove(treeNode.File);
                            // ClearTree empties the mail, calendar, contact, task and note trees
                            // and forgets the last opened path. RefreshTree then repopulates them
                            // from each remaining path, so they run in this order.
                            await ClearTree(mainViewModel);
                            await RefreshTree(mainViewModel);
                        }
                       


                    }
                }
                catch (Exception ex)
                {
                    await MessageBox.ShowAsync(mainWindow, ex.Message, "Error");
                }
            }
        }

        /// <summary>
        /// Empties the path list and all trees. RefreshTree is not called because no paths are left
        /// to load.
        /// </summary>
        private async void ClearButton_Click(object? sender, RoutedEventArgs e)
        {
            var mainWindow = this.VisualRoot as MainWindow;
            try
            {
                if (mainWindow?.DataContext is MainWindowViewModel mainViewModel)
                {
                    mainViewModel.PstFilePaths.Clear();
                    await ClearTree(mainViewModel);

                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(mainWindow, ex.Message, "Error");
            }
        }
        private async void HistoryButton_Click(object? sender, RoutedEventArgs e)
        {
                {
                    // The history window does not depend on the loaded files and opens as a modal
                    // dialog over the visual root.
                    var historyWindow = new HistoryWindow();

                    await historyWindow.ShowDialog((Window)VisualRoot);
                }
        }




        /// <summary>
        /// The bulk migration window is opened only when the main window's DataContext is a
        /// MainWindowViewModel. That view model is not passed on; the window receives only the main
        /// window.
        /// </summary>
        private async void BulkMigrateButton_Click(object? sender, RoutedEventArgs e)
        {
            var mainWindow = this.VisualRoot as MainWindow;
            try
            {
                if (mainWindow?.DataContext is MainWindowViewModel mainViewModel)
                {
                    var bulkMigrationWindow = new BulkMigrationWindow(mainWindow);

                    await bulkMigrationWindow.ShowDialog(mainWindow);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(mainWindow, ex.Message, "Error");
            }
        }
    }
}
