using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GarbeRen.Models;
using GarbeRen.ViewModels;

namespace GarbeRen.Views;

public partial class MailView
{
    private bool _paging;

    // TreeView raises SelectionChanged before its SelectedItem binding reaches MailViewModel.SelectedNode, which
    // TreeView_SelectionChanged reads: this class handler runs before the XAML-wired one and brings the node over first.
    static MailView()
    {
        SelectingItemsControl.SelectionChangedEvent.AddClassHandler<TreeView>(FolderTree_SelectionChanged);
    }

    private static void FolderTree_SelectionChanged(TreeView tree, SelectionChangedEventArgs e)
    {
        // The class handler fires for every TreeView, so only FolderTree is handled.
        if (tree.Name != "FolderTree" || tree.DataContext is not MailViewModel vm)
            return;

        if (e.AddedItems.Count > 0 && e.AddedItems[0] is TreeNode node)
            vm.SelectedNode = node;
    }

    // The message list scrolled to its end: load the next page.
    private async void ListView_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.Source is not ScrollViewer sv || DataContext is not MailViewModel vm)
            return;

        // A 2-pixel margin counts as the end, so fractional offsets still trigger a load.
        bool atEnd = sv.Offset.Y + sv.Viewport.Height >= sv.Extent.Height - 2;
        // _paging stops repeated scroll events from starting a second load while one is pending.
        if (atEnd && !vm.IsLoading && !_paging && vm.SelectedNode != null)
        {
            _paging = true;
            await vm.LoadMoreAsync();
            vm.HasMessages = vm.FilteredMessages.Count > 0;
            _paging = false;
        }
    }
}
