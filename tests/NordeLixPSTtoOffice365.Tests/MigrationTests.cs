using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GarbeRen;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using GarbeRen.Views;
using M365StandIn;
using NordeLixPSTtoOffice365.Tests.TestSupport;
using static NordeLixPSTtoOffice365.Tests.TestSupport.StandInFixture;
using static NordeLixPSTtoOffice365.Tests.TestSupport.Ui;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests;

// One PST migrated as ExportWindow hands it to ProgressWindow: the export window's tree, then ExportProgressViewModel.MigrateAsync.
[Collection("StandIn")]
public class MigrationTests : IDisposable
{
    private readonly StandInFixture _m365;
    private readonly string _dir = Directory.CreateTempSubdirectory("mig-").FullName;
    public MigrationTests(StandInFixture m365)
    {
        _m365 = m365;
        App.IsDemo = true; // no licence: every run is in demo mode, as in the program
    }
    public void Dispose() => Directory.Delete(_dir, true);

    private string NewPst(Action<PstWriter> fill = null)
    {
        var path = Path.Combine(_dir, $"{Guid.NewGuid():N}.pst");
        if (fill == null) PstWriter.WriteSample(path);
        else { var w = new PstWriter("Test"); fill(w); w.Save(path); }
        return path;
    }

    private async Task<ExportProgressViewModel> Export(string pst, string mailbox, MailboxType type, string folder)
    {
        var treeType = typeof(App).Assembly.GetType("GarbeRen.ViewModels.ExportWindowViewModel");
        var tree = Activator.CreateInstance(treeType, new ObservableCollection<string>());
        await (Task)treeType.GetMethod("CreateTreeAsync").Invoke(tree, new object[] { pst });
        var nodes = (ObservableCollection<TreeNode>)treeType.GetProperty("Nodes").GetValue(tree);
        return new ExportProgressViewModel(nodes, _dir, type, folder)
        {
            TenantId = _m365.TenantId, ClientId = _m365.ClientId, ClientSecret = _m365.ClientSecret,
            UserEmail = "alice@contoso.example", TargetMailbox = mailbox, Server = "outlook.office365.com", IsIncrementalChecked = true
        };
    }

    [AvaloniaFact]
    public async Task PrimaryMailboxGetsMailContactsCalendarTasksNotesAndAnIncrementalRerunAddsNothing()
    {
        var pst = NewPst();
        var folder = "Imported " + Guid.NewGuid().ToString("N")[..6];
        var run = await Export(pst, "alice@contoso.example", MailboxType.Primary, folder);
        Assert.Equal(DialogResult.Ok, await run.MigrateAsync(CancellationToken.None));

        var box = _m365.Store.FindMailbox("alice@contoso.example");
        var imported = Child(box.Root, folder);
        var inbox = Child(imported, "Inbox");
        var report = inbox.Items.Single(i => i.Subject == "Quarterly report");
        Assert.True(report.IsRead);
        Assert.Equal(new DateTime(2024, 3, 4, 8, 30, 0), report.Received?.ToUniversalTime());
        Assert.Equal(new[] { "report.txt", "chart.png" }, report.Attachments.Select(a => a.Name));
        Assert.Equal(5000, Convert.FromBase64String(report.Attachments[1].ContentBase64).Length);
        Assert.False(inbox.Items.Single(i => i.Subject == "Lunch on Friday").IsRead);
        Assert.Equal("Project plan", Child(inbox, "Projects").Items.Single().Subject);
        Assert.Single(Child(imported, "Sent Items").Items);
        Assert.Contains(Child(box.Root, "Contacts").Items, c => c.DisplayName == "Ann Archer");
        Assert.Equal(new[] { "Dentist", "Review", "Team meeting" }, Child(imported, "Calendar").Items.Select(i => i.Subject).Order());
        Assert.Equal(2, Child(imported, "Tasks").Items.Count);
        Assert.Equal("Shopping list", Child(imported, "Notes").Items.Single().Subject);
        Assert.Contains("Migrated message 'Quarterly report'", File.ReadAllText(run.LogFilePath));

        int inMailbox = Count(box.Root);
        var rerun = await Export(pst, "alice@contoso.example", MailboxType.Primary, folder);
        Assert.Equal(DialogResult.Ok, await rerun.MigrateAsync(CancellationToken.None));
        Assert.Equal(inMailbox, Count(box.Root));
        Assert.Contains("Skipped (already migrated)", File.ReadAllText(rerun.LogFilePath));
    }

    [AvaloniaFact]
    public async Task ArchiveTargetPutsMailIntoTheArchive()
    {
        var run = await Export(NewPst(), "alice@contoso.example", MailboxType.Archive, "Archived");
        Assert.Equal(DialogResult.Ok, await run.MigrateAsync(CancellationToken.None));
        var archive = _m365.Store.FindMailbox("alice@contoso.example", archive: true);
        Assert.Contains(Child(archive.Root, "Archived", "Inbox").Items, i => i.Subject == "Quarterly report");
    }

