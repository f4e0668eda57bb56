/*
 * Drives the headless app through its History, Activate, Offline activation, About, Buy and
 * Software guide commands and checks what each window shows. The history test first seeds two past
 * runs by writing a PST and marking items through IncrementalHelper. It then pages the history
 * list until both runs appear, checks their counts and deletes one. The licence test gives a
 * made-up key and a made-up licence file and expects both to be refused with the program left in
 * demo. Where a test needs a system opener it swaps PATH, restoring it in a finally block so later
 * tests see the original.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GarbeRen;
using GarbeRen.Helpers;
using GarbeRen.Helpers.Enums;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using GarbeRen.Views;
using NordeLixPSTtoOffice365.Tests.TestSupport;
using static NordeLixPSTtoOffice365.Tests.TestSupport.Ui;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests;

public class HistoryAndLicenceTests
{
    // LocalApplicationData is XDG_DATA_HOME only once that folder exists.
    // Two past migrations as the migration code leaves them: tracker folders with what each run moved.
    private static string Migrate(string dir, string email, int success, int skipped, int failed)
    {
        // The file is named after the part of the address before '@', so the two users seeded
        // below get separate PSTs in the same folder.
        var pst = Path.Combine(dir, email[..email.IndexOf('@')] + ".pst");
        var writer = new PstWriter("History");
        // The PST holds exactly as many mails as the marks below add up to, so for 3, 1 and 1 the
        // history later reports TotalItems 5.
        writer.AddFolder("Inbox").AddMails(success + skipped + failed);
        writer.Save(pst);
        // LogFilePath is set to dir, which is what the history entry's LogFilePath is compared
        // with; the tracker is disposed when Migrate returns.
        using var tracker = new IncrementalHelper(new MigrationInfo { PstFilePath = pst, UserEmail = email, Prefix = "Imported", Mails = true, LogFilePath = dir });
        for (int i = 0; i < success; i++) tracker.MarkAsProcessed($"s{i}", "S");
        for (int i = 0; i < skipped; i++) tracker.MarkAsProcessed($"k{i}", "K");
        // The keys differ by prefix, so no mark repeats another; failed marks also carry a folder
        // id.
        for (int i = 0; i < failed; i++) tracker.MarkAsProcessed($"f{i}", "F", "folder-1");
        // Each seeded run has one failed attachment, which is why the first entry expects
        // FailedAttachmentCount 1.
        tracker.MarkAttachmentAsFailed("s0", "graph-1", "0");
        return pst;
    }

    [AvaloniaFact]
    public async Task HistoryListsPastMigrationsAndDeleteRemovesEntryAndFolder()
    {
        var dir = Directory.CreateTempSubdirectory("nordelix-history").FullName;
        var first = Migrate(dir, "adele@contoso.test", 3, 1, 1);
        var second = Migrate(dir, "bob@contoso.test", 2, 0, 0);

        var (w, _, _) = await Start(null);
        await Click(w, "History");
        var window = await Owned<HistoryWindow>(w);
        var vm = (HistoryWindowViewModel)window.DataContext!;
        // Returns null while the entry is not among the loaded pages, which the loop below relies
        // on.
        HistoryInfo Entry(string pst) => vm.HistoryCollection.FirstOrDefault(h => h.PstFilePath == pst);
        await Until(() => !vm.IsLoading && !vm.IsPageLoading);
        // History loads in pages, so this keeps asking for more until the first run's entry shows
        // up or HasMore turns false; if the entry never appears, the NotNull checks fail.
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

        // A log the system cannot open (no xdg-open on PATH) ends in a message rather than ending the program.
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH points at a new empty folder, so no opener program can be found.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory("no-open").FullName);
        try
        {
            // The command is not awaited; the outcome is read from the message that Answer
            // returns.
            _ = vm.OpenInFileExplorerCommand.ExecuteAsync(a.LogFilePath);
            Assert.StartsWith("Failed to open", await Answer(w));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        // Deleting one entry must remove its tracker folder, while the other run's folder stays.
        await vm.DeleteHistoryCommand.ExecuteAsync(a);
        Assert.Null(Entry(first));
        Assert.False(Directory.Exists(a.DbFolderPath));
        Assert.True(Directory.Exists(b.DbFolderPath));
        // Loaded again, the list starts over from the newest entry.
        await vm.LoadHistoryData();
        Assert.NotNull(Entry(second));
        w.Close();
    }

    [AvaloniaFact]
    public async Task OnlineAndOfflineActivationFromTheMainWindowAreRefusedAndTheProgramStaysInDemo()
    {
        var (w, _, _) = await Start(null);
        await Click(w, "Activate");
        var online = await Owned<ActivateWindow>(w);
        online.FindControl<TextBox>("KeyText")!.Text = "ABCD-EFGH-IJKL-MNOP";
        Press(online.FindControl<Button>("ActivateButton")!);
        // The dialog sets Result on its own, so the test polls until it leaves None.
        await Until(() => online.Result != DialogResult.None);
        Assert.Equal(DialogResult.Error, online.Result);
        Assert.Contains("demo", online.FindControl<TextBlock>("StatusText")!.Text);
        online.Close();

        var file = Path.GetTempFileName();
        // A hand-made licence file; offline activation is expected to refuse it just as it refused
        // the online key.
        File.WriteAllText(file, "<License><Key>ABCD</Key><Expires>2099-12-31</Expires></License>");
        await Click(w, "Offline activation");
        var offline = await Owned<OfflineLicenseWindow>(w);
        offline.FindControl<TextBox>("FilePathText")!.Text = file;
        Press(offline.FindControl<Button>("ActivateButton")!);
        await Until(() => offline.Result != DialogResult.None);
        Assert.Equal(DialogResult.Error, offline.Result);
        Assert.Contains("demo", offline.FindControl<TextBlock>("StatusText")!.Text);
        offline.Close();
        // Both refusals leave the app in demo and do not ask the main window to exit.
        Assert.True(App.IsDemo && !w.Exit);
        Assert.EndsWith("Demo Mode", w.Title);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AboutShowsTheProductAndVersion_BuyAndSoftwareGuideOpenTheirPages()
    {
        var (w, _, _) = await Start(null);
        await Click(w, "About");
        var about = await Owned<AboutWindow>(w);
        Assert.Equal(("NordeLix PST to Office 365 Migration Tool", "Version 1.0.0.0"), (about.FindControl<TextBlock>("ProductText")!.Text, about.FindControl<TextBlock>("VersionText")!.Text));
        about.Close();

        // What the two links hand to the system to open: xdg-open, here one that writes down its argument.
        var bin = Directory.CreateTempSubdirectory("open").FullName;
        // This script appends its first argument, as one line, to a file named opened in the same
        // folder.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {bin}/opened\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0x1ED);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder goes first on PATH, so this script is found ahead of any system xdg-open.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            await Click(w, "Buy");
            await Click(w, "Software guide");
            // Waits for exactly two recorded lines, one per link.
            await Until(() => File.Exists(bin + "/opened") && File.ReadAllLines(bin + "/opened").Length == 2);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The lines are sorted before comparing because the order in which the two opens land in
        // the file is not fixed; the guide link sorts first.
        Assert.Equal(new[] { "https://www.nordelix.example/pst-to-office-365-migration-tool/how-it-works.php", "https://www.nordelix.example/pst-to-office-365-migration-tool/purchase.php" },
            File.ReadAllLines(bin + "/opened").Order());
        w.Close();
    }
}
