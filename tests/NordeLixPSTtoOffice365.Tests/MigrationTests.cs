using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using GarbeRen.Views;
using M365StandIn;
using NordeLixPSTtoOffice365.Tests.TestSupport;
using static NordeLixPSTtoOffice365.Tests.TestSupport.StandInFixture;
using static NordeLixPSTtoOffice365.Tests.TestSupport.Ui;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests;

// One PST migrated as a user does it: the main window's Export button, ExportWindow, the login window, ProgressWindow.
[Collection("StandIn")]
public class MigrationTests : IDisposable
{
    /// <summary>
    /// Compared word for word with the message shown after a successful run.
    /// </summary>
    private const string Done = "Your data has been migrated successfully to your Microsoft account, Please check log file for more details.";
    private readonly StandInFixture _m365;
    private readonly string _dir = Directory.CreateTempSubdirectory("mig-").FullName;
    /// <summary>
    /// Six hex characters of a new GUID make the import folder name unique per test, so counts in
    /// the shared store see only this test's items.
    /// </summary>
    private readonly string _folder = "Imported " + Guid.NewGuid().ToString("N")[..6];
    public MigrationTests(StandInFixture m365) => _m365 = m365;
    /// <summary>
    /// Removes the folder holding the PST and logs, recursively, after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Joins all .log files in that subfolder of _dir; Directory.GetFiles throws if the subfolder
    /// does not exist yet.
    /// </summary>
    private string Log() => string.Concat(Directory.GetFiles(Path.Combine(_dir, "NordeLix"), "*.log").Select(File.ReadAllText));

    // Export → the export window (folder name, log location as its folder picker sets it, target) → Next → the login window's boxes → Sign in.
    private async Task Export(MainWindow w, string mailbox, string target = "rbtnPrimary", string secret = null)
    {
        await Click(w, "Export");
        var export = await Owned<ExportWindow>(w);
        // Waits until the PST tree shows its single root, meaning the file has loaded.
        await Until(() => export.GetLogicalDescendants().OfType<TreeView>().Single().ItemCount == 1);
        export.FindControl<TextBox>("FolderNameText")!.Text = _folder;
        // Found as the only read-only TextBox; Single throws if the window has none or more than
        // one.
        export.GetLogicalDescendants().OfType<TextBox>().Single(t => t.IsReadOnly).Text = _dir;
        export.FindControl<RadioButton>(target)!.IsChecked = true;
        await Click(export, "Next");
        var login = await Owned<MicrosoftLoginWindow>(export);
        // A null secret means the fixture's valid one; the username is fixed, and only the target
        // mailbox changes per call.
        foreach (var (box, text) in new[] { ("TenantIdText", _m365.TenantId), ("ClientIdText", _m365.ClientId), ("ClientSecretText", secret ?? _m365.ClientSecret),
            ("UsernameText", "alice@contoso.example"), ("TargetMailboxText", mailbox) })
            login.FindControl<TextBox>(box)!.Text = text;
        // Returns right after pressing Sign in, without waiting for the migration.
        Press(login.FindControl<Button>("SignInButton")!);
    }

    [AvaloniaFact]
    public async Task ExportButtonMovesMailContactsCalendarTasksNotesToThePrimaryMailbox_AndAnIncrementalRerunAddsNothing()
    {
        // Start gets the sample PST written into _dir.
        var (w, _, _) = await Start(PstWriter.Write(_dir));
        await Export(w, "alice@contoso.example");
        Assert.Equal(Done, await Answer(w));

        var box = _m365.Store.FindMailbox("alice@contoso.example");
        // Mail, calendar, tasks and notes land under the import folder, while contacts are checked
        // in the mailbox's own Contacts folder.
        var imported = Child(box.Root, _folder);
        var inbox = Child(imported, "Inbox");
        var report = inbox.Items.Single(i => i.Subject == "Quarterly report");
        Assert.True(report.IsRead);
        // Converted to UTC before comparing with the sample's UTC delivery time.
        Assert.Equal(new DateTime(2024, 3, 4, 8, 30, 0), report.Received?.ToUniversalTime());
        Assert.Equal(new[] { "report.txt", "chart.png" }, report.Attachments.Select(a => a.Name));
        // The second attachment is the sample's 5000 generated bytes, checked after base64
        // decoding.
        Assert.Equal(5000, Convert.FromBase64String(report.Attachments[1].ContentBase64).Length);
        Assert.False(inbox.Items.Single(i => i.Subject == "Lunch on Friday").IsRead);
        Assert.Equal("Project plan", Child(inbox, "Projects").Items.Single().Subject);
        Assert.Single(Child(imported, "Sent Items").Items);
        Assert.Contains(Child(box.Root, "Contacts").Items, c => c.DisplayName == "Ann Archer");
        Assert.Equal(new[] { "Dentist", "Review", "Team meeting" }, Child(imported, "Calendar").Items.Select(i => i.Subject).Order());
        Assert.Equal(2, Child(imported, "Tasks").Items.Count);
        Assert.Equal("Shopping list", Child(imported, "Notes").Items.Single().Subject);
        Assert.Contains("Migrated message 'Quarterly report'", Log());

        // A second run over the same PST must leave the item count unchanged and record skips in
        // the log.
        int inMailbox = Count(box.Root);
        await Export(w, "alice@contoso.example");
        Assert.Equal(Done, await Answer(w));
        Assert.Equal(inMailbox, Count(box.Root));
        Assert.Contains("Skipped (already migrated)", Log());
        w.Close();
    }

