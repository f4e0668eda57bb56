using Aspose.Email.Storage.Pst;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Converters;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using GarbeRen.Views;
using NordeLixPSTtoOffice365.Tests.TestSupport;
using static NordeLixPSTtoOffice365.Tests.TestSupport.Ui;
using TreeksLicensingLibrary2;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests;

public class HistoryAndLicenceTests
{
    // LocalApplicationData is XDG_DATA_HOME only once that folder exists.
    // Two past migrations as the migration code leaves them: tracker folders with what each run moved.
    private static string Migrate(string dir, string email, int success, int skipped, int failed)
    {
        var pst = Path.Combine(dir, email[..email.IndexOf('@')] + ".pst");
        var writer = new PstWriter("History");
        writer.AddFolder("Inbox").AddMails(success + skipped + failed);
        writer.Save(pst);
        using var tracker = new IncrementalHelper(new MigrationInfo { PstFilePath = pst, UserEmail = email, Prefix = "Imported", Mails = true, LogFilePath = dir });
        for (int i = 0; i < success; i++) tracker.MarkAsProcessed($"s{i}", "S");
        for (int i = 0; i < skipped; i++) tracker.MarkAsProcessed($"k{i}", "K");
        for (int i = 0; i < failed; i++) tracker.MarkAsProcessed($"f{i}", "F", "folder-1");
        tracker.MarkAttachmentAsFailed("s0", "graph-1", "0");
        return pst;
    }

    [AvaloniaFact]
    public async Task HistoryListsPastMigrationsAndDeleteRemovesEntryAndFolder()
    {
        var dir = Directory.CreateTempSubdirectory("nordelix-history").FullName;
        var first = Migrate(dir, "adele@contoso.test", 3, 1, 1);
        var second = Migrate(dir, "bob@contoso.test", 2, 0, 0);

        var window = new HistoryWindow();
        window.Show();
        var vm = (HistoryWindowViewModel)window.DataContext!;
        HistoryInfo Entry(string pst) => vm.HistoryCollection.FirstOrDefault(h => h.PstFilePath == pst);
        await Until(() => !vm.IsLoading && !vm.IsPageLoading);
        while (Entry(first) == null && vm.HasMore)
            await vm.LoadMoreHistoryCommand.ExecuteAsync(null);

        var a = Entry(first);
        var b = Entry(second);
        Assert.NotNull(a);
        Assert.NotNull(b);
        Assert.Equal(("adele@contoso.test", 3, 1, 1, 1, 5), (a.UserEmail, a.SuccessCount, a.SkippedCount, a.FailedCount, a.FailedAttachmentCount, a.TotalItems));
        Assert.Equal(("bob@contoso.test", 2, 0, 0, 2), (b.UserEmail, b.SuccessCount, b.SkippedCount, b.FailedCount, b.TotalItems));
        Assert.Equal(dir, a.LogFilePath);
        Assert.NotNull(a.Date);

        await vm.DeleteHistoryCommand.ExecuteAsync(a);
        Assert.Null(Entry(first));
        Assert.False(Directory.Exists(a.DbFolderPath));
        Assert.True(Directory.Exists(b.DbFolderPath));
        window.Close();
    }

    private static void Click(Window w, string button)
    {
        Press(w.FindControl<Button>(button)!);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task OnlineAndOfflineActivationAreRefusedAndTheProgramStaysInDemo()
    {
        var licence = new TreeksLicense("NordeLix PST to Office 365 Migration Tool");
        var online = new ActivateWindow(licence);
        online.Show();
        online.FindControl<TextBox>("KeyText")!.Text = "ABCD-EFGH-IJKL-MNOP";
        Click(online, "ActivateButton");
        await Until(() => online.Result != DialogResult.None);
        Assert.Equal(DialogResult.Error, online.Result);
        Assert.Contains("demo", online.FindControl<TextBlock>("StatusText")!.Text);
        Assert.True(online.IsVisible);

        var file = Path.GetTempFileName();
        File.WriteAllText(file, "<License><Key>ABCD</Key><Expires>2099-12-31</Expires></License>");
        var offline = new OfflineLicenseWindow(licence);
        offline.Show();
        offline.FindControl<TextBox>("FilePathText")!.Text = file;
        Click(offline, "ActivateButton");
        await Until(() => offline.Result != DialogResult.None);
        Assert.Equal(DialogResult.Error, offline.Result);
        Assert.Contains("demo", offline.FindControl<TextBlock>("StatusText")!.Text);
        Assert.False(licence.IsLicensed);
        online.Close();
        offline.Close();
    }

    [Theory]
    [InlineData(Status.Processing, true)]
    [InlineData(Status.Completed, false)]
    public void BulkRowCancelIsEnabledOnlyWhileTheFileWaitsOrRuns(Status status, bool enabled) =>
        Assert.Equal(enabled, new StatusToBooleanConverter().Convert(status, typeof(bool), null, System.Globalization.CultureInfo.InvariantCulture));

    [Fact]
    public void AttachmentSizeShowsWholeKilobytesRoundedUpThenMegabytes()
    {
        var path = Path.Combine(Path.GetTempPath(), $"sizes-{Guid.NewGuid():N}.pst");
        var mail = new PstMail { Subject = "sizes" };
        foreach (var n in new[] { 12 * 1024, 12 * 1024 + 1, 1536 * 1024 })
            mail.Attachments.Add(($"{n}.bin", "application/octet-stream", new byte[n]));
        var writer = new PstWriter("Sizes");
        writer.AddFolder("Inbox").AddMail(mail);
        writer.Save(path);
        using var pst = new PersonalStorage(path);
        IEnumerable<FolderInfo> All(FolderInfo f) => f.GetSubFolders().SelectMany(s => All(s).Prepend(s));
        var inbox = All(pst.RootFolder).First(f => f.DisplayName == "Inbox");
        var message = pst.ExtractMessage(inbox.EnumerateMessages().First().EntryIdString);
        var converter = new MapiAttachmentToSizeConverter();
        Assert.Equal(["12 KB", "13 KB", "1.5 MB"],
            message.Attachments.Select(a => (string)converter.Convert(a, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture)));
    }
}
