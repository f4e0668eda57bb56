/*
 * Drives the viewer's main window on Avalonia's headless platform against PSTs written by
 * PstWriter, checking folder trees, message lists, attachments, quick filters, paging, search, the
 * calendar views and demo-mode refusals. Each test opens its window with Ui.Start, which stores
 * the PST as the last opened file and waits for contacts to load. Private MailView handlers are
 * reached by reflection through Call, and folders are chosen by setting the tree's selection as a
 * click would. All tests share one temporary directory in which each sample PST is written once
 * and then reused.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GarbeRen.Models;
using GarbeRen.Services;
using GarbeRen.ViewModels;
using GarbeRen.Views;
using NordeLixPSTtoOffice365.Tests.TestSupport;
using static NordeLixPSTtoOffice365.Tests.TestSupport.Ui;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests;

// The first screen: MainWindow with MailView, calendar and contacts, on PSTs the test writer makes.
public class ViewerTests
{
    /// <summary>
    /// Created once per test run; every test's PSTs, including the unreadable one, live here.
    /// </summary>
    private static readonly string Dir = Directory.CreateTempSubdirectory("viewer").FullName;
    private static string Sample(string name = "sample")
    {
        var path = Path.Combine(Dir, name + ".pst");
        // Written only when absent, so repeated calls return the same file; another name gives a
        // separate file with the same content, shown under that name.
        if (!File.Exists(path)) PstWriter.WriteSample(path);
        return path;
    }

    /// <summary>
    /// Returns whatever the private handler returns, so OpenFile's Task can be awaited by the
    /// caller; a renamed handler makes GetMethod return null and this call throw.
    /// </summary>
    private static object Call(MailView view, string handler, params object[] args) =>
        typeof(MailView).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(view, args);

    private static async Task<MailViewModel> SelectFolder(MailView view, MailViewModel mail, string name)
    {
        // Flattens the tree with each parent before its children, so First picks the earliest
        // matching folder in that order.
        IEnumerable<TreeNode> All(IEnumerable<TreeNode> nodes) => nodes.SelectMany(n => All(n.Nodes).Prepend(n));
        // Setting the selected item starts the same folder load a user's click would, and the wait
        // lets that load finish.
        view.FindControl<TreeView>("FolderTree")!.SelectedItem = All(mail.Nodes).First(n => n.IsFolder && n.Name == name);
        await Until(() => !mail.IsLoading);
        return mail;
    }

    private static string[] Subjects(MailViewModel mail) => mail.FilteredMessages.OfType<MessageInfo>().Select(m => m.Subject).ToArray();

    [AvaloniaFact]
    public async Task OpenedPst_ShowsFoldersMessagesBodyAndAttachments()
    {
        var (w, vm, view) = await Start(Sample());
        // One root node per opened PST; its children are the top-level folders.
        Assert.Equal(new[] { "Inbox", "Sent Items", "Tasks", "Notes" }, vm.MailView.Nodes.Single().Nodes.Select(n => n.Name));
        Assert.Equal("Projects", vm.MailView.Nodes[0].Nodes[0].Nodes.Single().Name);
        Assert.Equal("Calendar", vm.CalendarView.Nodes.Single().Nodes.Single().Name);
        Assert.Equal(new[] { "Ann Archer", "Bob Baker" }, vm.ContactView.Contacts.Select(c => c.Name));

        var mail = await SelectFolder(view, vm.MailView, "Inbox");
        // Row 0 is the month header, so each message sits one index later in FilteredMessages.
        Assert.Equal("March 2024", Assert.IsType<GroupHeaderItem>(mail.FilteredMessages[0]).Title);
        Assert.Equal(new[] { "Quarterly report", "Lunch on Friday", "Project kickoff" }, Subjects(mail));
        await Until(() => mail.Attachments.Count == 2);
        Assert.Equal(new[] { "report.txt", "chart.png" }, mail.Attachments.Select(a => a.FileName));
        Assert.Contains("Please find the quarterly report attached.", mail.MailViewer.HtmlContent);

        var list = view.FindControl<ListBox>("ListView")!;
        // Index 2 is the header plus two messages, which is "Lunch on Friday".
        list.SelectedItem = mail.FilteredMessages[2];
        Assert.Equal("Test User; Ann Archer", mail.SelectedMessage.To);
        Assert.Equal("<html><body><p>Shall we meet for <b>lunch</b> on Friday at noon?</p></body></html>", mail.MailViewer.HtmlContent);
        Assert.Empty(mail.Attachments);
        // The month's header selected: the message under it, its attachments listed once.
        list.SelectedItem = mail.FilteredMessages[0];
        await Until(() => mail.Attachments.Count >= 2);
        // The extra delay lets any duplicate attachment load finish, so a list filled twice would
        // show a count above 2.
        await Task.Delay(500);
        Assert.Equal(("Quarterly report", 2), (mail.SelectedMessage.Subject, mail.Attachments.Count));
        w.Close();
    }

    [AvaloniaFact]
    public async Task SeveralPsts_RemoveClosesOne_ClearClosesAll_UnreadableOneIsRefused()
    {
        // The program started with a PST as its first argument; the Open button's file picker can't be driven headless, so the others are opened as it opens them.
        var args = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic)!;
        var host = args.GetValue(null);
        // The private runtime field holding the command line is swapped so the window finds a PST
        // as its first argument; the finally block puts the host's arguments back.
        args.SetValue(null, new[] { "NordeLixPSTtoOffice365", Sample() });
        try
        {
            // With null, Start skips its own wait for contacts, hence the wait on the next line.
            var (w, vm, view) = await Start(null);
            await Until(() => vm.ContactView.Contacts.Count > 0);
            var bad = Path.Combine(Dir, "bad.pst");
            File.WriteAllText(bad, "not a pst");
            await (Task)Call(view, "OpenFile", Sample("second"));
            // Not awaited, because the failure is reported in a message box that Answer reads and
            // dismisses.
            Call(view, "OpenFile", bad);
            Assert.StartsWith("Failed to load PST file: ", await Answer(w));
            Assert.Equal(new[] { "sample", "second" }, vm.MailView.Nodes.Select(n => n.Name));
            Assert.Equal(2, vm.PstFilePaths.Count);

            // The menu item carries a folder of the first PST, and removing it closes that whole
            // PST, leaving only "second" in every view.
            Call(view, "RemoveNode_Click", new MenuItem { DataContext = vm.MailView.Nodes[0].Nodes[1] }, new RoutedEventArgs());
            await Until(() => vm.MailView.Nodes.Count == 1 && vm.ContactView.Nodes.Count == 1);
            Assert.Equal("second", vm.CalendarView.Nodes.Single().Name);

            await Click(w, "Clear");
            await Until(() => vm.MailView.Nodes.Count == 0);
            Assert.Empty(vm.PstFilePaths);
            Assert.Empty(vm.ContactView.Contacts);
            Assert.All(vm.CalendarView.TimeSlots, s => Assert.Empty(s.CalendarEvents));
            // Clear also forgets the stored last opened file.
            Assert.Null(await new SettingsService().GetLastOpenedFilePathAsync());
            // The start-up runs once: the mail tab shown again keeps the cleared tree.
            var tabs = w.FindControl<TabControl>("Tabs")!;
            tabs.SelectedIndex = 1;
            await Task.Delay(200);
            tabs.SelectedIndex = 0;
            await Task.Delay(1000);
            // After the tab switches the tree is still empty, which shows the start-up loading did
            // not run a second time.
            Assert.Empty(vm.MailView.Nodes);
            w.Close();
        }
        finally { args.SetValue(null, host); }
    }

    [AvaloniaFact]
    public async Task QuickFilters_NarrowTheFolder_ClearRestoresIt_AndAnotherFolderStartsUnfiltered()
    {
        var (w, vm, view) = await Start(Sample());
        var mail = await SelectFolder(view, vm.MailView, "Inbox");
        var border = view.FindControl<Border>("SearchBorder")!;
        // The filter controls exist only once the flyout on SearchBorder is shown, so it is opened
        // before its content is read.
        FlyoutBase.ShowAttachedFlyout(border);
        var filters = (StackPanel)((Flyout)FlyoutBase.GetAttachedFlyout(border)!).Content!;
        var read = filters.Children.OfType<CheckBox>().First(c => c.Content as string == "Read");
        read.IsChecked = true;
        await Until(() => !mail.IsLoading);
        Assert.Equal(new[] { "Quarterly report", "Project kickoff" }, Subjects(mail));
        // "KICKOFF" still finds "Project kickoff", so the text match ignores case, and it narrows
        // the list on top of the Read filter.
        filters.Children.OfType<TextBox>().Single().Text = "KICKOFF";
        await Until(() => !mail.IsLoading);
        Assert.Equal(new[] { "Project kickoff" }, Subjects(mail));

        Press(filters.Children.OfType<Button>().Single(b => b.Content as string == "Clear"));
        // Clear resets both filters, so the wait ends when all three Inbox messages are back.
        await Until(() => !mail.IsLoading && Subjects(mail).Length == 3);
        Assert.Equal((false, ""), (mail.IsReadChecked, mail.FilterText));

        read.IsChecked = true;
        await Until(() => !mail.IsLoading);
        await SelectFolder(view, mail, "Projects");
        Assert.Equal(new[] { "Project plan" }, Subjects(mail));
        // Choosing another folder also unticks the Read box.
        Assert.False(read.IsChecked);
        w.Close();
    }

    [AvaloniaFact]
    public async Task LargeFolder_LoadsAPageAtATime()
    {
        var path = Path.Combine(Dir, "many.pst");
        var writer = new PstWriter("Many");
        // 45 mails are enough for several pages and all fall under one month header.
        writer.AddFolder("Inbox").AddMails(45);
        writer.Save(path);
        var (w, vm, view) = await Start(path);
        var mail = await SelectFolder(view, vm.MailView, "Inbox");
        // The first page holds 20 messages.
        Assert.Equal(20, Subjects(mail).Length);
        Assert.Equal("Mail 1", mail.SelectedMessage.Subject);
        view.FindControl<ListBox>("ListView")!.ScrollIntoView(mail.FilteredMessages.Count - 1);
        // Scrolling to the last row loads another page of 20, giving LoadIndex 40.
        await Until(() => mail.LoadIndex == 40);
        // The last 5 mails arrive through the explicit call, raising LoadIndex to 45.
        await mail.LoadMoreAsync();
        Assert.Equal(Enumerable.Range(1, 45).Select(i => $"Mail {i}"), Subjects(mail));
        Assert.Equal(45, mail.LoadIndex);
        Assert.Single(mail.FilteredMessages.OfType<GroupHeaderItem>());
        w.Close();
    }

    [AvaloniaFact]
    public async Task Search_FindsMessagesAcrossFolders_AndNeedsAnOpenPst()
    {
        var (w, vm, view) = await Start(Sample());
        await Click(w, "Search");
        var search = await Owned<SearchMailWindow>(w);
        search.FindControl<TextBox>("SearchBox")!.Text = "lunch";
        // Click searches the given window and the windows it owns, so this presses the search
        // window's own Search button.
        await Click(search, "Search");
        var results = search.FindControl<ListBox>("Results")!;
        await Until(() => results.ItemCount > 0);
        // Two results for "lunch": one from Inbox and one from Sent Items.
        Assert.Equal(new[] { "Inbox", "Sent Items" }, results.Items.OfType<MessageInfo>().Select(m => m.FolderName));
        search.Close();

        await Click(w, "Clear");
        await Until(() => vm.MailView.Nodes.Count == 0);
        await Click(w, "Search");
        // After Clear no PST is open, so Search shows this message instead of its window.
        Assert.Equal("Please click on open button to select the folder!", await Answer(w));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Calendar_ShowsAppointmentsInDayAndWeek_AndOpensTheirFlyouts()
    {
        var (w, vm, view) = await Start(Sample());
        var cal = vm.CalendarView;
        // The sample meeting is at 09:00 UTC, so its date and slot label depend on the test
        // machine's time zone.
        var meeting = new DateTime(2024, 3, 11, 9, 0, 0, DateTimeKind.Utc).ToLocalTime();
        Assert.Equal(meeting.Date, cal.SelectedDate);
        var slot = cal.TimeSlots.Single(s => s.CalendarEvents.Count > 0);
        Assert.Equal((meeting.ToString("t"), "Team meeting"), (slot.Label, slot.CalendarEvents.Single().Title));
        // One entry per weekday, titles joined by commas, with an empty string for a day without
        // appointments.
        Assert.Equal(new[] { "Team meeting", "Dentist", "", "Review", "", "", "" },
            cal.WeekDays.Select(d => string.Join(",", d.Appointments.Select(a => a.Title))));

        w.FindControl<TabControl>("Tabs")!.SelectedIndex = 1;
        foreach (var (index, name) in new[] { (0, "DayView"), (1, "WeekView") })
        {
            cal.ViewIndex = index;
            // Appointment borders are found by the flyout attached to them within the view with
            // this name.
            IEnumerable<Border> Events() => w.FindControl<Control>(name)!.GetVisualDescendants().OfType<Border>().Where(b => FlyoutBase.GetAttachedFlyout(b) != null);
            // The wait requires a laid-out, visible border, since the mouse click below needs real
            // bounds.
            await Until(() => Events().Any(b => b.IsEffectivelyVisible && b.Bounds.Width > 0));
            var border = Events().First();
            // A point 4 pixels inside the border, converted to window coordinates, so the
            // simulated press and release land on it.
            var at = border.TranslatePoint(new Point(4, 4), w)!.Value;
            w.MouseDown(at, MouseButton.Left);
            w.MouseUp(at, MouseButton.Left);
            Assert.True(FlyoutBase.GetAttachedFlyout(border)!.IsOpen);
            // Hidden so the next view starts with no flyout open.
            FlyoutBase.GetAttachedFlyout(border)!.Hide();
        }
        w.Close();
    }

    [AvaloniaFact]
    public async Task DemoMode_KeepsSaveOpenAndPrintBehindTheLicence()
    {
        var (w, vm, view) = await Start(Sample());
        // The window, the view and the view model all report demo mode here.
        Assert.True(w.IsDemo && view.IsDemo && vm.MailView.IsDemo);
        Assert.EndsWith("Demo Mode", w.Title);
        var mail = await SelectFolder(view, vm.MailView, "Inbox");
        await Until(() => mail.Attachments.Count == 2);
        foreach (var (handler, item) in new[] { ("SaveMessage_Click", (object)mail.SelectedMessage), ("SaveAttachment_Click", mail.Attachments[0]),
                     ("OpenAttachment_Click", mail.Attachments[0]), ("PrintMessage_Click", null) })
        {
            // Every handler gets a menu item whose CommandParameter is the target; printing is
            // given null.
            Call(view, handler, new MenuItem { CommandParameter = item }, new RoutedEventArgs());
            Assert.Equal("Please purchase a suitable license to use this feature.", await Answer(w));
        }
        w.Close();
    }
}
