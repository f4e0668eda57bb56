using Avalonia.Controls;
using GarbeRen.ViewModels;

namespace GarbeRen.Views;

public partial class MailView
{
    // The message list scrolled to its end: load the next page.
    private async void ListView_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.Source is ScrollViewer sv && sv.Offset.Y + sv.Viewport.Height >= sv.Extent.Height - 2 && DataContext is MailViewModel vm && !vm.IsLoading && vm.SelectedNode != null)
        {
            vm.IsLoading = true;
            await vm.LoadMoreCommand();
            vm.HasMessages = vm.FilteredMessages.Count > 0;
            vm.IsLoading = false;
        }
    }
}
