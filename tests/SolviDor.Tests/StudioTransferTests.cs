using System.Diagnostics;
using System.Text.Json;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;
using Xunit;

namespace SolviDor.Tests;

/// <summary>The dashboard, the move engine, backups, duplicates, the storage advisor and search, through the Studio's dispatch.</summary>
[Collection("Program")]
public class StudioTransferTests
{
    /// <summary>Local files on "this PC", under the test identity's data folder.</summary>
    private static string Pc(StudioHarness h, params (string Rel, string Text)[] files)
    {
        // Every test's local files sit under one "pc" folder, so each returned root can be
        // combined with the same relative paths that were written.
        var root = Path.Combine(h.Run.Identity.DataFolder, "pc");
        foreach (var (rel, text) in files)
        {
            // Relative paths may hold folders, as in "Photos/trip/b.jpg", and those folders are
            // created before the write.
            var full = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return root;
    }

    /// <summary>
    /// Each posted message is a JSON object; the tests read only its "studio" member, which throws
    /// if a message has none.
    /// </summary>
    private static JsonElement Studio(string posted) => JsonDocument.Parse(posted).RootElement.GetProperty("studio");

    /// <summary>The first message posted after the first <paramref name="after"/> that holds the text.</summary>
    private static string PostAfter(StudioHarness h, int after, string text)
    {
        string? found = null;
        // The lambda assigns found on every poll, so once Eventually sees a match, found holds
        // that message. Skip(after) drops every message posted before the count taken by the
        // caller.
        Assert.True(StudioHarness.Eventually(() => (found = h.Posted.Skip(after).FirstOrDefault(m => m.Contains(text))) is not null), "no new post held " + text);
        return found!;
    }

    /// <summary>
    /// Vault paths use forward slashes; Path.Combine joins them onto the server's folder as given.
    /// </summary>
    private static string Vault(StudioHarness h, string rel) => Path.Combine(h.Server.Folder, rel);

    [Fact]
    public void StagingAndStartingATransferMovesOrCopiesLocalFilesIntoTheVault()
    {
        using var h = new StudioHarness();
        // Four local files are written, but only the Photos folder and notes.txt are staged below,
        // so Docs/c.txt is left for the copy later on.
        var pc = Pc(h, ("Photos/a.jpg", "one"), ("Photos/trip/b.jpg", "two!"), ("notes.txt", "n"), ("Docs/c.txt", "cc"));
        string photos = Path.Combine(pc, "Photos"), notes = Path.Combine(pc, "notes.txt"), c = Path.Combine(pc, "Docs", "c.txt");
        h.Send("stage_transfer", new { source_paths = new[] { photos, notes }, destination_vault_path = "Archive" });
        // total_files counts files, not sources: the Photos folder holds a.jpg and trip/b.jpg, and
        // notes.txt adds one, which gives 3.
        var staged = Studio(h.WaitForPost("\"open_stage\":true")).GetProperty("staged");
        Assert.Equal(3, staged.GetProperty("total_files").GetInt32());

        // A move: the files land under the destination by their layout and the local ones go, with no
        // shortcut as chosen (the host test below sees the default one).
        h.Send("start_transfer", new { source_paths = new[] { photos, notes }, destination_vault_path = "Archive", leave_shortcut = false });
        // reclaimed_bytes is the local size freed by the move: "one" (3) + "two!" (4) + "n" (1) =
        // 8 bytes.
        h.WaitForPost("\"history\":[{\"job_id\"", "\"reclaimed_bytes\":8", "\"shortcuts\":[]");
        // The Photos folder keeps its own name and inner layout under "Archive", while notes.txt
        // lands directly in it.
        Assert.Equal("two!", File.ReadAllText(Vault(h, "Archive/Photos/trip/b.jpg")));
        Assert.Equal("n", File.ReadAllText(Vault(h, "Archive/notes.txt")));
        // The shortcut would be named after the moved source with " - SolviDor.lnk" appended, the
        // same name the host test waits for.
        Assert.False(Directory.Exists(photos) || File.Exists(notes) || File.Exists(photos + " - SolviDor.lnk"), "the moved files or a shortcut were left");

        // A copy keeps the local file and leaves no shortcut.
        h.Send("start_transfer", new { source_paths = new[] { c }, destination_vault_path = "Kept", is_copy = true });
        // The copy is awaited on disk first, then through the history post that marks it as a copy
        // into "Kept".
        Assert.True(StudioHarness.Eventually(() => File.Exists(Vault(h, "Kept/c.txt"))), "the copy did not arrive");
        h.WaitForPost("\"is_copy\":true", "\"destination\":\"Kept\"");
        Assert.True(File.Exists(c));
        Assert.False(File.Exists(c + " - SolviDor.lnk"));
    }

    [Fact]
    public void FilesInAFolderNamedLikeTheDestinationLandInItAndAnOfferedAncestorKeepsTheirPathBelowIt()
    {
        using var h = new StudioHarness();
        var pc = Pc(h, ("Shots/one.jpg", "1"), ("Shots/two.jpg", "22"));
        var files = new[] { Path.Combine(pc, "Shots", "one.jpg"), Path.Combine(pc, "Shots", "two.jpg") };
        // The stage suggests the shared "Shots" folder, the closest ancestor it offers, so the files land directly in "Shots".
        h.Send("stage_transfer", new { source_paths = files, destination_vault_path = "Shots", is_copy = true });
        var staged = Studio(h.WaitForPost("\"open_stage\":true")).GetProperty("staged");
        // ancestor_chain lists the folders the stage offers to keep, nearest first; chain[0] is
        // the "Shots" folder that holds both files.
        var chain = staged.GetProperty("ancestor_chain").EnumerateArray().Select(a => a.GetString()!).ToList();
        Assert.Equal(chain[0], staged.GetProperty("preserve_from").GetString());
        h.Send("start_transfer", new { source_paths = files, destination_vault_path = "Shots", is_copy = true });
        h.WaitForPost("\"destination\":\"Shots\"");
        Assert.Equal("22", File.ReadAllText(Vault(h, "Shots/two.jpg")));

        // An ancestor further up keeps the path below it.
        h.Send("start_transfer", new { source_paths = files, destination_vault_path = "Copies", preserve_from = chain[1], is_copy = true });
        h.WaitForPost("\"destination\":\"Copies\"");
        // Ordering the names makes the check independent of the order in which the file system
        // lists them.
        Assert.Equal(["one.jpg", "two.jpg"], Directory.GetFiles(Vault(h, "Copies/Shots")).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void ATransferTheServerRefusesStaysUnfinishedAndResumes()
    {
        // Without a paid plan the server refuses uploads, so the job is reported as unfinished
        // rather than done.
        using var h = new StudioHarness(paid: false);
        var pc = Pc(h, ("Music/x.mp3", "xx"), ("Music/y.mp3", "yyy"));
        var music = Path.Combine(pc, "Music");
        h.Send("start_transfer", new { source_paths = new[] { music }, destination_vault_path = "Audio" });
        var job = Studio(h.WaitForPost("\"unfinished\":[{")).GetProperty("unfinished")[0];
        Assert.Equal(2, job.GetProperty("total_files").GetInt32());
        // The local file must survive the refused move, since nothing reached the vault.
        Assert.True(File.Exists(Path.Combine(music, "x.mp3")), "a refused upload lost the local file");

        // Setting the plan before resuming lets the same job finish; its id comes from the
        // unfinished entry posted earlier.
        h.Server.SetPlan();
        var before = h.Posted.Count;
        h.Send("resume_unfinished", new { job_id = job.GetProperty("job_id").GetString() });
        PostAfter(h, before, "\"unfinished\":[]");
        // Once resumed, the move completes in full: y.mp3 lands under Audio/Music and the local
        // Music folder is gone.
        Assert.Equal("yyy", File.ReadAllText(Vault(h, "Audio/Music/y.mp3")));
        Assert.False(Directory.Exists(music));
    }

    [Fact]
    public void CreateVaultFolderMakesASanitizedFolderOnTheServer()
    {
        using var h = new StudioHarness();
        // The request holds a ".." segment, a "_SYSTEM" segment and a trailing slash. The
        // assertions expect only "Clients/Acme 2025" to be made and no "_SYSTEM" folder.
        h.Send("create_vault_folder", new { folder_path = "Clients/../_SYSTEM/Acme 2025/" });
        Assert.True(StudioHarness.Eventually(() => Directory.Exists(Vault(h, "Clients/Acme 2025"))), "the folder was not made");
        Assert.False(Directory.Exists(Vault(h, "_SYSTEM")));
    }

    [Fact]
    public void ABackupIsSavedRunAsACopyAndDeleted()
    {
        using var h = new StudioHarness();
        // A folder above the checkout named like the backed-up one would be the ancestor the stage keeps;
        // "Ledger" names none.
        var work = Path.Combine(Pc(h, ("Ledger/plan.txt", "p1"), ("Ledger/.env", "SECRET=1")), "Ledger");
        // The name and destination are empty and the schedule is capitalized. The saved profile
        // comes back with the name "Ledger" taken from the folder, the destination
        // "_Backups/Ledger" and the schedule "weekly".
        h.Send("save_backup", new { name = "", source_path = work, destination_vault_path = "", schedule = "Weekly" });
        var saved = Studio(h.WaitForPost("\"backups\":[{")).GetProperty("backups")[0];
        Assert.Equal(("Ledger", "_Backups/Ledger", "weekly", "Never run"), (saved.GetProperty("name").GetString(), saved.GetProperty("destination_vault_path").GetString(),
            saved.GetProperty("schedule").GetString(), saved.GetProperty("last_status").GetString()));

        var id = saved.GetProperty("id").GetString();
        h.Send("run_backup", new { profile_id = id });
        h.WaitForPost("\"last_status\":\"Completed\"");
        var copied = Directory.GetFiles(Vault(h, "_Backups/Ledger"), "*", SearchOption.AllDirectories);
        // Only plan.txt arrives, so the backup leaves .env out even though it sits in the same
        // folder.
        Assert.Equal(Vault(h, "_Backups/Ledger/plan.txt"), Assert.Single(copied));
        // A backup runs as a copy, so the local source stays in place.
        Assert.True(File.Exists(Path.Combine(work, "plan.txt")), "a backup removed the local file");

        h.Send("delete_backup", new { profile_id = id });
        h.WaitForPost("\"backups\":[]");
    }

    [Fact]
    public void DuplicatesAreScannedAndRemovedToTheTrashOnlyAsConfirmed()
    {
        using var h = new StudioHarness();
        // Two vault files share the same bytes under different names and folders; c.txt has the
        // same length but other content, so it must not join the group.
        h.Server.Write("a/song.mp3", "same bytes");
        h.Server.Write("b/song copy.mp3", "same bytes");
        h.Server.Write("c.txt", "other byte");
        h.Send("scan_duplicates");
        // The scan is done when dupScanning turns false, and the single group it found holds the
        // two matching songs.
        var dup = Studio(h.WaitForPost("\"dupScanning\":false", "\"duplicate_groups\":1")).GetProperty("duplicates");
        Assert.Equal(2, dup.GetProperty("groups")[0].GetProperty("files").GetArrayLength());
        bool Both() => File.Exists(Vault(h, "a/song.mp3")) && File.Exists(Vault(h, "b/song copy.mp3"));

        // Deleting at once needs the word DELETE: without it nothing goes.
        var before = h.Posted.Count;
        // Without the confirming word, delete_now removes nothing: the post that follows still
        // lists the duplicates and both files remain.
        h.Send("remove_duplicates", new { delete_mode = "delete_now" });
        PostAfter(h, before, "\"duplicates\":{");
        Assert.True(Both());

        // keep_by_group maps the group's key to the path to keep. With no delete mode given, the
        // other file goes to the trash, where it keeps its vault path below "_SYSTEM/trash".
        h.Send("remove_duplicates", new { keep_by_group = new Dictionary<string, string> { [dup.GetProperty("groups")[0].GetProperty("key").GetString()!] = "b/song copy.mp3" } });
        h.WaitForPost("\"duplicate_groups\":0");
        Assert.False(File.Exists(Vault(h, "a/song.mp3")));
        Assert.True(File.Exists(Vault(h, "b/song copy.mp3")));
        Assert.True(File.Exists(Vault(h, "_SYSTEM/trash/a/song.mp3")), "the duplicate was not trashed");

        // Two groups under one key each keep a file of their own.
        DuplicateGroupItem Group(string folder) => new() { Files = [new() { Path = folder + "/a.txt" }, new() { Path = folder + "/b.txt" }] };
        // The groups are built without keys, and no choices are passed, so each group keeps its
        // first file and removes the second: x/b.txt and y/b.txt.
        var choices = DuplicateCoordinator.BuildChoices([Group("x"), Group("y")], null);
        Assert.Equal(["x/b.txt", "y/b.txt"], choices.SelectMany(c => c.RemovePaths));
    }

    [Fact]
    public void TheAdvisorListsLargeLocalFilesButNotSmallOnesOrOtherClouds()
    {
        using var h = new StudioHarness();
        var scan = Path.Combine(h.Run.Identity.DataFolder, "advisor-scan");
        void Sized(string rel, long bytes, int daysOld)
        {
            var full = Path.Combine(scan, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // SetLength gives the file its size without writing content, which is enough for a
            // scan that judges by size.
            using (var f = File.Create(full)) f.SetLength(bytes);
            // The write and access times are set to the same age: 200 days marks a file as cold,
            // and 1 day does not.
            File.SetLastWriteTimeUtc(full, DateTime.UtcNow.AddDays(-daysOld));
            File.SetLastAccessTimeUtc(full, DateTime.UtcNow.AddDays(-daysOld));
        }
        Sized("clip.mp4", 6 << 20, 200);
        Sized("setup.zip", 7 << 20, 1);
        // small.mp4 is 1 MiB and is expected to be left out as too small, while the file under the
        // other cloud's folder is left out despite its 8 MiB.
        Sized("small.mp4", 1 << 20, 200);
        Sized("OneDrive/synced.mp4", 8 << 20, 200);
        h.Send("scan_advisor");
        var advisor = Studio(h.WaitForPost("\"advisorScanning\":false", "clip.mp4")).GetProperty("advisor");
        var items = advisor.GetProperty("items").EnumerateArray().ToList();
        // The asserted order puts the 7 MiB installer before the 6 MiB video.
        Assert.Equal(["setup.zip", "clip.mp4"], items.Select(i => i.GetProperty("name").GetString()));
        Assert.Equal(("installers", false), (items[0].GetProperty("category").GetString(), items[0].GetProperty("is_cold").GetBoolean()));
        Assert.Equal(("videos", true), (items[1].GetProperty("category").GetString(), items[1].GetProperty("is_cold").GetBoolean()));
        // Only the two listed files count: 7 MiB + 6 MiB = 13 MiB.
        Assert.Equal(13L << 20, advisor.GetProperty("reclaimable_bytes").GetInt64());
    }

    [Fact]
    public void SearchesFindVaultFilesFromTheServerAndThenFromTheDashboardsIndex()
    {
        using var h = new StudioHarness();
        h.Server.Write("docs/report-q3.txt", "q3");
        // Only one name holds "report", so the server's answer and the dashboard's index (when it is loaded first) agree.
        h.Server.Write("docs/archive/old.txt", "old");
        // Other patches carry the earlier, empty search too: the answer is the first later one with files.
        var before = h.Posted.Count;
        h.Send("search_vault", new { query = "report" });
        string? answer = null;
        // A message counts as the answer only if its "search" object holds a non-empty "files"
        // array, which skips the patches that still carry the earlier empty search.
        Assert.True(StudioHarness.Eventually(() => (answer = h.Posted.Skip(before).FirstOrDefault(m => m.Contains("\"search\":{")
            && Studio(m).TryGetProperty("search", out var s) && s.TryGetProperty("files", out var f) && f.GetArrayLength() > 0)) is not null), "no search answer");
        var search = Studio(answer!).GetProperty("search");
        Assert.Equal(["docs/report-q3.txt"], search.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("path").GetString()));

        // The dashboard loads the vault's listing; the workspace search then runs over it.
        h.Send("studio_init");
        // The analytics prove the listing was loaded: two files, "q3" (2 bytes) + "old" (3 bytes)
        // = 5 bytes.
        h.WaitForPost("\"analytics\":{\"total_files\":2,\"total_bytes\":5");
        // scope_folder "docs" still finds the file in docs/archive, so the scope reaches into
        // nested folders.
        h.Send("workspace_search_vault", new { query = "old", scope_folder = "docs" });
        h.WaitForPost("\"search\":{", "docs/archive/old.txt");
    }

    [Fact]
    public void TheHostsControlLinesOpenTheStudioAndMoveAFolderIntoTheVaultLeavingAShortcut()
    {
        using var server = new TestServer();
        // The host keeps its own program run and server, not a StudioHarness, and is signed in on
        // a paid plan before it starts.
        using var run = new ProgramRun();
        server.SetPlan();
        run.SignIn(server.NewToken());
        var src = Path.Combine(run.Identity.DataFolder, "pc", "Photos");
        Directory.CreateDirectory(Path.Combine(src, "trip"));
        File.WriteAllText(Path.Combine(src, "a.jpg"), "one");
        File.WriteAllText(Path.Combine(src, "trip", "b.jpg"), "two!");
        // The control and state files are temporary files that the host reads and writes; the
        // screenshot goes under the data folder.
        string control = Path.GetTempFileName(), state = Path.GetTempFileName(), shot = Path.Combine(run.Identity.DataFolder, "studio.png");
        var info = new ProcessStartInfo("mono") { UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolviDor.exe"), "--background", "--test-prefix", run.Prefix,
            "--api-base", server.BaseUrl, "--control-file", control, "--state-out", state })
            info.ArgumentList.Add(a);
        ProgramRun.SetStartEnvironment(info);
        using var host = Process.Start(info)!;
        try
        {
            // The host writes its state to the state-out file, and nothing is sent until that
            // shows "connected"; the file's text becomes the failure message.
            Assert.True(StudioHarness.Eventually(() => File.ReadAllText(state).Contains("\"state\":\"connected\"")), File.ReadAllText(state));
            File.AppendAllText(control, "studio dashboard\n");
            Thread.Sleep(2000);
            File.AppendAllText(control, "studio webshot " + shot + "\n");
            Assert.True(StudioHarness.Eventually(() => File.Exists(shot)), "the Studio window did not open");
            // The move command carries the source and the vault destination separated by "|", and
            // leaves out the shortcut flag, so the default shortcut is expected.
            File.AppendAllText(control, "studio move " + src + "|Archive\n");
            Assert.True(StudioHarness.Eventually(() => File.Exists(Path.Combine(server.Folder, "Archive/Photos/trip/b.jpg")) && !Directory.Exists(src)),
                "the folder was not moved: " + File.ReadAllText(state));
            Assert.Equal("one", File.ReadAllText(Path.Combine(server.Folder, "Archive/Photos/a.jpg")));
            Assert.True(StudioHarness.Eventually(() => File.Exists(src + " - SolviDor.lnk")), "the move left no shortcut");
            // "quit" asks the host to exit on its own; it is given 30 seconds.
            File.AppendAllText(control, "quit\n");
            Assert.True(host.WaitForExit(30_000));
        }
        finally
        {
            // The process is killed if it is still running after a failure, and the temporary
            // control and state files are removed either way.
            if (!host.HasExited) host.Kill();
            File.Delete(control);
            File.Delete(state);
        }
    }
}
