using System.Text;
using SolviDor.Core.Api;
using Xunit;

namespace SolviDor.Tests;

[Collection("Program")]
public class HeadlessTests
{
    [Fact]
    public void HeadlessSyncPlacesUploadsRenamesFollowsAndPauses()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        // A paid plan is set first; without it the run reports no_plan, as the second test shows.
        server.SetPlan();
        server.Write("a.txt", "alpha");
        server.Write("docs/b.txt", "bravo!");
        run.SignIn(server.NewToken());
        var state = Path.GetTempFileName();
        var control = Path.GetTempFileName();
        // Only a name: the stop file is not created until the test wants the run to end.
        var stop = state + ".stop";
        var drive = Path.Combine(run.Identity.SyncRootFolder, "Primary Drive");
        string Local(string path) => Path.Combine(drive, path);
        string Vault(string path) => Path.Combine(server.Folder, path);
        Directory.CreateDirectory(drive);
        // Written before the start so the first scan judges it new; the server then writes its own
        // early.txt after the listing, and the server's text must survive.
        File.WriteAllText(Local("early.txt"), "made here before the start");
        // Run blocks for up to 120 seconds or until the stop file appears, so it goes on a worker
        // task while this thread drives it.
        var headless = Task.Run(() => run.Run(null, "--headless", "--test-prefix", run.Prefix, "--api-base", server.BaseUrl,
            "--state-out", state, "--control-file", control, "--stop-file", stop, "--duration", "120"));
        using var other = new VaultApiClient(server.BaseUrl, new FixedToken(server.NewToken()));
        void WriteElsewhere(string path, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Assert.True(other.UploadAsync(path, new MemoryStream(bytes), bytes.Length, CancellationToken.None).Result.IsOk);
        }
        // Appends one command to the control file and waits until the newest state line shows its
        // effect.
        void Say(string line, string shows)
        {
            File.AppendAllText(control, line + "\n");
            Assert.True(Eventually(() => File.ReadLines(state).Last().Contains(shows)), line);
        }
        try
        {
            // A file the drive gains after the listing is not overwritten by a local file the scan judged new.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Local("a.txt")), 20_000), "listed");
            server.Write("early.txt", "made on the server after the listing");
            Assert.True(Eventually(() => new FileInfo(Local("docs/b.txt")) is { Exists: true, Length: 6 }), "placed");
            // A program's first read of a placeholder waits for its bytes.
            Assert.Equal("alpha", Cat(Local("a.txt")));

            File.WriteAllText(Local("local.txt"), "written here");
            // 300,000 bytes from a fixed seed, compared byte for byte after upload.
            var binary = new byte[300_000];
            new Random(7).NextBytes(binary);
            Directory.CreateDirectory(Local("new"));
            File.WriteAllBytes(Local("new/bin.dat"), binary);
            Assert.True(Eventually(() => File.Exists(Vault("local.txt")) && File.Exists(Vault("new/bin.dat"))
                && File.ReadAllBytes(Vault("new/bin.dat")).SequenceEqual(binary)), "uploaded");
            Assert.Equal("written here", File.ReadAllText(Vault("local.txt")));
            Assert.Equal("made on the server after the listing", File.ReadAllText(Vault("early.txt")));

            // A rename is a move in the vault, not a delete and a new upload.
            var uploaded = File.GetLastWriteTimeUtc(Vault("local.txt"));
            // The one-second gap means a fresh upload would carry a later write time; an equal
            // time shows a move.
            Thread.Sleep(1000);
            File.Move(Local("local.txt"), Local("renamed.txt"));
            Assert.True(Eventually(() => !File.Exists(Vault("local.txt")) && File.Exists(Vault("renamed.txt"))), "renamed");
            Assert.Equal("written here", File.ReadAllText(Vault("renamed.txt")));
            Assert.Equal(uploaded, File.GetLastWriteTimeUtc(Vault("renamed.txt")));

            WriteElsewhere("remote.txt", "from the server");
            Assert.True(Eventually(() => File.Exists(Local("remote.txt"))), "followed");

            // Made while paused on this PC, and one file edited on both sides.
            Assert.Equal("bravo!", Cat(Local("docs/b.txt")));
            Say("pause", "\"paused\":true");
            for (var i = 1; i <= 3; i++) File.WriteAllText(Local($"p{i}.txt"), $"paused {i}");
            File.WriteAllText(Local("docs/b.txt"), "bravo edited on this PC");
            WriteElsewhere("docs/b.txt", "bravo edited on the server");
            // Gives the engine time it would need to upload; p1 still missing on the server proves
            // the pause held.
            Thread.Sleep(1500);
            Assert.False(File.Exists(Vault("p1.txt")), "uploaded while paused");
            Say("resume", "\"paused\":false");
            Assert.True(Eventually(() => Enumerable.Range(1, 3).All(i => File.Exists(Vault($"p{i}.txt")))), "uploaded after resume");
            Assert.All(Enumerable.Range(1, 3), i => Assert.Equal($"paused {i}", File.ReadAllText(Vault($"p{i}.txt"))));
            // The server's edit keeps the name b.txt; the local edit becomes one "b (from this
            // PC…" copy.
            Assert.True(Eventually(() => Directory.GetFiles(Vault("docs"), "b (from this PC*").Length == 1), "conflict copy");
            var copy = Path.GetFileName(Directory.GetFiles(Vault("docs"), "b (from this PC*").Single());
            Assert.Equal("bravo edited on this PC", File.ReadAllText(Vault("docs/" + copy)));
            Assert.Equal("bravo edited on this PC", File.ReadAllText(Local("docs/" + copy)));
            Assert.Equal("bravo edited on the server", File.ReadAllText(Vault("docs/b.txt")));
            Assert.Equal("bravo edited on the server", Cat(Local("docs/b.txt")));

            // After two more seconds exactly one conflict copy may exist on each side, so no
            // copies are repeated.
            Thread.Sleep(2000);
            Assert.Equal(new[] { copy }, Directory.GetFiles(drive, "*(from this PC*", SearchOption.AllDirectories).Select(Path.GetFileName));
            Assert.Equal(new[] { copy }, Directory.GetFiles(server.Folder, "*(from this PC*", SearchOption.AllDirectories).Select(Path.GetFileName));
            File.WriteAllText(stop, "");
            // Result blocks until the run notices the stop file and returns.
            var (code, output, _) = headless.Result;
            Assert.Equal(0, code);
            Assert.Contains("HEADLESS DONE", output);
        }
        finally
        {
            // Written again so a failed assertion still ends the run; the wait is capped at 30
            // seconds.
            File.WriteAllText(stop, "");
            headless.Wait(30_000);
            File.Delete(state);
            File.Delete(control);
            File.Delete(stop);
        }
    }

    [Fact]
    public void UnpaidHeadlessReportsNoPlanAndSyncsNothing()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        server.Write("a.txt", "alpha");
        run.SignIn(server.NewToken());
        var state = Path.GetTempFileName();
        try
        {
            // A six-second run is enough to report the plan state.
            var (code, _, _) = run.Run(null, "--headless", "--test-prefix", run.Prefix, "--api-base", server.BaseUrl,
                "--state-out", state, "--duration", "6");
            Assert.Equal(0, code);
            Assert.Contains("no_plan", File.ReadAllText(state));
            Assert.False(File.Exists(Path.Combine(run.Identity.SyncRootFolder, "Primary Drive", "a.txt")));
        }
        finally { File.Delete(state); }
    }

    /// <summary>Reads a file as another program does: the App's own read of a placeholder whose bytes are not in fails.</summary>
    private static string Cat(string path)
    {
        // An outside program's read, which waits for placeholder bytes where the App's own read
        // fails.
        var info = new System.Diagnostics.ProcessStartInfo("cat") { UseShellExecute = false, RedirectStandardOutput = true };
        info.ArgumentList.Add(path);
        using var cat = System.Diagnostics.Process.Start(info)!;
        var text = cat.StandardOutput.ReadToEnd();
        cat.WaitForExit();
        return text;
    }

    /// <summary>
    /// Twenty seconds here: 100 checks, 200 ms apart.
    /// </summary>
    private static bool Eventually(Func<bool> condition) => StudioHarness.Eventually(condition, 20);
}
