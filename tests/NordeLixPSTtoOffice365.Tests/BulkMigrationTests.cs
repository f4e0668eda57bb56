using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GarbeRen;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using M365StandIn;
using NordeLixPSTtoOffice365.Tests.TestSupport;
using static NordeLixPSTtoOffice365.Tests.TestSupport.StandInFixture;
using static NordeLixPSTtoOffice365.Tests.TestSupport.Ui;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests;

// Bulk jobs as BulkMigrationWindow hands them to BulkProgressWindow, which is then driven through its own buttons.
[Collection("StandIn")]
public class BulkMigrationTests : IDisposable
{
    private readonly StandInFixture _m365;
    private readonly string _dir = Directory.CreateTempSubdirectory("bulk-").FullName;
    public BulkMigrationTests(StandInFixture m365) => _m365 = m365;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private BulkMigrationInfo Job(string user, MailboxType type, string folder, Action<PstWriter> fill = null)
    {
        var path = Path.Combine(_dir, $"{Guid.NewGuid():N}.pst");
        if (fill == null) PstWriter.WriteSample(path);
        else { var w = new PstWriter("Test"); fill(w); w.Save(path); }
        return new BulkMigrationInfo { PstFilePath = path, UserName = user, SelectedMailboxType = type, SubFolderName = folder, Server = "outlook.office365.com" };
    }

    private async Task<(BulkProgressWindow, BulkProgressViewModel)> Start(params BulkMigrationInfo[] jobs)
    {
        App.IsDemo = true; // as always without a licence: Start asks through DemoNotificationWindow
        var credentials = new Credentials { TenantId = _m365.TenantId, ClientId = _m365.ClientId, ClientSecret = _m365.ClientSecret, Username = "alice@contoso.example" };
        var vm = new BulkProgressViewModel(jobs, credentials, _dir);
        var window = new BulkProgressWindow { DataContext = vm };
        window.Show();
        await Click(window, "OK"); // "Ready to start Bulk Migration!"
        Assert.Equal(jobs.Length, vm.ProcessingFiles.Count);
        await Click(window, "Start");
        await Click(window, "Continue in Demo");
        return (window, vm);
    }

    private static async Task Click(Window window, string text)
    {
        Button button = null;
        await Until(() => (button = All(window).SelectMany(w => w.GetLogicalDescendants().OfType<Button>())
            .FirstOrDefault(b => b.IsVisible && (b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text)))) != null);
        Press(button);
    }

    private static IEnumerable<Window> All(Window w) => new[] { w }.Concat(w.OwnedWindows.SelectMany(All));

    [AvaloniaFact]
    public async Task OneRunMovesPstsToAPrimaryMailboxAndAnArchiveWhileAnUnknownMailboxFails()
    {
        var folder = "Bulk " + Guid.NewGuid().ToString("N")[..6];
        var primary = Job("alice@contoso.example", MailboxType.Primary, folder);
        var archive = Job("alice@contoso.example", MailboxType.Archive, folder);
        var unknown = Job("nobody@contoso.example", MailboxType.Archive, folder, w => w.AddFolder("Inbox").AddMails(2));
        var (window, vm) = await Start(primary, archive, unknown);
        await Until(() => vm.ProcessedFiles.Count == 3);
        window.Close();

        PstFileInfo Row(BulkMigrationInfo job) => vm.ProcessedFiles.Single(f => f.FilePath == job.PstFilePath);
        foreach (var job in new[] { primary, archive })
        {
            Assert.Equal(Status.Completed, Row(job).Status);
            Assert.Equal(Row(job).TotalItems, Row(job).ProcessedItems);
            Assert.Contains("Migration completed.", File.ReadAllText(Row(job).LogPath));
        }
        var box = Child(_m365.Store.FindMailbox("alice@contoso.example").Root, folder);
        Assert.Contains(Child(box, "Inbox").Items, i => i.Subject == "Quarterly report");
        Assert.Equal("Project plan", Child(box, "Inbox", "Projects").Items.Single().Subject);
        Assert.Equal(new[] { "Dentist", "Review", "Team meeting" }, Child(box, "Calendar").Items.Select(i => i.Subject).Order());
        Assert.Equal(2, Child(box, "Tasks").Items.Count);
        Assert.Equal("Shopping list", Child(box, "Notes").Items.Single().Subject);

        var archived = Child(_m365.Store.FindMailbox("alice@contoso.example", archive: true).Root, folder);
        Assert.Equal(4, Count(Child(archived, "Inbox")));
        Assert.Equal(3, Child(archived, "Migrated Calendar").Items.Count);
        Assert.Equal(13, Count(archived));

        Assert.Equal(Status.Failed, Row(unknown).Status);
        Assert.False(string.IsNullOrEmpty(Row(unknown).Error));
        Assert.Contains(Row(unknown).Error, File.ReadAllText(Row(unknown).LogPath));
    }

    [AvaloniaFact]
    public async Task StopEndsTheRun()
    {
        var folder = "Stop " + Guid.NewGuid().ToString("N")[..6];
        var job = Job("alice@contoso.example", MailboxType.Primary, folder, w => { for (var i = 0; i < 10; i++) w.AddFolder("Mail " + i).AddMails(20); });
        var (window, vm) = await Start(job);
        await Until(() => vm.ProcessingFiles.Single().ProcessedItems > 0);
        await Click(window, "Stop");
        await Click(window, "Yes");
        await Until(() => vm.ProcessedFiles.Count == 1 && vm.ProcessingFiles.Count == 0 && !vm.IsProcessing);
        window.Close();

        await Until(() => File.ReadAllText(vm.ProcessedFiles[0].LogPath).Contains("Cancelled by user"));
        await Task.Delay(1000);
        var moved = Count(Child(_m365.Store.FindMailbox("alice@contoso.example").Root, folder));
        Assert.InRange(moved, 1, 199);
        await Task.Delay(1000);
        Assert.Equal(moved, Count(Child(_m365.Store.FindMailbox("alice@contoso.example").Root, folder)));
    }
}
