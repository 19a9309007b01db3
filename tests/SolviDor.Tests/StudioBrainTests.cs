/*
 * Drives the Studio's brain commands end to end through StudioHarness: each test opens a harness
 * with three vault files, sends commands the way the page does, and waits for the state patch the
 * service posts back. Some tests also check files the service writes in the vault or the data
 * folder. Open seeds the vault, State reads the Studio's saved JSON, and Sql builds a SQLite
 * database for the recording import. Every class in the "Program" collection runs one at a time
 * under xUnit, never in parallel with the others.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Xunit;

namespace SolviDor.Tests;

/// <summary>The Brain, Ask Brain, Ask SolviDor, provider keys and the local MCP bridge, through the Studio's dispatch.</summary>
[Collection("Program")]
public class StudioBrainTests
{
    /// <summary>
    /// Seeds two files under docs and one under code, so the counts awaited below follow: three
    /// files in all, two in the docs folder.
    /// </summary>
    private static StudioHarness Open()
    {
        var h = new StudioHarness();
        h.Server.Write("docs/alpha.txt", "alpha notes about the orchard");
        h.Server.Write("docs/beta.txt", "beta notes");
        h.Server.Write("code/tool.cs", "class Tool {}");
        return h;
    }

    /// <summary>
    /// Reads from the Studio's own state folder under the data folder, not from the vault; a
    /// missing file throws FileNotFoundException, an IOException, which Eventually treats as not
    /// yet.
    /// </summary>
    private static string State(StudioHarness h, string file) =>
        File.ReadAllText(Path.Combine(h.Run.Identity.DataFolder, "studio", file));

    [Fact]
    public void BrainQueryRulesAndClassifyReachTheServer()
    {
        using var h = Open();
        h.Send("brain_load");
        // Open wrote three files, so the overview must report files 3.
        h.WaitForPost("\"overview\":{", "\"files\":3");
        h.Send("brain_query", new { query = "orchard" });
        // Only alpha.txt mentions the orchard, so the query result has to name it.
        h.WaitForPost("\"queryResult\":{", "docs/alpha.txt");
        h.Send("brain_save_rules", new { folder_rules = new[] { new { prefix = "docs", bucket = "knowledge" } } });
        h.WaitForPost("Folder rules updated.", "\"prefix\":\"docs\"");
        h.Send("brain_save_folder_rule", new { prefix = "code", bucket = "code" });
        // Saving a single folder rule must keep the earlier docs rule, so the awaited patch has to
        // hold both prefixes.
        h.WaitForPost("\"prefix\":\"code\"", "\"prefix\":\"docs\"");
        h.Send("brain_save_advisor_rules", new { text = "Keep invoices." });
        h.WaitForPost("Saved Advisor rules");
        // The advisor rules are written word for word to a markdown file under the vault's _SYSTEM
        // folder.
        Assert.Equal("Keep invoices.", File.ReadAllText(Path.Combine(h.Server.Folder, "_SYSTEM", "advisor-rules.md")));
        // Every top folder already has its rule, so classify suggests nothing; a new folder gets one.
        h.Server.Write("calls/meeting.mp3", "audio");
        h.Send("brain_classify");
        h.WaitForPost("Found 1 suggested folder rules.", "\"prefix\":\"calls\"");
        // With apply set, the same single suggestion becomes a rule whose bucket is the folder's
        // name.
        h.Send("brain_classify", new { apply = true });
        h.WaitForPost("Applied 1 suggested folder rules.", "\"bucket\":\"calls\"");
    }

    [Fact]
    public void WhiteLabelBrainsAreCreatedUpdatedAndDeleted()
    {
        using var h = Open();
        h.Send("brains_create", new { brand_name = "Acme Brain", library_paths = "docs" });
        // The slug comes back lower-cased and hyphenated from the brand name.
        h.WaitForPost("White-label brain created.", "\"slug\":\"acme-brain\"");
        h.Send("brains_test_query", new { brain_slug = "acme-brain", query = "notes" });
        // The test query only covers the docs path, where alpha.txt matches "notes".
        h.WaitForPost("\"brainTestResult\":{", "docs/alpha.txt");
        h.Send("brains_update", new { brain_slug = "acme-brain", brand_name = "Acme Two", library_paths = "code" });
        h.WaitForPost("Updated white-label brain.", "Acme Two");
        h.Send("brains_delete", new { brain_slug = "acme-brain" });
        var last = h.WaitForPost("Brain removed.");
        // After deletion, the last patch that holds the message must not mention the slug
        // anywhere.
        Assert.DoesNotContain("acme-brain", last);
    }

    [Fact]
    public void CorporaAreKeptEmbeddedAndGraphed()
    {
        using var h = Open();
        h.Send("brain_corpus_create", new { name = "Docs", include_paths = new[] { "docs" } });
        var created = h.WaitForPost("Saved ", "\"name\":\"Docs\"");
        // The corpus id is only known from the posted patch, so it is picked out by its corpus_
        // prefix.
        var id = System.Text.RegularExpressions.Regex.Match(created, "corpus_[A-Za-z0-9_-]+").Value;
        h.Send("brain_corpus_embed", new { id, corpus_id = id });
        // The corpus includes only docs, so its two files give two passages.
        h.WaitForPost("Corpus embeddings up to date (2 passages).", "\"embedded_count\":2");
        h.Send("brain_graph_load", new { corpus_id = id, min_edge_weight = 0 });
        var graph = h.WaitForPost("file:docs/alpha.txt", "file:docs/beta.txt");
        // The code file lies outside the include paths and must stay out of the graph, even with a
        // zero minimum edge weight.
        Assert.DoesNotContain("code/tool.cs", graph);
        h.Send("brain_corpus_update", new { id, name = "Docs 2", include_paths = new[] { "docs" } });
        h.WaitForPost("Saved ", "Docs 2");
        h.Send("brain_corpus_delete", new { id });
        // No patch is awaited for the delete; the reindex covers all three vault files, and then
        // the server state is polled until the deleted id is gone.
        h.Send("brain_reindex");
        h.WaitForPost("Knowledge Brain indexed 3 files (3 passages).");
        Assert.True(StudioHarness.Eventually(() => !File.ReadAllText(Path.Combine(h.Server.Folder, ".server", "state.json")).Contains(id)));
    }

    [Fact]
    public void MediaLinksAreSuggestedApprovedAndDeleted()
    {
        using var h = Open();
        h.Server.Write("calls/standup.mp3", "audio");
        h.Server.Write("calls/standup.md", "standup transcript");
        h.Send("brain_media_link_suggest");
        // The mp3 and the md share a base name in one folder, and the single suggestion pairs
        // them.
        h.WaitForPost("Found 1 suggested media-transcript match(es).", "\"transcript_path\":\"calls/standup.md\"");
        h.Send("brain_media_link_approve", new { pairs = new[] { new { media_path = "calls/standup.mp3", transcript_path = "calls/standup.md" } } });
        h.WaitForPost("Approved 1 media-transcript link(s).", "\"mediaLinks\":[{");
        h.Send("brain_media_link_delete", new { media_path = "calls/standup.mp3", transcript_path = "calls/standup.md" });
        // Deleting the link leaves the mp3 counted as unlinked media again.
        h.WaitForPost("\"mediaLinks\":[]", "\"unlinkedMediaCount\":1");
    }

    [Fact]
    public void AskBrainAnswersThroughTheCliAndSavesTheConversation()
    {
        using var h = Open();
        h.Send("brain_chat_ask", new { question = "What about the orchard?" });
        // The answer is saved in the background, so the conversations file is polled until it
        // cites alpha.txt and holds the reply text.
        Assert.True(StudioHarness.Eventually(() => State(h, "brain-conversations.json").Contains("docs/alpha.txt")
            && State(h, "brain-conversations.json").Contains("Read the task")), "no answer was saved: " + State(h, "brain-conversations.json"));
        h.WaitForPost("\"brainChat\":{", "Read the task");
    }

    [Fact]
    public void AskSolviDorRunsATurnThroughTheCli()
    {
        using var h = Open();
        h.Send("ai_send", new { prompt = "Where are my orchard notes?" });
        // As with Ask Brain, the saved conversation is polled until the reply and the cited vault
        // file both appear.
        Assert.True(StudioHarness.Eventually(() => State(h, "ai-conversations.json") is var s && s.Contains("Read the task") && s.Contains("docs/alpha.txt")),
            "no answer was saved: " + State(h, "ai-conversations.json"));
        Assert.Contains("standin-", State(h, "ai-conversations.json"));
    }

    [Fact]
    public void ProviderKeysAreSavedAndCleared()
    {
        using var h = Open();
        // The key is sent with spaces around it; only the has-key flag in the posted state is
        // checked, never the key itself.
        h.Send("save_provider_key", new { provider = "anthropic", key_text = " sk-test " });
        h.WaitForPost("\"has_anthropic_key\":true");
        h.Send("clear_provider_key", new { provider = "anthropic" });
        h.WaitForPost("\"has_anthropic_key\":false");
    }

    /// <summary>
    /// Native SQLite entry points from winsqlite3.dll, the SQLite library that ships with Windows.
    /// </summary>
    [DllImport("winsqlite3.dll")] private static extern int sqlite3_open(byte[] path, out IntPtr db);
    [DllImport("winsqlite3.dll")] private static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr cb, IntPtr arg, IntPtr err);
    [DllImport("winsqlite3.dll")] private static extern int sqlite3_close(IntPtr db);

    private static void Sql(string path, string sql)
    {
        // Path and SQL go in as UTF-8 with an explicit NUL, because the native functions read C
        // strings; each call must return 0, SQLite's OK code, and the finally block closes the
        // handle even when exec fails.
        Assert.Equal(0, sqlite3_open(Encoding.UTF8.GetBytes(path + "\0"), out var db));
        try { Assert.Equal(0, sqlite3_exec(db, Encoding.UTF8.GetBytes(sql + "\0"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)); }
        finally { sqlite3_close(db); }
    }

    [Fact]
    public void RunItBackTranscriptsAreExportedBesideVaultRecordings()
    {
        // The tests run with a home of their own (see the test project): this is not the user's.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".runitback");
        var db = Path.Combine(folder, "runitback.db");
        using var h = Open();
        try
        {
            Directory.CreateDirectory(folder);
            // One audio segment, one speaker and one transcript line that runs from 1000 to 4000
            // ms into that segment.
            Sql(db, "CREATE TABLE audio_segments (id TEXT, start_time TEXT, end_time TEXT);" +
                "CREATE TABLE speakers (id TEXT, name TEXT);" +
                "CREATE TABLE transcripts (id TEXT, audio_segment_id TEXT, start_offset_ms INTEGER, end_offset_ms INTEGER, text TEXT, speaker_id TEXT);" +
                "INSERT INTO audio_segments VALUES ('a1', '2024-03-05T14:07:09Z', '2024-03-05T14:20:00Z');" +
                "INSERT INTO speakers VALUES ('s1', 'Dana');" +
                "INSERT INTO transcripts VALUES ('t1', 'a1', 1000, 4000, 'Hello orchard team', 's1');");
            // The recordings sit in My Drive/calls under the sync root, and each file name carries
            // a start time.
            var drive = Path.Combine(h.Run.Identity.SyncRootFolder, "My Drive", "calls");
            Directory.CreateDirectory(drive);
            File.WriteAllText(Path.Combine(drive, "rec_2024-03-05_14-07-09.m4a"), "audio");
            // Only the first name matches the segment's start time, hence "matched 1 of 2".
            File.WriteAllText(Path.Combine(drive, "rec_2025-01-01_09-00-00.m4a"), "audio");
            h.Send("brain_import_runitback");
            h.WaitForPost("matched 1 of 2 vault recordings, exported 1 new transcript(s).");
            var vtt = File.ReadAllText(Path.Combine(drive, "rec_2024-03-05_14-07-09.vtt"));
            // Cue times are offsets from the segment start: 1000 ms and 4000 ms become
            // 00:00:01.000 and 00:00:04.000.
            Assert.Contains("00:00:01.000 --> 00:00:04.000", vtt);
            // The speaker's name from the speakers table becomes the WebVTT voice tag.
            Assert.Contains("<v Dana>Hello orchard team", vtt);
            // A recording with no matching segment gets no transcript.
            Assert.False(File.Exists(Path.Combine(drive, "rec_2025-01-01_09-00-00.vtt")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void TheMcpBridgeAnswersOnlyWithItsKey()
    {
        using var h = Open();
        var file = Path.Combine(h.Run.Identity.DataFolder, "studio", "mcp-bridge.json");
        // The bridge config is written in the background, so the test waits until it holds a
        // loopback URL before parsing it.
        Assert.True(StudioHarness.Eventually(() => File.Exists(file) && File.ReadAllText(file).Contains("http://127.0.0.1:")));
        using var cfg = JsonDocument.Parse(File.ReadAllText(file));
        var endpoint = cfg.RootElement.GetProperty("endpoint").GetString();
        var key = cfg.RootElement.GetProperty("key").GetString();
        using var http = new HttpClient();
        // Posts a fixed solvidor_status tool call and adds the bridge header only when a key is
        // given; it blocks on Result because the test is synchronous.
        HttpResponseMessage Call(string? withKey)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent("{\"name\":\"solvidor_status\",\"arguments\":{}}", Encoding.UTF8, "application/json"),
            };
            if (withKey != null) req.Headers.Add("X-ZD-Bridge", withKey);
            return http.SendAsync(req).Result;
        }

        var ok = Call(key);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        // Serialize yields the folder as a quoted JSON string with its backslashes escaped, the
        // form it takes inside the response body.
        Assert.Contains(JsonSerializer.Serialize(h.Run.Identity.SyncRootFolder), ok.Content.ReadAsStringAsync().Result);
        // Both a missing header and a key with one extra character must be refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Call(null).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, Call(key + "x").StatusCode);
    }
}
