/*
 * Handles the Knowledge Brain part of the studio state. It revokes a client's access through the
 * studio API and writes the brain fields held under _brainLock into the patch JSON sent through
 * PushStudioPatch. Payload readers GetStr, GetBool and GetStrArray return null, a fallback or an
 * empty list instead of throwing on missing or mistyped properties. Stored API responses are kept
 * as raw JSON strings, and WriteParsedJsonOrNull re-parses them on every write, turning bad or
 * missing data into null or an empty array.
 */
using System.Text;
using System.Text.Json;
using SolviDor.App.Host;
using SolviDor.Core.Api;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService
{
    /// <summary>
    /// Accepts either the slug or the id key for each side, checking the slug first. If either
    /// value is empty after trimming, nothing is sent and no patch is pushed.
    /// </summary>
    private async Task RevokeBrainClientAsync(JsonElement payload)
    {
        string brainSlug = (GetStr(payload, "brain_slug") ?? GetStr(payload, "brain_id") ?? "").Trim();
        string clientSlug = (GetStr(payload, "client_slug") ?? GetStr(payload, "client_id") ?? "").Trim();
        if (string.IsNullOrEmpty(brainSlug) || string.IsNullOrEmpty(clientSlug)) return;

        // Sets loading and clears the old error and notice before the first push, so the UI shows
        // progress instead of a stale message while the DELETE runs.
        lock (_brainLock)
        {
            _brainLoading = true;
            _brainBrainsError = "";
            _brainNotice = "";
        }
        PushBrainPatch();
        // Both segments are URL-escaped, so a slug containing '/' or spaces stays one path
        // segment. For example, brain 'a b' and client 'x' give v1/brains/a%20b/clients/x.
        string path = "v1/brains/" + Uri.EscapeDataString(brainSlug) + "/clients/" + Uri.EscapeDataString(clientSlug);
        ApiResult<string> r = await _context.Engine.StudioApi.SendStudioJsonAsync("DELETE", path, null, _stop.Token).ConfigureAwait(false);
        if (r.IsOk)
        {
            // The list is refetched before the notice is set, so loading stays true until the
            // refreshed brains are in place.
            await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);
            lock (_brainLock)
            {
                _brainNotice = "Client access revoked.";
                _brainLoading = false;
            }
        }
        else
        {
            lock (_brainLock)
            {
                // On failure the outcome becomes a readable message in brainsError, and the brain
                // list is left as it was.
                _brainBrainsError = DescribeBrainOutcome(r.Outcome);
                _brainLoading = false;
            }
        }
        PushBrainPatch();
    }

    /// <summary>
    /// Every brain push also rewrites the v2 brain, local media, account settings, workspace and
    /// parity sections, so one push carries all of them.
    /// </summary>
    private void PushBrainPatch()
    {
        PushStudioPatch(w =>
        {
            w.WritePropertyName("brain");
            WriteBrain(w);
            WriteBrainV2State(w);
            WriteLocalMediaState(w);
            WriteAccountSettingsState(w);
            WriteWorkspaceState(w);
            WriteParityState(w);
        });
    }

    private void WriteBrain(Utf8JsonWriter w)
    {
        bool loading, planRequired, createAllowWrite;
        string error, notice, overview, classify, brains, brainsErr, queryResult, advisorRules, testResult, createdBrain, createdClient, createdKey, createdMcp, setupKit;
        List<string> createdDomains;
        // Every field is copied inside the lock, including a copy of the domain list. The JSON is
        // then written after the lock is released, from values that belong to one moment.
        lock (_brainLock)
        {
            loading = _brainLoading;
            planRequired = _brainPlanRequired;
            error = _brainError ?? "";
            notice = _brainNotice ?? "";
            overview = _brainOverviewJson;
            classify = _brainClassifyJson;
            brains = _brainBrainsJson;
            brainsErr = _brainBrainsError ?? "";
            queryResult = _brainQueryResultJson;
            advisorRules = _brainAdvisorRulesJson;
            testResult = _brainTestResultJson;
            createdBrain = _brainCreatedBrainName ?? "";
            createdClient = _brainCreatedClientName ?? "";
            createdKey = _brainCreatedAccessKey ?? "";
            createdMcp = _brainCreatedMcpUrl ?? "";
            createAllowWrite = _brainCreatedAllowWrite;
            createdDomains = _brainCreatedCustomDomains != null ? new List<string>(_brainCreatedCustomDomains) : new List<string>();
            setupKit = _brainCreatedSetupKit ?? "";
        }

        w.WriteStartObject();
        w.WriteBoolean("loading", loading);
        w.WriteString("error", error);
        w.WriteString("notice", notice);
        w.WriteString("brainsError", brainsErr);
        w.WriteBoolean("brainsPlanRequired", planRequired);
        w.WritePropertyName("overview");
        WriteParsedJsonOrNull(w, overview, null);
        w.WritePropertyName("classifySuggestions");
        WriteParsedJsonOrNull(w, classify, "suggestions", emptyArrayFallback: true);
        w.WritePropertyName("brains");
        WriteParsedJsonOrNull(w, brains, "brains", emptyArrayFallback: true);
        w.WritePropertyName("queryResult");
        WriteParsedJsonOrNull(w, queryResult, null);
        w.WritePropertyName("advisorRules");
        WriteParsedJsonOrNull(w, advisorRules, null);
        w.WritePropertyName("brainTestResult");
        WriteParsedJsonOrNull(w, testResult, null);
        // lastCreatedKey is written as an object only while an access key is stored. Otherwise it
        // is null and the other created fields are not sent.
        if (!string.IsNullOrEmpty(createdKey))
        {
            w.WriteStartObject("lastCreatedKey");
            w.WriteString("brainName", createdBrain);
            w.WriteString("clientName", createdClient);
            w.WriteString("accessKey", createdKey);
            w.WriteString("mcpUrl", createdMcp);
            w.WriteBoolean("allowWrite", createAllowWrite);
            w.WriteStartArray("customDomains");
            foreach (string dom in createdDomains)
            {
                w.WriteStringValue(dom);
            }
            w.WriteEndArray();
            w.WriteString("setupKit", setupKit);
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("lastCreatedKey");
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// Lowercases the input and keeps only ASCII letters and digits. Each run of other characters
    /// becomes one dash, and because dash starts true, leading separators are dropped. For example,
    /// '  My Brain!! 2 ' becomes 'my-brain-2'. Accented letters count as separators, and null or
    /// all-symbol input gives an empty string.
    /// </summary>
    private static string SlugifyBrainToken(string raw)
    {
        string lower = (raw ?? "").Trim().ToLowerInvariant();
        var sb = new StringBuilder(lower.Length);
        bool dash = true;
        foreach (char ch in lower)
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
            {
                sb.Append(ch);
                dash = false;
            }
            else if (!dash)
            {
                sb.Append('-');
                dash = true;
            }
        }
        string slug = sb.ToString().Trim('-');
        // A slug longer than 40 characters is cut at 40, and any dash left at the cut is removed,
        // so the result can be shorter than 40.
        return slug.Length <= 40 ? slug : slug.Substring(0, 40).TrimEnd('-');
    }

    /// <summary>
    /// With childArrayProperty set, only that array is written from an object root, so
    /// '{"brains":[1]}' with 'brains' writes [1]. Without it, the whole root is written if it is an
    /// object or an array. Blank text, invalid JSON, a scalar root, or a missing or non-array child
    /// all reach the fallback.
    /// </summary>
    private static void WriteParsedJsonOrNull(Utf8JsonWriter w, string? json, string? childArrayProperty, bool emptyArrayFallback = false)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!string.IsNullOrEmpty(childArrayProperty))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty(childArrayProperty, out JsonElement arr)
                        && arr.ValueKind == JsonValueKind.Array)
                    {
                        arr.WriteTo(w);
                        return;
                    }
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.Object || doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    doc.RootElement.WriteTo(w);
                    return;
                }
            }
            catch (JsonException)
            {
            }
        }
        // The empty-array fallback writes list fields as [] rather than null; for example,
        // '{"brains":null}' becomes [].
        if (emptyArrayFallback)
        {
            w.WriteStartArray();
            w.WriteEndArray();
        }
        else
        {
            w.WriteNullValue();
        }
    }

    /// <summary>
    /// The writer is disposed, and so flushed, before the buffer is read; reading the stream inside
    /// the using block could return incomplete JSON.
    /// </summary>
    private static string BuildJsonBody(Action<Utf8JsonWriter> writeFields)
    {
        var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, JsonOpts))
        {
            w.WriteStartObject();
            writeFields(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Any outcome not listed here falls to the generic message.
    /// </summary>
    private static string DescribeBrainOutcome(ApiOutcome outcome)
    {
        switch (outcome)
        {
            case ApiOutcome.NeedsSignIn: return "Session ended. Sign in again.";
            case ApiOutcome.PlanRequired: return "This feature needs an Agency plan.";
            case ApiOutcome.Offline: return "Connection offline. Try again.";
            case ApiOutcome.NotFound: return "Brain item not found.";
            case ApiOutcome.BadRequest: return "Request was rejected. Check your inputs.";
            default: return "Could not reach Knowledge Brain right now.";
        }
    }

    private static string? GetStr(JsonElement obj, string name)
    {
        // Returns null for a non-object element, a missing property, or a non-string value such as
        // a number.
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String)
            return el.GetString();
        return null;
    }

    private static bool GetBool(JsonElement obj, string name, bool fallback)
    {
        // Only real JSON booleans count: the string "true", a number or null all return the
        // fallback.
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement el))
        {
            if (el.ValueKind == JsonValueKind.True) return true;
            if (el.ValueKind == JsonValueKind.False) return false;
        }
        return fallback;
    }

    private static List<string> GetStrArray(JsonElement obj, string name)
    {
        var list = new List<string>();
        // Skips non-string and blank entries, and returns an empty list, never null, when the
        // property is missing or is not an array.
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement arr)
            && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
            {
                if (e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()))
                    list.Add(e.GetString()!);
            }
        }
        return list;
    }
}
