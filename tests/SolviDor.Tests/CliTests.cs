/*
 * Runs the program's command-line and MCP modes as child processes against a TestServer, with a
 * new server and ProgramRun in every test. Each call goes through ProgramRun.Process, which gives
 * back the exit code, stdout and stderr, and the tests check the code and the text. Most tests
 * call server.SetPlan and sign in with a token the server issued before they run verbs.
 * UsageErrorsAndSignedOutFail leaves SetPlan out to see the server refuse. The MCP test writes
 * JSON-RPC lines to stdin and matches each answer line to its request.
 */
using Xunit;

namespace SolviDor.Tests;

/// <summary>
/// xUnit runs the classes of one named collection one after another, so this class never runs in
/// parallel with the other Program classes.
/// </summary>
[Collection("Program")]
public class CliTests
{
    /// <summary>
    /// The verb words follow the fixed switches, so Cli(run, server, "ls", "-r") gives ["--cli",
    /// "--test-prefix", prefix, "--api-base", url, "ls", "-r"].
    /// </summary>
    private static string[] Cli(ProgramRun run, TestServer server, params string[] verb) =>
        ["--cli", "--test-prefix", run.Prefix, "--api-base", server.BaseUrl, .. verb];

    [Fact]
    public void AccountAndHelpVerbs()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        server.SetPlan();
        run.SignIn(server.NewToken());
        // Trim drops stderr and trims stdout, so the trailing newline of the version line doesn't
        // break the equality.
        Assert.Equal((0, "zd 3.8.0"), Trim(ProgramRun.Process(null, Cli(run, server, "version"))));
        var help = ProgramRun.Process(null, Cli(run, server, "--help"));
        Assert.Contains("put", help.Out);
        var who = ProgramRun.Process(null, Cli(run, server, "whoami"));
        Assert.Equal(0, who.Code);
        Assert.Contains("user@solvidor.test", who.Out);
        Assert.Contains("\"plan_status\"", ProgramRun.Process(null, Cli(run, server, "status", "--json")).Out);
    }

    [Fact]
    public void FileVerbsWorkOnTheServersFolder()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        server.SetPlan();
        server.Write("docs/old.txt", "old");
        run.SignIn(server.NewToken());
        // The local file sits in the server folder's parent directory and carries the run's
        // prefix, so it is outside what the server serves and unique to this run.
        var local = Path.Combine(server.Folder, "..", run.Prefix + "-local.txt");
        File.WriteAllText(local, "from this pc");
        var outDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), run.Prefix + "-out")).FullName;
        try
        {
            // The trailing slash makes docs/ the target folder, so the file keeps its own name
            // there, as the next line checks.
            Ok(ProgramRun.Process(null, Cli(run, server, "put", local, "docs/")));
            Assert.Equal("from this pc", File.ReadAllText(Path.Combine(server.Folder, "docs", Path.GetFileName(local))));
            var ls = ProgramRun.Process(null, Cli(run, server, "ls", "-r"));
            Assert.Contains("docs/old.txt", ls.Out);
            // Downloading into a folder keeps the remote name, so docs/old.txt arrives as old.txt.
            Ok(ProgramRun.Process(null, Cli(run, server, "get", "docs/old.txt", outDir)));
            Assert.Equal("old", File.ReadAllText(Path.Combine(outDir, "old.txt")));
            // mv has to come before rm because rm targets the new name.
            Ok(ProgramRun.Process(null, Cli(run, server, "mv", "docs/old.txt", "docs/new.txt")));
            Assert.True(File.Exists(Path.Combine(server.Folder, "docs", "new.txt")));
            Ok(ProgramRun.Process(null, Cli(run, server, "rm", "docs/new.txt")));
            Assert.False(File.Exists(Path.Combine(server.Folder, "docs", "new.txt")));
            Ok(ProgramRun.Process(null, Cli(run, server, "mkdir", "made")));
            Assert.True(Directory.Exists(Path.Combine(server.Folder, "made")));
        }
        finally
        {
            // This runs even when an assertion fails, so the local file and the download folder
            // don't outlive the test.
            File.Delete(local);
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        }
    }

    [Fact]
    public void SearchAndBrainAnswerFromTheVault()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        server.SetPlan();
        server.Write("notes/recipe.txt", "lemon cake");
        run.SignIn(server.NewToken());
        Assert.Contains("notes/recipe.txt", ProgramRun.Process(null, Cli(run, server, "search", "recipe")).Out);
        // A search with no hit still exits normally and prints "No matches.".
        Assert.Contains("No matches.", ProgramRun.Process(null, Cli(run, server, "search", "nothing-like-this")).Out);
        var brain = ProgramRun.Process(null, Cli(run, server, "brain", "lemon"));
        Assert.Equal(0, brain.Code);
        Assert.Contains("recipe", brain.Out);
    }

    [Fact]
    public void UsageErrorsAndSignedOutFail()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        // With no sign-in yet, ls fails with exit code 1.
        Assert.Equal(1, ProgramRun.Process(null, Cli(run, server, "ls")).Code);
        run.SignIn(server.NewToken());
        // A verb missing an argument and an unknown verb both give exit code 64. That sets usage
        // errors apart from the code 1 of failed calls.
        Assert.Equal(64, ProgramRun.Process(null, Cli(run, server, "mv", "only-one")).Code);
        Assert.Equal(64, ProgramRun.Process(null, Cli(run, server, "frobnicate")).Code);
        // Signed in but unpaid: the server's refusal is an API failure.
        Assert.Equal(1, ProgramRun.Process(null, Cli(run, server, "ls")).Code);
    }

    [Fact]
    public void McpAnswersEachLineAndRefusesWhenSignedOut()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        string[] mcp = ["--mcp", "--test-prefix", run.Prefix, "--api-base", server.BaseUrl];
        const string init = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}";
        // Signed out, even initialize gets the error code -32000.
        var signedOut = ProgramRun.Process(init + "\n", mcp);
        Assert.Contains("-32000", signedOut.Out);
        // A token the server refuses gets a JSON-RPC error for the request's id.
        run.SignIn("no-such-token");
        var refused = ProgramRun.Process(init + "\n", mcp).Out;
        Assert.Contains("\"id\":1", refused);
        Assert.Contains("-32001", refused);

        server.SetPlan();
        server.Write("a.txt", "alpha");
        run.SignIn(server.NewToken());
        // Four lines go in, but the notification has no id and gets no answer. Three answer lines
        // are expected, and they come in the same order as ids 1, 2 and 3.
        var lines = string.Join("\n", init,
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"read_file\",\"arguments\":{\"path\":\"a.txt\"}}}") + "\n";
        // RemoveEmptyEntries drops the empty piece after the last newline, so it isn't counted as
        // an answer.
        var answers = ProgramRun.Process(lines, mcp).Out.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, answers.Length);
        Assert.Contains("\"id\":1", answers[0]);
        Assert.Contains("read_file", answers[1]);
        Assert.Contains("alpha", answers[2]);
    }

    /// <summary>
    /// The failure message carries stdout and stderr, so a failing verb shows what the program
    /// printed.
    /// </summary>
    private static void Ok((int Code, string Out, string Err) r) => Assert.True(r.Code == 0, r.Out + r.Err);

    private static (int, string) Trim((int Code, string Out, string Err) r) => (r.Code, r.Out.Trim());
}