    [AvaloniaFact]
    public async Task ArchiveAndGroupTargetsGetTheMailWithItsImportanceAndDates_AndAppointmentsTheirCategories()
    {
        var (w, _, _) = await Start(PstWriter.Write(_dir));
        await Export(w, "alice@contoso.example", "rbtnArchive");
        Assert.Equal(Done, await Answer(w));
        await Export(w, "sales@contoso.example", "rbtnGroup");
        Assert.Equal(Done, await Answer(w));
        // Flattens a folder tree, so the checks below don't depend on where in the target the
        // items were filed.
        IEnumerable<Item> Items(Folder f) => f.Items.Concat(f.Children.SelectMany(Items));
        // One user's archive and a group mailbox, each filled by one of the two exports above.
        foreach (var box in new[] { _m365.Store.FindMailbox("alice@contoso.example", archive: true), _m365.Store.FindMailbox("sales@contoso.example") })
        {
            var report = Items(box.Root).Single(i => i.Subject == "Quarterly report");
            // The sample mail has importance 2, which must arrive as High.
            Assert.Equal("High", report.Importance);
            Assert.Equal(new DateTime(2024, 3, 4, 8, 30, 0), report.Received?.ToUniversalTime());
            Assert.Equal(new[] { "Work" }, Items(box.Root).Single(i => i.Subject == "Team meeting").Categories);
        }
        w.Close();
    }

    [AvaloniaFact]
    public async Task WrongSecretUnknownMailboxAndMissingArchiveEndWithTheReason()
    {
        var pst = PstWriter.Write(_dir, p => p.AddFolder("Inbox").AddMails(2));
        var (w, _, _) = await Start(pst);
        // Two failing sign-ins; each ends in the same generic message while the log carries the
        // specific reason.
        foreach (var (mailbox, secret, reason) in new[] { ("alice@contoso.example", "wrong", "Invalid client secret"), ("nobody@contoso.example", null, "'nobody@contoso.example' was not found") })
        {
            await Export(w, mailbox, secret: secret);
            Assert.Equal("Microsoft login failed.", await Answer(w));
            Assert.Contains(reason, Log());
            // Backs out of the failed attempt before the next Export.
            await Click(w, "Cancel");
        }
        // Archive target for a mailbox whose archive can't be opened; the reason must show both in
        // the message and in the log.
        await Export(w, "bob@contoso.example", "rbtnArchive");
        Assert.Contains("archive mailbox of 'bob@contoso.example' could not be opened", await Answer(w));
        Assert.Contains("archive mailbox of 'bob@contoso.example' could not be opened", Log());
        // The PST no longer readable when the export window opens.
        File.WriteAllText(pst, "not a pst");
        await Click(w, "Export");
        Assert.StartsWith("Failed to load PST file: ", await Answer(w));
        w.Close();
    }

    [AvaloniaFact]
    public async Task DemoMovesAtMostTwentyItemsAFolder()
    {
        // 25 mails in one folder; the demo cap of 20 per folder must cut off the last 5.
        var (w, _, _) = await Start(PstWriter.Write(_dir, p => p.AddFolder("Inbox").AddMails(25)));
        await Export(w, "alice@contoso.example");
        Assert.Equal(Done, await Answer(w));
        Assert.Equal(20, Child(_m365.Store.FindMailbox("alice@contoso.example").Root, _folder, "Inbox").Items.Count);
        w.Close();
    }

    [AvaloniaFact]
    public async Task CancelInTheProgressWindowStopsTheRun()
    {
        // Ten folders of 20 mails make 200 items in all, so the run lasts long enough to cancel
        // part-way.
        var (w, _, _) = await Start(PstWriter.Write(_dir, p => { for (var i = 0; i < 10; i++) p.AddFolder("Mail " + i).AddMails(20); }));
        await Export(w, "alice@contoso.example");
        var progress = await Owned<ProgressWindow>(w);
        var box = _m365.Store.FindMailbox("alice@contoso.example");
        // Waits until the import folder exists and holds at least one item, so the cancel hits a
        // run that is already moving data.
        await Until(() => box.Root.Children.Any(c => c.DisplayName == _folder) && Count(Child(box.Root, _folder)) > 0);
        Press(progress.FindControl<Button>("CancelButton")!);
        // First comes a confirmation prompt, then the cancelled notice.
        Assert.Equal("Do you want to stop the migration?", await Answer(w));
        Assert.Equal("Process cancelled by user.", await Answer(w));
        Assert.Contains("Migration cancelled by user.", Log());
        await Task.Delay(1000); // a batch already sent may still land
        var moved = Count(Child(box.Root, _folder));
        // At least one item moved, and fewer than all 200.
        Assert.InRange(moved, 1, 199);
        // A second wait with no change in the count shows the run has really stopped.
        await Task.Delay(1000);
        Assert.Equal(moved, Count(Child(box.Root, _folder)));
        w.Close();
    }
}
