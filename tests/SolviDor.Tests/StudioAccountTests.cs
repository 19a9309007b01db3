/*
 * Drives the Studio's dispatch through StudioHarness: Send posts a named action with a payload,
 * and WaitForPost waits until the Studio posts text back. Effects are checked in three places: the
 * test server's state.json, files under the identity's DataFolder, and the engine's storage
 * policy. Steps within a test run in order, because later steps use ids and codes that earlier
 * ones produced. State returns null instead of failing on a missing or half-written file, so
 * polling with Eventually simply retries.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace SolviDor.Tests;

/// <summary>Account, settings, CLI tools, devices, linked accounts, sources, drives and connected clouds, through the Studio's dispatch.</summary>
[Collection("Program")]
public class StudioAccountTests
{
    /// <summary>
    /// One client serves every test for the browser-side requests and Call.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>The stand-in server's saved state (what requests reached it), or null mid-write.</summary>
    private static JsonObject? State(StudioHarness h)
    {
        // The as cast also gives null when the file holds JSON that is not an object.
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(h.Server.Folder, ".server", "state.json"))) as JsonObject; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// The Studio keeps its own settings files under DataFolder/studio.
    /// </summary>
    private static string StudioFile(StudioHarness h, string name) => Path.Combine(h.Run.Identity.DataFolder, "studio", name);

    /// <summary>
    /// found is set inside the polled lambda, so a failed wait reports the file's last content; the
    /// content that matched is returned.
    /// </summary>
    private static string ReadWhen(string path, string text)
    {
        string? found = null;
        Assert.True(StudioHarness.Eventually(() => File.Exists(path) && (found = File.ReadAllText(path)).Contains(text)), path + " never held " + text + ": " + found);
        return found!;
    }

    /// <summary>
    /// Sends a bearer-authorised request with an optional UTF-8 JSON body and blocks on .Result for
    /// the response text.
    /// </summary>
    private static string Call(StudioHarness h, HttpMethod method, string path, string token, string? json = null)
    {
        using var req = new HttpRequestMessage(method, h.Server.BaseUrl + path);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (json is not null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return Http.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void PlanCheckLicenceRefusalsAndSignOutRevoke()
    {
        // paid: false starts without a plan, so the plan check and the license key actions meet
        // refusals.
        using var h = new StudioHarness(paid: false);
        h.Send("check_plan_now");
        h.WaitForPost("No active plan on this account yet");

        h.Send("license_list_keys");
        h.WaitForPost("\"error\":\"Client license keys require Agency admin access.\"");
        h.Send("license_generate_key", new { tier = "pro", client_email = "client@example.com" });
        // Both texts must appear, the refusal feedback and "issuing" back at false.
        h.WaitForPost("\"feedback\":\"Client license keys require Agency admin access.\"", "\"issuing\":false");
        h.Send("license_copy_key", new { key_id = "missing" });
        h.WaitForPost("Could not find that key.");

        // Once the server has a plan, the same check detects it as Pro.
        h.Server.SetPlan();
        h.Send("check_plan_now");
        h.WaitForPost("Active plan detected (Pro). Refreshing your drive.");

        h.Send("revoke_before_signout");
        h.WaitForPost("\"signoutRevokeDone\":true");
        // Passes when any token on the server is marked revoked.
        Assert.True(StudioHarness.Eventually(() => State(h)?["tokens"]?.AsObject().Any(t => t.Value?["revoked"]?.GetValue<bool>() == true) == true), "the device token was not revoked");
    }

    [Fact]
    public void SettingsAreSavedAppliedAndTheCacheCleared()
    {
        using var h = new StudioHarness();
        h.Send("update_storage_settings", new { min_free_space_gb = 30, max_cache_gb = 12, bandwidth_limit = "unlimited", stream_guard_3m = true });
        h.WaitForPost("Saved storage and transfer settings.");
        var saved = ReadWhen(StudioFile(h, "storage-settings.json"), "30");
        Assert.Contains("12", saved);
        // Gigabytes become bytes by a 30-bit shift, e.g. 30 GB is 30 << 30 = 32,212,254,720 bytes.
        Assert.Equal(30L << 30, h.Engine.StoragePolicy.CurrentPolicy.MinFreeSpaceBytes);
        Assert.Equal(12L << 30, h.Engine.StoragePolicy.CurrentPolicy.MaxCacheBytes);

        h.Send("set_ai_engine_pref", new { engine = "codex" });
        h.WaitForPost("\"aiPrefs\":{\"engine\":\"codex\"}");
        ReadWhen(StudioFile(h, "storage-settings.json"), "codex");

        h.Send("rename_drive_display_name", new { display_name = "Team Vault" });
        h.WaitForPost("File Explorer display name set to");
        ReadWhen(StudioFile(h, "storage-settings.json"), "Team Vault");

        var cache = Path.Combine(h.Run.Identity.DataFolder, "cache");
        Directory.CreateDirectory(Path.Combine(cache, "sub"));
        // 2048 one-byte characters plus one byte in a subfolder is 2049 bytes in two files,
        // reported as 2 KB, and both are deleted.
        File.WriteAllText(Path.Combine(cache, "a.bin"), new string('a', 2048));
        File.WriteAllText(Path.Combine(cache, "sub", "b.bin"), "b");
        h.Send("clear_temp_cache");
        h.WaitForPost("Removed 2 temporary cache files (2 KB) from this PC.");
        Assert.Empty(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void CliToolsInstallTheShimsAndTheAgentWorkspace()
    {
        using var h = new StudioHarness();
        h.Send("install_cli_and_skills");
        // The success text must come with feedback_is_error false.
        h.WaitForPost("Installed the zd, solvidor, and solvidor-mcp shims and updated agent skills.", "\"feedback_is_error\":false");
        var bin = Path.Combine(h.Run.Identity.DataFolder, "local-bin");
        // Each shim is a .cmd file that starts the program with its own switch, --cli or --mcp.
        Assert.Contains("--cli", File.ReadAllText(Path.Combine(bin, "zd.cmd")));
        Assert.Contains("--mcp", File.ReadAllText(Path.Combine(bin, "solvidor-mcp.cmd")));
        Assert.True(Directory.EnumerateFiles(Path.Combine(h.Run.Identity.DataFolder, "solvidor-agent"), "*", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public void DevicesRegisterPairActAndDisconnect()
    {
        using var h = new StudioHarness();
        // Starting the engine registers this PC as a node on the server; the first node's id is
        // used for the later actions.
        h.Engine.Start();
        string? nodeId = null;
        Assert.True(StudioHarness.Eventually(() => (nodeId = State(h)?["nodes"]?.AsArray().Select(n => (string?)n?["id"]).FirstOrDefault()) is not null, 60), "the desktop node never registered");
        h.Send("refresh_nodes");
        h.WaitForPost(nodeId!);

        h.Send("create_node_pairing_code", new { label = "Laptop" });
        string? code = null;
        // Takes the code of the newest pairing code on the server, then waits for the Studio to
        // post it.
        Assert.True(StudioHarness.Eventually(() => (code = (string?)State(h)?["pairing_codes"]?.AsArray().LastOrDefault()?["code"]) is not null));
        h.WaitForPost("\"code\":\"" + code);
        h.Send("pair_node", new { phrase = "Tablet" });
        Assert.True(StudioHarness.Eventually(() => State(h)?["pairing_codes"]?.AsArray().Any(p => (string?)p?["label"] == "Tablet") == true));

        h.Send("run_node_action", new { node_id = nodeId, action = "doctor" });
        h.WaitForPost("Queued health check on node.");
        // The doctor action is queued as the first command of the first node.
        Assert.Equal("doctor", (string?)State(h)!["nodes"]![0]!["commands"]![0]!["command_type"]);

        h.Send("rename_device", new { display_name = "Studio PC" });
        h.WaitForPost("\"machineName\":\"Studio PC\"", "Renamed this PC to Studio PC.");

        h.Send("connect_direct_server", new { server_url = "http://127.0.0.1:9/", access_key = "node-key", server_name = "Rack" });
        h.WaitForPost("Connected server Rack.");
        ReadWhen(StudioFile(h, "direct-nodes.json"), "http://127.0.0.1:9");
        h.Send("connect_direct_server", new { server_url = "http://example.com/", access_key = "k" });
        h.WaitForPost("Enter an https:// address");

        h.Send("disconnect_node", new { node_id = nodeId });
        h.WaitForPost("Disconnected paired node.");
        // After disconnecting, the server has no nodes left.
        Assert.Empty(State(h)!["nodes"]!.AsArray());
    }

    [Fact]
    public void LinkedAccountsByKeyAndBrowserHandOffThenRemoved()
    {
        using var h = new StudioHarness();
        h.Engine.Start();
        // Linking waits until the engine has signed in.
        Assert.True(StudioHarness.Eventually(() => h.Engine.Snapshot()?.Email is not null), "the engine never signed in");
        // The server's /test/token issues a device token for a second account, which is then
        // linked as a key.
        var second = JsonNode.Parse(h.Server.Post("/test/token", "{\"email\":\"second@solvidor.test\"}"))!["device_token"]!.ToString();
        h.Send("link_account_key", new { key_text = second, label = "Second" });
        h.WaitForPost("Linked SolviDor account: second@solvidor.test");
        var linked = ReadWhen(Path.Combine(h.Run.Identity.DataFolder, "linked-accounts.json"), "second@solvidor.test");
        var id = (string)JsonNode.Parse(linked)![0]!["Id"]!;

        // A key as short as "short" is rejected.
        h.Send("link_account_key", new { key_text = "short" });
        h.WaitForPost("Enter a valid SolviDor access key.");

        // The browser's part of the hand-off: sign in on the pending page as another account, which redirects to the Studio's loopback.
        h.Send("link_account_browser", new { label = "Browser" });
        string? handoff = null;
        // The pending hand-off appears as a key under "handoffs" in the server state.
        Assert.True(StudioHarness.Eventually(() => (handoff = State(h)?["handoffs"]?.AsObject().Select(kv => kv.Key).FirstOrDefault()) is not null));
        // Requesting the sign-in page with that hand-off and another email finishes the browser
        // side; the Studio then posts the link with its label.
        Assert.Contains("You can close this tab", Http.GetStringAsync(h.Server.BaseUrl + "/auth/google?handoff=" + handoff + "&email=third%40solvidor.test").Result);
        h.WaitForPost("Linked SolviDor account: third@solvidor.test", "\"label\":\"Browser\",\"email\":\"third@solvidor.test\"");

        h.Send("remove_linked_account", new { account_id = id });
        h.WaitForPost("Unlinked secondary account.");
        Assert.DoesNotContain("second@", File.ReadAllText(Path.Combine(h.Run.Identity.DataFolder, "linked-accounts.json")));
        // Unlinking also revokes the second account's token on the server.
        Assert.Equal(true, (bool?)State(h)!["tokens"]![second]!["revoked"]);
    }

    [Fact]
    public void SourcesIndexAbsorbAndNamedDrives()
    {
        using var h = new StudioHarness();
        h.Send("toggle_source_index", new { source_id = "cloudstorage:Box", enabled = false });
        // Waits until the connected-sources file holds an array.
        ReadWhen(Path.Combine(h.Run.Identity.DataFolder, "connected", "connected-sources.json"), "[");
        h.Send("rebuild_shadow_index");
        h.WaitForPost("searchable items across connected folders.");

        var old = Path.Combine(h.Run.Identity.DataFolder, "old-cloud");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "notes.txt"), "n");
        h.Send("absorb_source", new { root_path = old, label = "Old Cloud" });
        // Absorbing a local folder stages it under Imported/Old Cloud and asks to open the stage.
        h.WaitForPost("\"open_stage\":true", "Imported/Old Cloud");

        h.Send("add_cloud_drive", new { name = "Projects", quota_gb = 100 });
        h.WaitForPost("Added SolviDor cloud drive");
        var drives = ReadWhen(StudioFile(h, "solvidor-drives.json"), "Projects");
        var driveId = (string)JsonNode.Parse(drives)!.AsArray().First(d => (string?)d!["Name"] == "Projects")!["Id"]!;
        // Adding a drive with a name already in use gives a parityNotice.
        h.Send("add_cloud_drive", new { name = "Projects", quota_gb = 100 });
        h.WaitForPost("\"parityNotice\":\"A drive");
        h.Send("rename_cloud_drive", new { drive_id = driveId, new_name = "Clients" });
        h.WaitForPost("Renamed drive to");
        ReadWhen(StudioFile(h, "solvidor-drives.json"), "Clients");
        h.Send("remove_cloud_drive", new { drive_id = driveId });
        h.WaitForPost("from SolviDor on this PC (cloud files stay untouched).");
        Assert.DoesNotContain("Clients", File.ReadAllText(StudioFile(h, "solvidor-drives.json")));
    }

    [Fact]
    public void ConnectedCloudsBrowseEditImportExportAndDisconnect()
    {
        using var h = new StudioHarness();
        // Starting sign-in leaves a pending entry under cloud_oauth, whose key is the state value
        // the consent page takes.
        h.Send("start_cloud_oauth", new { provider = "Dropbox" });
        // The provider's consent page (the browser's step) completes the pending sign-in, and the Studio sees it by itself.
        string? state = null;
        Assert.True(StudioHarness.Eventually(() => (state = State(h)?["cloud_oauth"]?.AsObject().FirstOrDefault().Key) is not null), "the sign-in never started");
        // The consent request creates the connection; its id begins with conn_, and the Studio
        // posts it without being asked.
        Assert.Contains("conn_", Http.GetStringAsync(h.Server.BaseUrl + "/clouds/oauth?state=" + state).Result);
        var conn = (string)State(h)!["cloud_connections"]![0]!["id"]!;
        h.WaitForPost("Connected dropbox.", "\"cloudConnections\":[{\"id\":\"" + conn + "\",\"provider\":\"dropbox\"");

        h.Server.Write("docs/plan.md", "the plan");
        // Opening the explorer selects the connection, so the cloud_ actions that follow carry no
        // connection id.
        h.Send("cloud_open_explorer", new { connection_id = conn, provider = "dropbox", title = "Dropbox" });
        h.Send("cloud_mkdir", new { name = "Reports" });
        h.WaitForPost("\"id\":\"Reports\",\"name\":\"Reports\",\"kind\":\"folder\"");
        h.Send("cloud_write", new { name = "draft.md", content = "first words" });
        h.WaitForPost("\"id\":\"draft.md\"");
        h.Send("cloud_read", new { item_id = "draft.md" });
        h.WaitForPost("\"content\":\"first words\"");
        // Writing to an item id that does not exist fails with the save error.
        h.Send("cloud_write", new { item_id = "gone.md", content = "lost words" });
        h.WaitForPost("Could not save cloud document.");
        h.Send("cloud_search", new { query = "draft" });
        h.WaitForPost("\"items\":[{\"id\":\"draft.md\"");
        h.Send("cloud_scan");
        h.WaitForPost("\"files\":1");
        h.Send("cloud_rename", new { item_id = "draft.md", new_name = "final.md" });
        h.WaitForPost("\"id\":\"final.md\"");
        // The move is checked through the following list of Reports, where the item's id becomes
        // its path, Reports/final.md.
        h.Send("cloud_move", new { item_id = "final.md", destination_folder_id = "Reports" });
        h.Send("cloud_list", new { folder_id = "Reports", folder_name = "Reports" });
        h.WaitForPost("\"id\":\"Reports/final.md\"");
        h.Send("cloud_import", new { item_id = "Reports/final.md", target_path = "Imported/dropbox" });
        h.WaitForPost("Imported item into SolviDor.");
        // The imported file lands in the server folder under the given target path.
        Assert.Equal("first words", File.ReadAllText(Path.Combine(h.Server.Folder, "Imported", "dropbox", "final.md")));
        h.Send("cloud_export", new { source_path = "docs/plan.md", parent_id = "root" });
        h.WaitForPost("Exported vault file to Dropbox.");
        h.Send("cloud_delete", new { item_id = "Reports/final.md" });
        // Connected-cloud files are kept under .clouds/<connection id>, so deletion is checked
        // there.
        Assert.True(StudioHarness.Eventually(() => !File.Exists(Path.Combine(h.Server.Folder, ".clouds", conn, "Reports", "final.md"))));
        // crumb_index 0 returns to root, where the exported plan.md now appears.
        h.Send("cloud_list", new { folder_id = "root", crumb_index = 0 });
        h.WaitForPost("\"folder_id\":\"root\"", "\"id\":\"plan.md\"");

        h.Send("disconnect_cloud", new { connection_id = conn });
        // Disconnecting removes both the server's connection entry and its folder of files.
        Assert.True(StudioHarness.Eventually(() => State(h)?["cloud_connections"]?.AsArray().Count == 0 && !Directory.Exists(Path.Combine(h.Server.Folder, ".clouds", conn))));
    }
}
