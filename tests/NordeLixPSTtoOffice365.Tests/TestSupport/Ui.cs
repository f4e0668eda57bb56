using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GarbeRen.Services;
using GarbeRen.ViewModels;
using GarbeRen.Views;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests.TestSupport;

/// <summary>Starting the main window and driving its windows by their buttons' texts in [AvaloniaFact] tests.</summary>
internal static class Ui
{
    public static async Task Until(Func<bool> done)
    {
        // Polls up to 1200 times at 50 ms, about a minute. RunJobs drains the UI dispatcher queue
        // so bindings and posted work move on while headless.
        for (int i = 0; i < 1200 && !done(); i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
        Assert.True(done(), "timed out");
    }

    // As Button.OnClick does on a user's click: the Click event, then the button's command.
    public static void Press(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (button.Command?.CanExecute(button.CommandParameter) == true) button.Command.Execute(button.CommandParameter);
    }

    // Starts the main window the way the program does; the PST comes back as the file SettingsService kept.
    public static async Task<(MainWindow W, MainWindowViewModel Vm, MailView View)> Start(string pst)
    {
        var data = new PSTDataService();
        var settings = new SettingsService();
        await settings.SaveLastOpenedFilePathAsync(pst);
        var vm = new MainWindowViewModel(new MailViewModel(data, settings), new CalendarViewModel(data), new ContactViewModel(data));
        var w = new MainWindow { DataContext = vm };
        // TopLevel is static, hence the null target. Code that looks up App.TopLevel then finds
        // this window.
        typeof(GarbeRen.App).GetProperty(nameof(GarbeRen.App.TopLevel))!.SetValue(null, w);
        w.Show();
        // Only a given PST is waited for: its contacts are listed, or its first contact folder has
        // no subfolders. After Start(null) the caller waits itself.
        if (pst != null) await Until(() => vm.ContactView.Nodes.Count > 0 && (vm.ContactView.Contacts.Count > 0 || vm.ContactView.Nodes[0].Nodes.Count == 0));
        return (w, vm, w.GetVisualDescendants().OfType<MailView>().First());
    }

    /// <summary>The window and the windows it owns, and theirs.</summary>
    public static IEnumerable<Window> All(Window w) => new[] { w }.Concat(w.OwnedWindows.SelectMany(All));

    /// <summary>Presses the visible button with this text in the window or a window it owns.</summary>
    public static async Task Click(Window window, string text)
    {
        Button button = null;
        // The button is matched by its string content or by a TextBlock inside it. It is looked
        // for again on each poll until it appears.
        await Until(() => (button = All(window).SelectMany(w => w.GetLogicalDescendants().OfType<Button>())
            .FirstOrDefault(b => b.IsVisible && (b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text)))) != null);
        Press(button);
    }

    public static async Task<T> Owned<T>(Window window) where T : Window
    {
        T found = null;
        await Until(() => (found = All(window).OfType<T>().FirstOrDefault(o => o.IsVisible)) != null);
        return found;
    }

    /// <summary>The text of a message box open under the window, or null.</summary>
    public static string Message(Window w) => All(w).OfType<MessageBox>().Select(b => b.FindControl<TextBlock>("MessageText")!.Text).FirstOrDefault();

    public static async Task<string> Answer(Window w)
    {
        await Until(() => Message(w) != null);
        var text = Message(w);
        Press(All(w).OfType<MessageBox>().First().FindControl<Button>("OkButton")!);
        // Waits until the box has closed, so a following Answer can't read the same box again.
        await Until(() => Message(w) != text);
        return text;
    }
}