    [AvaloniaFact]
    public async Task WrongSecretUnknownMailboxAndMissingArchiveEndWithTheReason()
    {
        var good = new Credentials { TenantId = _m365.TenantId, ClientId = _m365.ClientId, ClientSecret = _m365.ClientSecret, Username = "alice@contoso.example" };
        var wrong = new Credentials { TenantId = good.TenantId, ClientId = good.ClientId, ClientSecret = "wrong", Username = good.Username };
        // Through the export window: Next, then the login window with a wrong secret.
        var treeType = typeof(App).Assembly.GetType("GarbeRen.ViewModels.ExportWindowViewModel");
        var tree = Activator.CreateInstance(treeType, new ObservableCollection<string> { NewPst() });
        await Until(() => ((ObservableCollection<TreeNode>)treeType.GetProperty("Nodes").GetValue(tree)).Count == 1);
        treeType.GetProperty("ArchiveName").SetValue(tree, "Imported");
        treeType.GetProperty("DestinationPath").SetValue(tree, _dir);
        var export = new ExportWindow(null) { DataContext = tree };
        export.Show();
        Press(export.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Next")));
        MicrosoftLoginWindow login = null;
        await Until(() => (login = export.OwnedWindows.OfType<MicrosoftLoginWindow>().FirstOrDefault()) != null);
        foreach (var (box, text) in new[] { ("TenantIdText", wrong.TenantId), ("ClientIdText", wrong.ClientId), ("ClientSecretText", wrong.ClientSecret),
            ("UsernameText", wrong.Username), ("TargetMailboxText", "alice@contoso.example") })
            login.FindControl<TextBox>(box)!.Text = text;
        Press(login.FindControl<Button>("SignInButton"));
        await Until(() => export.OwnedWindows.OfType<MessageBox>().Any(b => b.FindControl<TextBlock>("MessageText")!.Text == "Microsoft login failed."));
        Assert.Contains("Invalid client secret", File.ReadAllText(Directory.GetFiles(Path.Combine(_dir, "NordeLix"), "*.log").Single()));
        export.Close();

        Assert.Contains("'nobody@contoso.example' was not found", await MicrosoftLoginWindow.SignInAsync(good, "nobody@contoso.example", MailboxType.Primary));
        Assert.Null(await MicrosoftLoginWindow.SignInAsync(good, "sales@contoso.example", MailboxType.Group));

        var run = await Export(NewPst(), "bob@contoso.example", MailboxType.Archive, "Archived");
        Assert.Equal(DialogResult.Error, await run.MigrateAsync(CancellationToken.None));
        Assert.Contains("archive mailbox of 'bob@contoso.example' could not be opened", run.ErrorMessage);
        Assert.Contains(run.ErrorMessage, File.ReadAllText(run.LogFilePath));
    }

    [AvaloniaFact]
    public async Task DemoMovesAtMostTwentyItemsAFolder()
    {
        var folder = "Demo " + Guid.NewGuid().ToString("N")[..6];
        var run = await Export(NewPst(w => w.AddFolder("Inbox").AddMails(25)), "alice@contoso.example", MailboxType.Primary, folder);
        Assert.Equal(DialogResult.Ok, await run.MigrateAsync(CancellationToken.None));
        Assert.Equal(20, Child(_m365.Store.FindMailbox("alice@contoso.example").Root, folder, "Inbox").Items.Count);
    }

    [AvaloniaFact]
    public async Task CancelInTheProgressWindowStopsTheRun()
    {
        var folder = "Cancel " + Guid.NewGuid().ToString("N")[..6];
        var run = await Export(NewPst(w => { for (var i = 0; i < 10; i++) w.AddFolder("Mail " + i).AddMails(20); }), "alice@contoso.example", MailboxType.Primary, folder);
        var progress = new ProgressWindow { DataContext = run };
        progress.Show();
        var box = _m365.Store.FindMailbox("alice@contoso.example");
        await Until(() => box.Root.Children.Any(c => c.DisplayName == folder) && Count(Child(box.Root, folder)) > 0);
        Press(progress.FindControl<Button>("CancelButton"));
        MessageBox confirm = null;
        await Until(() => (confirm = progress.OwnedWindows.OfType<MessageBox>().FirstOrDefault()) != null);
        Press(confirm.FindControl<Button>("OkButton"));
        await Until(() => !progress.IsVisible);
        Assert.Equal(DialogResult.Error, progress.Result); // the caller then says "Process cancelled by user."
        Assert.Contains("Migration cancelled by user.", File.ReadAllText(run.LogFilePath));
        var moved = Count(Child(box.Root, folder));
        Assert.InRange(moved, 1, 199);
        await Task.Delay(1000);
        Assert.Equal(moved, Count(Child(box.Root, folder)));
    }
}
