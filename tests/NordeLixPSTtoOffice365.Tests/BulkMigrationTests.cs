/*
 * Drives bulk PST migration through the headless Avalonia UI against the shared StandInFixture,
 * then checks that fixture's mailbox store, the row statuses and the per-row log files. Start
 * walks the whole dialog chain and hands back the main window and the progress view model that the
 * tests poll. Each test instance gets its own temp directory for PSTs and logs and a unique target
 * folder name, so tests sharing the fixture never see each other's items.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GarbeRen;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using GarbeRen.Views;
using NordeLixPSTtoOffice365.Tests.TestSupport;
using static NordeLixPSTtoOffice365.Tests.TestSupport.StandInFixture;
using static NordeLixPSTtoOffice365.Tests.TestSupport.Ui;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests;

// Bulk jobs as a user runs them: the Bulk Migrate button, BulkMigrationWindow, the login window, then BulkProgressWindow's own buttons.
[Collection("StandIn")]
public class BulkMigrationTests : IDisposable
{
    private readonly StandInFixture _m365;
    /// <summary>
    /// Receives the generated PST files and is also typed in as the log location, so the rows' logs
    /// land here too.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bulk-").FullName;
    /// <summary>
    /// Six hex characters of a fresh GUID, so Child(root, _folder) finds only this test's items in
    /// the shared store.
    /// </summary>
    private readonly string _folder = "Bulk " + Guid.NewGuid().ToString("N")[..6];
    public BulkMigrationTests(StandInFixture m365) => _m365 = m365;

    public void Dispose()
    {
        // An IOException is ignored so that a file still held open cannot make cleanup fail the
        // test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    // Rows as the window's file picker adds them, each target typed into its row; log location, Next, sign-in; then OK, Start, Continue in Demo.
    private async Task<(MainWindow, BulkProgressViewModel)> Start(params (string Pst, string User, MailboxType Type)[] rows)
    {
        var (w, _, _) = await Ui.Start(null);
        await Click(w, "Bulk Migrate");
        var bulk = await Owned<BulkMigrationWindow>(w);
        foreach (var row in rows)
            bulk.Jobs.Add(new BulkMigrationInfo { PstFilePath = row.Pst });
        var list = bulk.FindControl<ItemsControl>("JobsList")!;
        // Row containers are realized asynchronously, so this waits for one ComboBox per row
        // before pairing containers with rows by position below.
        await Until(() => list.GetVisualDescendants().OfType<ComboBox>().Count() == rows.Length);
        foreach (var (row, (_, user, type)) in list.GetRealizedContainers().Zip(rows))
        {
            TextBox Box(string watermark) => row.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == watermark);
            (Box("user@domain.com").Text, Box("Optional").Text) = (user, _folder);
            row.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem = type;
        }
        bulk.FindControl<TextBox>("LogPathText")!.Text = _dir;
        await Click(bulk, "Next");
        var login = await Owned<MicrosoftLoginWindow>(bulk);
        foreach (var (box, text) in new[] { ("TenantIdText", _m365.TenantId), ("ClientIdText", _m365.ClientId), ("ClientSecretText", _m365.ClientSecret), ("UsernameText", "alice@contoso.example") })
            login.FindControl<TextBox>(box)!.Text = text;
        Press(login.FindControl<Button>("SignInButton")!);
        var window = await Owned<BulkProgressWindow>(w);
        await Click(window, "OK"); // "Ready to start Bulk Migration!"
        var vm = (BulkProgressViewModel)window.DataContext!;
        // After OK, only up to MaxConcurrency rows are in progress at once; with 21 rows this
        // expects Min(21, MaxConcurrency).
        Assert.Equal(Math.Min(rows.Length, window.MaxConcurrency), vm.ProcessingFiles.Count);
        await Click(window, "Start");
        // Continuing in demo mode is what caps each folder at twenty items, as checked by
        // DemoMovesAtMostTwentyItemsAFolderToAPrimaryMailbox.
        await Click(window, "Continue in Demo");
        return (w, vm);
    }

    [AvaloniaFact]
    public async Task OneRunMovesPstsToAPrimaryMailboxAndAnArchiveWhileAnUnknownMailboxFails()
    {
        var primary = PstWriter.Write(_dir);
        var archive = PstWriter.Write(_dir);
        var unknown = PstWriter.Write(_dir, p => p.AddFolder("Inbox").AddMails(2));
        var (w, vm) = await Start((primary, "alice@contoso.example", MailboxType.Primary), (archive, "alice@contoso.example", MailboxType.Archive),
            (unknown, "nobody@contoso.example", MailboxType.Archive));
        // Three counts rows that ended either way, since the unknown mailbox's row must fail
        // rather than hang.
        await Until(() => vm.ProcessedFiles.Count == 3);
        w.Close();

        PstFileInfo Row(string pst) => vm.ProcessedFiles.Single(f => f.FilePath == pst);
        foreach (var pst in new[] { primary, archive })
        {
            Assert.Equal(Status.Completed, Row(pst).Status);
            Assert.Equal(Row(pst).TotalItems, Row(pst).ProcessedItems);
            Assert.Contains("Migration completed.", File.ReadAllText(Row(pst).LogPath));
        }
        var box = Child(_m365.Store.FindMailbox("alice@contoso.example").Root, _folder);
        Assert.Contains(Child(box, "Inbox").Items, i => i.Subject == "Quarterly report");
        Assert.Equal("Project plan", Child(box, "Inbox", "Projects").Items.Single().Subject);
        Assert.Equal(new[] { "Dentist", "Review", "Team meeting" }, Child(box, "Calendar").Items.Select(i => i.Subject).Order());
        Assert.Equal(2, Child(box, "Tasks").Items.Count);
        Assert.Equal("Shopping list", Child(box, "Notes").Items.Single().Subject);

        var archived = Child(_m365.Store.FindMailbox("alice@contoso.example", archive: true).Root, _folder);
        Assert.Equal(4, Count(Child(archived, "Inbox")));
        // For the archive target, calendar items are expected in "Migrated Calendar" rather than
        // "Calendar".
        Assert.Equal(3, Child(archived, "Migrated Calendar").Items.Count);
        Assert.Equal(13, Count(archived));

        Assert.Equal(Status.Failed, Row(unknown).Status);
        Assert.False(string.IsNullOrEmpty(Row(unknown).Error));
        // The row's error text must also be written to that row's own log file.
        Assert.Contains(Row(unknown).Error, File.ReadAllText(Row(unknown).LogPath));
    }

    [AvaloniaFact]
    public async Task DemoMovesAtMostTwentyItemsAFolderToAPrimaryMailbox()
    {
        // 26 mails go into one folder, and only 20 may arrive because of the demo cap.
        var (w, vm) = await Start((PstWriter.Write(_dir, p => p.AddFolder("Inbox").AddMails(26)), "alice@contoso.example", MailboxType.Primary));
        await Until(() => vm.ProcessedFiles.Count == 1);
        w.Close();
        Assert.Equal(20, Child(_m365.Store.FindMailbox("alice@contoso.example").Root, _folder, "Inbox").Items.Count);
    }

    [AvaloniaFact]
    public async Task ARunOfMoreRowsThanRunAtOnceEndsAfterItsLastRow()
    {
        // The row after the first twenty starts when one of them ends, and outlasts them.
        var rows = Enumerable.Range(0, 21).Select(i => (PstWriter.Write(_dir, p => { for (var f = 0; f < (i == 20 ? 10 : 1); f++) p.AddFolder("Mail " + f).AddMails(i == 20 ? 20 : 1); }),
            "alice@contoso.example", MailboxType.Primary)).ToArray();
        // Rows 0 to 19 each hold one folder with one mail. Row 20 holds ten folders of twenty
        // mails, 200 items, so it is still running after the others end.
        var (w, vm) = await Start(rows);
        // Requiring ProcessedFiles.Count > 0 keeps a not-yet-started run, which also has
        // IsProcessing false, from ending the wait early.
        await Until(() => vm.ProcessedFiles.Count > 0 && !vm.IsProcessing);
        w.Close();
        Assert.Equal(21, vm.ProcessedFiles.Count);
        Assert.Empty(vm.ProcessingFiles);
    }

    [AvaloniaFact]
    public async Task StopEndsTheRun()
    {
        // Ten folders of twenty mails make 200 items, so a run stopped partway leaves between 1
        // and 199 moved.
        var (w, vm) = await Start((PstWriter.Write(_dir, p => { for (var i = 0; i < 10; i++) p.AddFolder("Mail " + i).AddMails(20); }), "alice@contoso.example", MailboxType.Primary));
        // Stopping only after at least one item has moved makes a partial count observable.
        await Until(() => vm.ProcessingFiles.Single().ProcessedItems > 0);
        await Click(w, "Stop");
        await Click(w, "Yes");
        await Until(() => vm.ProcessedFiles.Count == 1 && vm.ProcessingFiles.Count == 0 && !vm.IsProcessing);
        w.Close();

        var row = vm.ProcessedFiles[0];
        await Until(() => File.ReadAllText(row.LogPath).Contains("Cancelled by user"));
        // Counting after one pause and again after another proves that no items keep arriving once
        // the log shows the cancellation.
        await Task.Delay(1000);
        var moved = Count(Child(_m365.Store.FindMailbox("alice@contoso.example").Root, _folder));
        Assert.InRange(moved, 1, 199);
        await Task.Delay(1000);
        Assert.Equal(moved, Count(Child(_m365.Store.FindMailbox("alice@contoso.example").Root, _folder)));
        // A stopped row may be reported as either Canceled or Failed.
        Assert.Contains(row.Status, new[] { Status.Canceled, Status.Failed });
        Assert.DoesNotContain("Migration completed.", File.ReadAllText(row.LogPath));
    }
}
