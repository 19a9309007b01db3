/*
 * Brain-related Studio actions: each handler reads a JSON payload, normalizes its fields, sends a
 * JSON request through the Studio API and records the outcome in the shared _brain* fields. The
 * async handlers share one shape: under _brainLock they set the loading flag and clear the
 * relevant error and notice, call PushBrainPatch, await the server, store the result or a
 * described error, clear loading and push again. Query, demo-plan and advisor-rule actions report
 * failures in _brainError, while white-label brain and client actions use _brainBrainsError.
 * Successful brain changes re-fetch the brain list before loading is cleared. The client handlers
 * also turn the returned key and MCP address into a text setup kit.
 */
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SolviDor.App.Host;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Runs a general brain query: nothing is sent and no state changes when the trimmed query is
    /// empty.
    /// </summary>
    private async Task QueryBrainAsync(JsonElement payload)
    {
        var query = (GetStr(payload, "query") ?? "").Trim();
        if (string.IsNullOrEmpty(query)) return;
        // Mode is lowercased before the comparison, so "Advisor " selects advisor; any other
        // value, including an unknown one, becomes research.
        var modeRaw = (GetStr(payload, "mode") ?? "research").Trim().ToLowerInvariant();
        var mode = modeRaw == "advisor" ? "advisor" : "research";
        var preset = (GetStr(payload, "preset") ?? "").Trim();
        var bucket = (GetStr(payload, "bucket") ?? "").Trim();
        var clientId = (GetStr(payload, "client_id") ?? "").Trim();
        var includePersonal = GetBool(payload, "include_personal", false);
        var includeCode = GetBool(payload, "include_code", false);
        var includeSkills = GetBool(payload, "include_skills", false);
        var includeSystem = GetBool(payload, "include_system", false);
        var deep = GetBool(payload, "deep", false);

        // Optional strings are written only when non-empty and flags only when true, so the body
        // carries only what the caller set; max_sources is always fixed at 12.
        var body = BuildJsonBody(w =>
        {
            w.WriteString("query", query);
            w.WriteString("mode", mode);
            if (!string.IsNullOrEmpty(preset)) w.WriteString("preset", preset);
            if (!string.IsNullOrEmpty(bucket)) w.WriteString("bucket", bucket);
            if (!string.IsNullOrEmpty(clientId)) w.WriteString("client_id", clientId);
            if (includePersonal) w.WriteBoolean("include_personal", true);
            if (includeCode) w.WriteBoolean("include_code", true);
            if (includeSkills) w.WriteBoolean("include_skills", true);
            if (includeSystem) w.WriteBoolean("include_system", true);
            if (deep) w.WriteBoolean("deep", true);
            w.WriteNumber("max_sources", 12);
        });

        // The notice is cleared as well as the error, so a message from an earlier action does not
        // linger while this query runs.
        lock (_brainLock) { _brainLoading = true; _brainError = ""; _brainNotice = ""; }
        PushBrainPatch();

        // Local shadow-index matches (at most 10) are computed before the server call and replace
        // the previous set on every query; with no connected sources the set is empty.
        lock (_parityLock)
        {
            _brainShadowMatches = _connectedSources is { } cs
                ? cs.SearchShadowIndex(query, 10)
                : [];
        }

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/query", body, _stop.Token).ConfigureAwait(false);

        lock (_brainLock)
        {
            // A success with a blank body counts as a failure; on failure the previous query
            // result JSON is left in place and only the error changes.
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
            {
                _brainQueryResultJson = result.Value;
                _brainError = "";
            }
            else
            {
                _brainError = DescribeBrainOutcome(result.Outcome);
            }
            _brainLoading = false;
        }
        PushBrainPatch();
    }

    /// <summary>
    /// Reloads the white-label brain list; only the brains error is cleared, because
    /// FetchWhiteLabelBrainsAsync records its own outcome.
    /// </summary>
    private async Task LoadWhiteLabelBrainsAsync()
    {
        lock (_brainLock) { _brainLoading = true; _brainBrainsError = ""; }
        PushBrainPatch();

        await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);

        lock (_brainLock) { _brainLoading = false; }
        PushBrainPatch();
    }

    /// <summary>
    /// Reads a property that may be either a JSON array of strings or one comma-separated string,
    /// and returns the trimmed non-empty entries. A missing property, a non-object payload or any
    /// other value kind yields an empty list. Example with trimSlash: " /docs/, ,notes " splits
    /// into " /docs/", " ", "notes ", trims to "/docs/", "", "notes", strips slashes to "docs", "",
    /// "notes", and returns ["docs", "notes"].
    /// </summary>
    private static List<string> ParseBrainCsvOrArray(JsonElement payload, string prop, bool trimSlash = false)
    {
        var list = new List<string>();
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(prop, out var el))
            return list;
        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                // Non-string array items are skipped rather than converted, so [1, " a "] gives
                // ["a"].
                if (item.ValueKind != JsonValueKind.String) continue;
                var s = (item.GetString() ?? "").Trim();
                if (trimSlash) s = s.Trim('/');
                if (!string.IsNullOrEmpty(s)) list.Add(s);
            }
        }
        else if (el.ValueKind == JsonValueKind.String)
        {
            foreach (var part in (el.GetString() ?? "").Split(','))
            {
                var s = part.Trim();
                if (trimSlash) s = s.Trim('/');
                if (!string.IsNullOrEmpty(s)) list.Add(s);
            }
        }
        return list;
    }

    /// <summary>
    /// Switches the demo plan; a missing plan_id defaults to "agency" and any value is lowercased
    /// before it is sent.
    /// </summary>
    private async Task SwitchDemoPlanAsync(JsonElement payload)
    {
        var planId = (GetStr(payload, "plan_id") ?? "agency").Trim().ToLowerInvariant();
        var body = BuildJsonBody(w => w.WriteString("plan_id", planId));

        lock (_brainLock) { _brainLoading = true; _brainError = ""; _brainNotice = ""; }
        PushBrainPatch();

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "POST", "v1/admin/demo-plan", body, _stop.Token).ConfigureAwait(false);

        // On success the overview and then the brain list are refreshed one after the other, and
        // loading stays true until both finish.
        if (result.IsOk)
        {
            await FetchBrainOverviewAsync().ConfigureAwait(false);
            await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);
            lock (_brainLock)
            {
                _brainNotice = "Updated demo plan view.";
                _brainLoading = false;
            }
        }
        else
        {
            lock (_brainLock)
            {
                _brainError = DescribeBrainOutcome(result.Outcome);
                _brainLoading = false;
            }
        }
        PushBrainPatch();
    }

    /// <summary>
    /// Fetches the advisor rules with a GET and no body; a failure keeps the previously loaded
    /// rules.
    /// </summary>
    private async Task LoadAdvisorRulesAsync()
    {
        lock (_brainLock) { _brainLoading = true; _brainError = ""; }
        PushBrainPatch();

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "GET", "v1/brain/advisor-rules", null, _stop.Token).ConfigureAwait(false);

        lock (_brainLock)
        {
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
                _brainAdvisorRulesJson = result.Value;
            else
                _brainError = DescribeBrainOutcome(result.Outcome);
            _brainLoading = false;
        }
        PushBrainPatch();
    }

    private async Task SaveAdvisorRulesAsync(JsonElement payload)
    {
        // Unlike most fields here the text is not trimmed, and an empty or missing text is still
        // sent.
        var text = GetStr(payload, "text") ?? "";
        var body = BuildJsonBody(w => w.WriteString("text", text));

        lock (_brainLock) { _brainLoading = true; _brainError = ""; _brainNotice = ""; }
        PushBrainPatch();

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "PUT", "v1/brain/advisor-rules", body, _stop.Token).ConfigureAwait(false);

        lock (_brainLock)
        {
            // The PUT response replaces the stored rules JSON; the notice names the file path the
            // rules are saved to.
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
            {
                _brainAdvisorRulesJson = result.Value;
                _brainNotice = "Saved Advisor rules to _SYSTEM/advisor-rules.md.";
            }
            else
            {
                _brainError = DescribeBrainOutcome(result.Outcome);
            }
            _brainLoading = false;
        }
        PushBrainPatch();
    }

    /// <summary>
    /// Creates a white-label brain. The brand comes from brand_name, then name; the slug token
    /// comes from slug, else from the brand. When only a slug is given the brand takes the slug's
    /// value, and the call is dropped without any state change if the brand stays empty or the slug
    /// token is shorter than two characters.
    /// </summary>
    private async Task CreateWhiteLabelBrainAsync(JsonElement payload)
    {
        var brand = (GetStr(payload, "brand_name") ?? GetStr(payload, "name") ?? "").Trim();
        var slug = SlugifyBrainToken(GetStr(payload, "slug") ?? brand);
        if (string.IsNullOrEmpty(brand) && !string.IsNullOrEmpty(slug))
            brand = slug;
        if (string.IsNullOrEmpty(brand) || slug.Length < 2) return;

        // Library paths have leading and trailing slashes stripped, so "/clients/acme/" is sent as
        // "clients/acme"; custom domains are only trimmed.
        var libPaths = ParseBrainCsvOrArray(payload, "library_paths", trimSlash: true);
        var customDomains = ParseBrainCsvOrArray(payload, "custom_domains");
        var tagline = (GetStr(payload, "tagline") ?? "").Trim();
        // Only the exact trimmed value "advisor" selects advisor here; there is no lowercasing, so
        // "Advisor" becomes research.
        var defaultMode = (GetStr(payload, "default_mode") ?? "research").Trim() == "advisor" ? "advisor" : "research";
        var advisorRules = (GetStr(payload, "advisor_rules") ?? "").Trim();

        var body = BuildJsonBody(w =>
        {
            w.WriteString("slug", slug);
            w.WriteString("brand_name", brand);
            w.WriteString("default_mode", defaultMode);
            if (!string.IsNullOrEmpty(tagline)) w.WriteString("tagline", tagline);
            // library_paths is always written, even as an empty array, while tagline,
            // custom_domains and advisor_rules are omitted when empty.
            w.WriteStartArray("library_paths");
            foreach (var p in libPaths) w.WriteStringValue(p);
            w.WriteEndArray();
            if (customDomains.Count > 0)
            {
                w.WriteStartArray("custom_domains");
                foreach (var d in customDomains) w.WriteStringValue(d);
                w.WriteEndArray();
            }
            if (!string.IsNullOrEmpty(advisorRules)) w.WriteString("advisor_rules", advisorRules);
        });

        lock (_brainLock) { _brainLoading = true; _brainBrainsError = ""; _brainNotice = ""; }
        PushBrainPatch();

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "POST", "v1/brains", body, _stop.Token).ConfigureAwait(false);

        if (result.IsOk)
        {
            // The list is refreshed before the notice is set and loading cleared, so the notice
            // appears together with the updated list.
            await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);
            lock (_brainLock)
            {
                _brainNotice = "White-label brain created.";
                _brainLoading = false;
            }
        }
        else
        {
            lock (_brainLock)
            {
                // A plan-required failure also raises the plan-required flag, which this handler
                // never clears; the brains error is set for every failure.
                if (result.Outcome == ApiOutcome.PlanRequired) _brainPlanRequired = true;
                _brainBrainsError = DescribeBrainOutcome(result.Outcome);
                _brainLoading = false;
            }
        }
        PushBrainPatch();
    }

    /// <summary>
    /// Updates an existing brain, identified by brain_slug or slug; both the slug and a brand name
    /// are required, otherwise nothing happens.
    /// </summary>
    private async Task UpdateWhiteLabelBrainAsync(JsonElement payload)
    {
        var slug = (GetStr(payload, "brain_slug") ?? GetStr(payload, "slug") ?? "").Trim();
        var brand = (GetStr(payload, "brand_name") ?? "").Trim();
        if (string.IsNullOrEmpty(slug) || string.IsNullOrEmpty(brand)) return;

        var libPaths = ParseBrainCsvOrArray(payload, "library_paths", trimSlash: true);
        var customDomains = ParseBrainCsvOrArray(payload, "custom_domains");
        var tagline = (GetStr(payload, "tagline") ?? "").Trim();
        var defaultMode = (GetStr(payload, "default_mode") ?? "research").Trim() == "advisor" ? "advisor" : "research";
        var advisorRules = (GetStr(payload, "advisor_rules") ?? "").Trim();

        // Unlike create, every editable field is written even when empty, so tagline, both arrays
        // and advisor_rules are always present in the PATCH body.
        var body = BuildJsonBody(w =>
        {
            w.WriteString("brand_name", brand);
            w.WriteString("tagline", tagline);
            w.WriteString("default_mode", defaultMode);
            w.WriteStartArray("library_paths");
            foreach (var p in libPaths) w.WriteStringValue(p);
            w.WriteEndArray();
            w.WriteStartArray("custom_domains");
            foreach (var d in customDomains) w.WriteStringValue(d);
            w.WriteEndArray();
            w.WriteString("advisor_rules", advisorRules);
        });

        lock (_brainLock) { _brainLoading = true; _brainBrainsError = ""; _brainNotice = ""; }
        PushBrainPatch();

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "PATCH", $"v1/brains/{Uri.EscapeDataString(slug)}", body, _stop.Token).ConfigureAwait(false);

        if (result.IsOk)
        {
            await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);
            lock (_brainLock)
            {
                _brainNotice = "Updated white-label brain.";
                _brainLoading = false;
            }
        }
        else
        {
            lock (_brainLock)
            {
                _brainBrainsError = DescribeBrainOutcome(result.Outcome);
                _brainLoading = false;
            }
        }
        PushBrainPatch();
    }

    private async Task DeleteWhiteLabelBrainAsync(JsonElement payload)
    {
        // The brain is identified by brain_slug, then brain_id, then slug, whichever is present
        // first.
        var slug = (GetStr(payload, "brain_slug") ?? GetStr(payload, "brain_id") ?? GetStr(payload, "slug") ?? "").Trim();
        if (string.IsNullOrEmpty(slug)) return;

        lock (_brainLock) { _brainLoading = true; _brainBrainsError = ""; _brainNotice = ""; }
        PushBrainPatch();

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "DELETE", $"v1/brains/{Uri.EscapeDataString(slug)}", null, _stop.Token).ConfigureAwait(false);

        if (result.IsOk)
        {
            await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);
            lock (_brainLock)
            {
                _brainNotice = "Brain removed.";
                _brainLoading = false;
            }
        }
        else
        {
            lock (_brainLock)
            {
                _brainBrainsError = DescribeBrainOutcome(result.Outcome);
                _brainLoading = false;
            }
        }
        PushBrainPatch();
    }

    /// <summary>
    /// Creates client access for a brain. The client slug token comes from client_slug, slug,
    /// client_id or, failing those, the name, and the name falls back to that token. The call needs
    /// a brain slug and a token of at least two characters.
    /// </summary>
    private async Task CreateBrainClientAsync(JsonElement payload)
    {
        var brainSlug = (GetStr(payload, "brain_slug") ?? GetStr(payload, "brain_id") ?? "").Trim();
        var name = (GetStr(payload, "name") ?? "").Trim();
        var clientSlug = SlugifyBrainToken(GetStr(payload, "client_slug") ?? GetStr(payload, "slug") ?? GetStr(payload, "client_id") ?? name);
        if (string.IsNullOrEmpty(name)) name = clientSlug;
        if (string.IsNullOrEmpty(brainSlug) || clientSlug.Length < 2) return;

        var allowWrite = GetBool(payload, "allow_write", false);
        // The custom domains and brand label are not sent to the server; they are only used for
        // the setup kit and the stored created-client details.
        var customDomains = GetStrArray(payload, "custom_domains");
        var brandLabel = (GetStr(payload, "brand_name") ?? brainSlug).Trim();

        var body = BuildJsonBody(w =>
        {
            w.WriteString("slug", clientSlug);
            w.WriteString("name", name);
            w.WriteBoolean("allow_write", allowWrite);
        });

        lock (_brainLock) { _brainLoading = true; _brainBrainsError = ""; _brainNotice = ""; }
        PushBrainPatch();

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "POST", $"v1/brains/{Uri.EscapeDataString(brainSlug)}/clients", body, _stop.Token).ConfigureAwait(false);

        // Here a success with a blank body is treated as a failure, because the token and MCP
        // address must be read from the response.
        if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
        {
            var displayClientName = name;
            var accessKey = "";
            var mcpUrl = "";

            // The response is read field by field: the client's name, or else its slug, replaces
            // the display name, and token and mcp_url fill the key and address. If parsing throws,
            // the values read so far and the defaults stand, and the kit is still built.
            try
            {
                using var doc = JsonDocument.Parse(result.Value);
                var root = doc.RootElement;
                if (root.TryGetProperty("client", out var cp))
                    displayClientName = GetStr(cp, "name") ?? GetStr(cp, "slug") ?? displayClientName;
                accessKey = GetStr(root, "token") ?? "";
                mcpUrl = GetStr(root, "mcp_url") ?? "";
            }
            catch (JsonException)
            {
            }

            var setupKit = BuildBrainSetupKit(
                brandLabel,
                brainSlug,
                displayClientName,
                clientSlug,
                mcpUrl,
                accessKey,
                customDomains);

            // The created-client fields are overwritten as one group under the lock, so they
            // always describe the same client.
            lock (_brainLock)
            {
                _brainCreatedBrainName = brandLabel;
                _brainCreatedClientName = displayClientName;
                _brainCreatedAccessKey = accessKey;
                _brainCreatedMcpUrl = mcpUrl;
                _brainCreatedAllowWrite = allowWrite;
                _brainCreatedCustomDomains = customDomains;
                _brainCreatedSetupKit = setupKit;
                _brainNotice = "Client access created.";
            }
            // The brain list is refreshed after the notice is set; loading is cleared only after
            // this fetch returns.
            await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);
        }
        else
        {
            lock (_brainLock)
                _brainBrainsError = DescribeBrainOutcome(result.Outcome);
        }

        // Loading is cleared here for both outcomes, which is why neither branch above does it.
        lock (_brainLock) { _brainLoading = false; }
        PushBrainPatch();
    }

    /// <summary>
    /// Issues a new access key for an existing client. Both slugs are required; brand and client
    /// names fall back to the slugs for display.
    /// </summary>
    private async Task MintBrainClientKeyAsync(JsonElement payload)
    {
        var brainSlug = (GetStr(payload, "brain_slug") ?? "").Trim();
        var clientSlug = (GetStr(payload, "client_slug") ?? "").Trim();
        if (string.IsNullOrEmpty(brainSlug) || string.IsNullOrEmpty(clientSlug)) return;

        var brandLabel = (GetStr(payload, "brand_name") ?? brainSlug).Trim();
        var clientName = (GetStr(payload, "client_name") ?? clientSlug).Trim();
        // The MCP address from the payload is only a fallback: a non-empty mcp_url in the response
        // replaces it.
        var mcpUrl = (GetStr(payload, "mcp_url") ?? "").Trim();
        var allowWrite = GetBool(payload, "allow_write", false);
        var customDomains = GetStrArray(payload, "custom_domains");

        var body = BuildJsonBody(w =>
        {
            w.WriteString("label", "Windows Studio");
        });

        lock (_brainLock) { _brainLoading = true; _brainBrainsError = ""; _brainNotice = ""; }
        PushBrainPatch();

        // Both slugs are escaped separately so each stays within its own path segment.
        var path = $"v1/brains/{Uri.EscapeDataString(brainSlug)}/clients/{Uri.EscapeDataString(clientSlug)}/keys";
        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "POST", path, body, _stop.Token).ConfigureAwait(false);

        if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
        {
            var accessKey = "";
            try
            {
                using var doc = JsonDocument.Parse(result.Value);
                accessKey = GetStr(doc.RootElement, "token") ?? "";
                var returnedMcp = GetStr(doc.RootElement, "mcp_url") ?? "";
                if (!string.IsNullOrEmpty(returnedMcp)) mcpUrl = returnedMcp;
            }
            catch (JsonException)
            {
            }

            var setupKit = BuildBrainSetupKit(
                brandLabel,
                brainSlug,
                clientName,
                clientSlug,
                mcpUrl,
                accessKey,
                customDomains);

            lock (_brainLock)
            {
                _brainCreatedBrainName = brandLabel;
                _brainCreatedClientName = clientName;
                _brainCreatedAccessKey = accessKey;
                _brainCreatedMcpUrl = mcpUrl;
                _brainCreatedAllowWrite = allowWrite;
                _brainCreatedCustomDomains = customDomains;
                _brainCreatedSetupKit = setupKit;
                _brainNotice = "Issued new client access key.";
            }
            await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);
        }
        else
        {
            lock (_brainLock) _brainBrainsError = DescribeBrainOutcome(result.Outcome);
        }

        lock (_brainLock) { _brainLoading = false; }
        PushBrainPatch();
    }

    /// <summary>
    /// Sends a test query to one brain, optionally as a given client; it needs a brain slug and a
    /// non-empty query.
    /// </summary>
    private async Task TestWhiteLabelBrainQueryAsync(JsonElement payload)
    {
        var slug = (GetStr(payload, "brain_slug") ?? "").Trim();
        var clientSlug = (GetStr(payload, "client_slug") ?? "").Trim();
        var query = (GetStr(payload, "query") ?? "").Trim();
        // Mode is trimmed but not lowercased, so only the exact value "advisor" selects advisor.
        var modeRaw = (GetStr(payload, "mode") ?? "research").Trim();
        var mode = modeRaw == "advisor" ? "advisor" : "research";
        if (string.IsNullOrEmpty(slug) || string.IsNullOrEmpty(query)) return;

        var body = BuildJsonBody(w =>
        {
            if (!string.IsNullOrEmpty(clientSlug)) w.WriteString("client_slug", clientSlug);
            w.WriteString("query", query);
            w.WriteString("mode", mode);
            // This test query asks for at most 6 sources, half the 12 used by the general query.
            w.WriteNumber("max_sources", 6);
        });

        lock (_brainLock) { _brainLoading = true; _brainBrainsError = ""; }
        PushBrainPatch();

        var result = await _context.Engine.StudioApi.SendStudioJsonAsync(
            "POST", $"v1/brains/{Uri.EscapeDataString(slug)}/query", body, _stop.Token).ConfigureAwait(false);

        lock (_brainLock)
        {
            // A success stores the result in its own field, so it does not replace the general
            // query result.
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
                _brainTestResultJson = result.Value;
            else
                _brainBrainsError = DescribeBrainOutcome(result.Outcome);
            _brainLoading = false;
        }
        PushBrainPatch();
    }

    /// <summary>
    /// Builds the plain-text setup kit shown to the user: the MCP address, the access key, a
    /// ready-to-paste MCP server JSON block, and DNS guidance when custom domains are given.
    /// </summary>
    private static string BuildBrainSetupKit(
        string brandName,
        string brainSlug,
        string clientName,
        string clientSlug,
        string mcpUrl,
        string accessKey,
        List<string>? customDomains)
    {
        // The server entry is keyed by the brain slug, or by the client slug when the brain slug
        // is empty.
        var mcpId = string.IsNullOrEmpty(brainSlug) ? clientSlug : brainSlug;
        using var mcpMs = new System.IO.MemoryStream();
        // The writer sits in its own using block so it is disposed, and its output flushed, before
        // the stream is read; reading the stream inside the block could miss buffered bytes.
        using (var jw = new Utf8JsonWriter(mcpMs, new JsonWriterOptions { Indented = true }))
        {
            // Produces an indented object nested as mcpServers, then the server id, then url and
            // headers, with the key sent as a Bearer Authorization header.
            jw.WriteStartObject();
            jw.WriteStartObject("mcpServers");
            jw.WriteStartObject(mcpId);
            jw.WriteString("url", mcpUrl);
            jw.WriteStartObject("headers");
            jw.WriteString("Authorization", "Bearer " + accessKey);
            jw.WriteEndObject();
            jw.WriteEndObject();
            jw.WriteEndObject();
            jw.WriteEndObject();
        }
        var mcpJson = Encoding.UTF8.GetString(mcpMs.ToArray());

        var sb = new StringBuilder();
        sb.AppendLine($"{brandName} - Client Setup Kit ({clientName})");
        sb.AppendLine();
        sb.AppendLine("1. MCP Server Address:");
        sb.AppendLine(mcpUrl);
        sb.AppendLine();
        sb.AppendLine("2. Client Access Key (keep private):");
        sb.AppendLine(accessKey);
        sb.AppendLine();
        sb.AppendLine("3. Claude Desktop / Cursor MCP JSON:");
        sb.AppendLine(mcpJson);

        // The DNS step is added only for a non-empty domain list, and every domain is named on one
        // line, joined by ", ".
        if (customDomains != null && customDomains.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("4. Custom Domain DNS (CNAME target: brains.mcp-gateway.example):");
            sb.AppendLine($"   Add CNAME for {string.Join(", ", customDomains)} -> brains.mcp-gateway.example");
        }

        return sb.ToString();
    }
}
