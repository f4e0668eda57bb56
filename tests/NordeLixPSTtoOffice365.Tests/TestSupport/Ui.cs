using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests.TestSupport;

/// <summary>Waiting for the UI and pressing its buttons in [AvaloniaFact] tests.</summary>
internal static class Ui
{
    public static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 1200 && !done(); i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
        Assert.True(done(), "timed out");
    }

    public static void Press(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
