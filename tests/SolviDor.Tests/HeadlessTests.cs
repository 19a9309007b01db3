using System.Text;
using SolviDor.Core.Api;
using Xunit;

namespace SolviDor.Tests;

[Collection("Program")]
public class HeadlessTests
{
    [Fact]
    public void HeadlessSyncPlacesUploadsFollowsAndPauses()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        server.SetPlan();
        server.Write("a.txt", "alpha");
        server.Write("docs/b.txt", "bravo!");
        run.SignIn(server.NewToken());
        var state = Path.GetTempFileName();
        var control = Path.GetTempFileName();
        var drive = Path.Combine(run.Identity.SyncRootFolder, "Primary Drive");
        var headless = Task.Run(() => run.Run(null, "--headless", "--test-prefix", run.Prefix, "--api-base", server.BaseUrl,
            "--state-out", state, "--control-file", control, "--duration", "25"));
        try
        {
            Assert.True(Eventually(() => new FileInfo(Path.Combine(drive, "docs", "b.txt")) is { Exists: true, Length: 6 }));
            Assert.Equal(5, new FileInfo(Path.Combine(drive, "a.txt")).Length);

            File.WriteAllText(Path.Combine(drive, "local.txt"), "written here");
            Assert.True(Eventually(() => File.Exists(Path.Combine(server.Folder, "local.txt"))));

            using (var other = new VaultApiClient(server.BaseUrl, new FixedToken(server.NewToken())))
            {
                var bytes = Encoding.UTF8.GetBytes("from the server");
                Assert.True(other.UploadAsync("remote.txt", new MemoryStream(bytes), bytes.Length, CancellationToken.None).Result.IsOk);
            }
            Assert.True(Eventually(() => File.Exists(Path.Combine(drive, "remote.txt"))));

            File.AppendAllText(control, "pause\n");
            Assert.True(Eventually(() => File.ReadAllText(state).Contains("\"paused\":true")));
            File.AppendAllText(control, "resume\n");
            var (code, output, _) = headless.Result;
            Assert.Equal(0, code);
            Assert.Contains("HEADLESS DONE", output);
        }
        finally
        {
            File.Delete(state);
            File.Delete(control);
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
            var (code, _, _) = run.Run(null, "--headless", "--test-prefix", run.Prefix, "--api-base", server.BaseUrl,
                "--state-out", state, "--duration", "6");
            Assert.Equal(0, code);
            Assert.Contains("no_plan", File.ReadAllText(state));
            Assert.False(File.Exists(Path.Combine(run.Identity.SyncRootFolder, "Primary Drive", "a.txt")));
        }
        finally { File.Delete(state); }
    }

    private static bool Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100; i++)
        {
            try { if (condition()) return true; } catch (IOException) { }
            Thread.Sleep(200);
        }
        return false;
    }
}
