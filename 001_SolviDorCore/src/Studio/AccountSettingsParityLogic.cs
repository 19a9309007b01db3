using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SolviDor.Core.Studio;

/// <summary>
/// Pure helpers behind the account settings page: storage settings (parse, clamp, save), licence
/// key requests and replies, the checkout address, the CLI vault files and the CLI shims.
/// </summary>
public static class AccountSettingsParityLogic
{
    private static readonly string[] BandwidthTiers = ["off", "3M", "15M", "50M"];
    private const string DefaultDriveName = "SolviDor";
    private const int MaxMinFreeSpaceGb = 1024;
    private const int MaxCacheGbLimit = 16384;
    private const int MaxDriveNameLength = 64;

    // ---- storage settings ----

    /// <summary>
    /// A clamped copy: sizes within 0 (unlimited) and a sane ceiling, the bandwidth one of the
    /// known tiers (else "off"), the engine "claude" or "codex", and a clean drive name.
    /// </summary>
    public static StudioStorageSettings NormalizeStorageSettings(StudioStorageSettings? s)
    {
        s ??= new StudioStorageSettings();
        return new StudioStorageSettings
        {
            StreamGuardActive = s.StreamGuardActive,
            MinFreeSpaceGb = Math.Min(Math.Max(s.MinFreeSpaceGb, 0), MaxMinFreeSpaceGb),
            MaxCacheGb = Math.Min(Math.Max(s.MaxCacheGb, 0), MaxCacheGbLimit),
            BandwidthLimit = BandwidthTiers.FirstOrDefault(t => string.Equals(t, (s.BandwidthLimit ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "off",
            AiEnginePref = AiChatDiscovery.NormalizeEngine(s.AiEnginePref),
            DriveDisplayName = SanitizeDriveDisplayName(s.DriveDisplayName),
        };
    }

    /// <summary>
    /// The bandwidth tier in force: the stream guard (formerly "stream_guard_3m") holds transfers
    /// at "3M", the slowest tier, whatever limit is chosen; otherwise the chosen tier.
    /// </summary>
    public static string EffectiveBandwidthLimit(StudioStorageSettings? s)
    {
        var normalized = NormalizeStorageSettings(s);
        return normalized.StreamGuardActive ? "3M" : normalized.BandwidthLimit;
    }

    /// <summary>Reads storage-settings.json; missing, unreadable or partial text falls back to the defaults.</summary>
    public static StudioStorageSettings ParseStorageSettings(string? json)
    {
        var s = new StudioStorageSettings();
        if (string.IsNullOrWhiteSpace(json))
            return s;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return s;
            s.MinFreeSpaceGb = Int(root, "min_free_space_gb") ?? s.MinFreeSpaceGb;
            s.MaxCacheGb = Int(root, "max_cache_gb") ?? s.MaxCacheGb;
            s.BandwidthLimit = Str(root, "bandwidth_limit") ?? s.BandwidthLimit;
            s.StreamGuardActive = Bool(root, "stream_guard_active") ?? Bool(root, "stream_guard_3m") ?? false;
            s.AiEnginePref = Str(root, "ai_engine_pref") ?? s.AiEnginePref;
            s.DriveDisplayName = Str(root, "drive_display_name") ?? s.DriveDisplayName;
        }
        catch (JsonException)
        {
            return new StudioStorageSettings();
        }
        return NormalizeStorageSettings(s);
    }

    /// <summary>The storage-settings.json text, with the same snake_case keys that <see cref="ParseStorageSettings"/> reads.</summary>
    public static string SerializeStorageSettings(StudioStorageSettings? s)
    {
        s = NormalizeStorageSettings(s);
        return WriteJson(w =>
        {
            w.WriteNumber("min_free_space_gb", s.MinFreeSpaceGb);
            w.WriteNumber("max_cache_gb", s.MaxCacheGb);
            w.WriteString("bandwidth_limit", s.BandwidthLimit);
            w.WriteBoolean("stream_guard_active", s.StreamGuardActive);
            w.WriteString("ai_engine_pref", s.AiEnginePref);
            w.WriteString("drive_display_name", s.DriveDisplayName);
        }, indented: true);
    }

    /// <summary>The engine name the ask CLI and the chat page use for a stored preference.</summary>
    public static string MapEnginePrefToAskCli(string? enginePref) => AiChatDiscovery.NormalizeEngine(enginePref);

    /// <summary>
    /// A File Explorer label: control characters and <c>\/:*?"&lt;&gt;|</c> removed, runs of
    /// spaces collapsed, at most 64 characters; blank gives "SolviDor".
    /// </summary>
    public static string SanitizeDriveDisplayName(string? rawName)
    {
        var sb = new StringBuilder();
        foreach (var c in rawName ?? "")
        {
            if (char.IsControl(c) || "\\/:*?\"<>|".IndexOf(c) >= 0)
                continue;
            if (char.IsWhiteSpace(c) && (sb.Length == 0 || sb[sb.Length - 1] == ' '))
                continue;
            sb.Append(char.IsWhiteSpace(c) ? ' ' : c);
        }
        var name = sb.ToString().Trim().TrimEnd('.');
        if (name.Length > MaxDriveNameLength)
            name = name.Substring(0, MaxDriveNameLength).TrimEnd();
        return name.Length == 0 ? DefaultDriveName : name;
    }

    // ---- licence keys ----

    /// <summary>Body of POST v1/license/generate: <c>{tier, customer_email}</c>.</summary>
    public static string BuildLicenseGenerateBody(string? tier, string? clientEmail)
    {
        var t = (tier ?? "").Trim().ToLowerInvariant();
        return WriteJson(w =>
        {
            w.WriteString("tier", t.Length == 0 ? "pro" : t);
            w.WriteString("customer_email", (clientEmail ?? "").Trim());
        });
    }

    /// <summary>Body of POST v1/license/revoke: <c>{license_key}</c>.</summary>
    public static string BuildLicenseRevokeBody(string? licenseKey) =>
        WriteJson(w => w.WriteString("license_key", (licenseKey ?? "").Trim()));

    /// <summary>
    /// The keys of GET v1/license/list: a bare array, or an object holding it under "keys",
    /// "items" or "licenses". Entries with neither an id nor a key are skipped; unreadable text gives none.
    /// </summary>
    public static List<ManagedLicenseKeyItem> ParseLicenseListJson(string? json)
    {
        var list = new List<ManagedLicenseKeyItem>();
        if (string.IsNullOrWhiteSpace(json))
            return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var arr = root.ValueKind != JsonValueKind.Object ? root : new[] { "keys", "items", "licenses" }
                .Select(n => root.TryGetProperty(n, out var a) ? a : default)
                .FirstOrDefault(a => a.ValueKind == JsonValueKind.Array);
            if (arr.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object)
                    continue;
                var key = Str(e, "license_key") ?? Str(e, "key");
                var id = Str(e, "key_id") ?? Str(e, "id") ?? key;
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                var tier = Str(e, "tier");
                list.Add(new ManagedLicenseKeyItem
                {
                    KeyId = id,
                    LicenseKey = key,
                    MaskedKey = Str(e, "masked_key") ?? MaskKey(key),
                    Tier = tier,
                    TierName = Str(e, "tier_name") ?? TierDisplayName(tier),
                    Status = Str(e, "status"),
                    CustomerEmail = Str(e, "customer_email") ?? Str(e, "email"),
                    QuotaTb = Num(e, "quota_tb") ?? 0,
                    MaxDevices = Int(e, "max_devices") ?? 0,
                    CreatedAt = Str(e, "created_at"),
                });
            }
        }
        catch (JsonException)
        {
        }
        return list;
    }

    /// <summary>
    /// The reply of POST v1/license/generate. Ok only with a non-blank "license_key" and no
    /// <c>"ok": false</c>; otherwise Error carries the server's "error"/"message" or a fixed text.
    /// </summary>
    public static LicenseGenerateParsed ParseLicenseGenerateJson(string? json)
    {
        var r = new LicenseGenerateParsed { Error = "The license service did not return a new key." };
        if (string.IsNullOrWhiteSpace(json))
            return r;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            if (e.ValueKind != JsonValueKind.Object)
                return r;
            r.LicenseKey = Str(e, "license_key") ?? Str(e, "key");
            r.Tier = Str(e, "tier");
            r.TierName = Str(e, "tier_name") ?? TierDisplayName(r.Tier);
            r.MaskedKey = Str(e, "masked_key") ?? MaskKey(r.LicenseKey);
            r.CustomerEmail = Str(e, "customer_email") ?? Str(e, "email") ?? "";
            r.QuotaTb = Num(e, "quota_tb") ?? 0;
            r.Ok = Bool(e, "ok") != false && !string.IsNullOrWhiteSpace(r.LicenseKey);
            var serverError = Str(e, "error") ?? Str(e, "message");
            r.Error = r.Ok ? "" : string.IsNullOrWhiteSpace(serverError) ? r.Error : serverError!;
        }
        catch (JsonException)
        {
            r.Error = "Could not read the license service reply.";
        }
        return r;
    }

    // ---- billing ----

    /// <summary>
    /// <c>{apiBase}/v1/billing/checkout?tier=..[&amp;billing=..]</c>: the tier lower-cased (blank gives
    /// "studio"); billing only when given.
    /// </summary>
    public static string BuildCheckoutUrl(string? apiBase, string? tier, string? billing)
    {
        var t = (tier ?? "").Trim().ToLowerInvariant();
        var b = (billing ?? "").Trim().ToLowerInvariant();
        var url = (apiBase ?? "").Trim().TrimEnd('/') + "/v1/billing/checkout?tier=" + Uri.EscapeDataString(t.Length == 0 ? "studio" : t);
        return b.Length == 0 ? url : url + "&billing=" + Uri.EscapeDataString(b);
    }

    // ---- CLI vault files ----

    /// <summary>
    /// The vault descriptor from the GET v1/me/credentials body (endpoint, bucket, prefix,
    /// access_key_id, secret_access_key); null when unreadable or endpoint, bucket or key id is blank.
    /// </summary>
    public static CliVaultConfigDescriptor? ParseCliVaultDescriptor(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            if (e.ValueKind != JsonValueKind.Object)
                return null;
            var d = new CliVaultConfigDescriptor
            {
                Endpoint = (Str(e, "endpoint") ?? "").Trim(),
                Bucket = (Str(e, "bucket") ?? "").Trim(),
                UserPrefix = (Str(e, "prefix") ?? "").Trim().Trim('/'),
                AccessKeyId = (Str(e, "access_key_id") ?? "").Trim(),
                StorageKeyValue = (Str(e, "secret_access_key") ?? "").Trim(),
            };
            return d.Endpoint.Length == 0 || d.Bucket.Length == 0 || d.AccessKeyId.Length == 0 ? null : d;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A storable secret: 8 to 512 printable ASCII characters, no spaces.</summary>
    public static bool IsValidCliStorageValue(string? value) =>
        value is { Length: >= 8 and <= 512 } && value.All(c => c > ' ' && c < 127);

    /// <summary>solvidor-vault.json: where the vault is, never the secret (that stays in the credential store).</summary>
    public static string BuildCliVaultMetadataJson(CliVaultConfigDescriptor d) => WriteJson(w =>
    {
        w.WriteString("endpoint", d.Endpoint ?? "");
        w.WriteString("bucket", d.Bucket ?? "");
        w.WriteString("prefix", d.UserPrefix ?? "");
        w.WriteString("access_key_id", d.AccessKeyId ?? "");
    }, indented: true);

    /// <summary>
    /// The [solvidor] section of vault.conf, without the secret; empty when the endpoint or bucket
    /// is missing, so the caller leaves the existing file alone.
    /// </summary>
    public static string BuildCliVaultConfHeader(CliVaultConfigDescriptor? d)
    {
        if (d is null || string.IsNullOrWhiteSpace(d.Endpoint) || string.IsNullOrWhiteSpace(d.Bucket))
            return "";
        // Line breaks are stripped from values so a field can never start a new key or section.
        static string V(string? s) => (s ?? "").Replace("\r", "").Replace("\n", "").Trim();
        return "# SolviDor vault, written by the SolviDor app. The secret key is kept in the credential store.\n"
            + "[solvidor]\n"
            + "type = s3\n"
            + "endpoint = " + V(d.Endpoint) + "\n"
            + "bucket = " + V(d.Bucket) + "\n"
            + "prefix = " + V(d.UserPrefix) + "\n"
            + "access_key_id = " + V(d.AccessKeyId) + "\n";
    }

    // ---- CLI shims ----

    /// <summary>zd.cmd / solvidor.cmd: runs the exe with --cli (and any extra switches) and passes the arguments through.</summary>
    public static string BuildNativeCliShimContent(string exePath, IEnumerable<string>? extraArgs = null) =>
        BuildShim(exePath, "--cli", extraArgs);

    /// <summary>solvidor-mcp.cmd: runs the exe with --mcp (and any extra switches) and passes the arguments through.</summary>
    public static string BuildNativeMcpShimContent(string exePath, IEnumerable<string>? extraArgs = null) =>
        BuildShim(exePath, "--mcp", extraArgs);

    /// <summary>
    /// The PATH value with <paramref name="entry"/> appended after a ';', or unchanged when an
    /// entry equal to it (ignoring case and a trailing backslash) is already there.
    /// </summary>
    public static string AppendPathEntryIfMissing(string? pathValue, string? entry)
    {
        var current = pathValue ?? "";
        var add = (entry ?? "").Trim();
        if (add.Length == 0)
            return current;
        static string Key(string p) => p.Trim().Trim('"').TrimEnd('\\', '/');
        if (current.Split(';').Any(p => string.Equals(Key(p), Key(add), StringComparison.OrdinalIgnoreCase)))
            return current;
        if (current.Length == 0)
            return add;
        return current.EndsWith(";", StringComparison.Ordinal) ? current + add : current + ";" + add;
    }

    private static string BuildShim(string exePath, string modeSwitch, IEnumerable<string>? extraArgs)
    {
        // In a batch file '%' starts a variable, so a literal one is doubled.
        static string Batch(string s) => s.Replace("%", "%%");
        var extra = string.Concat((extraArgs ?? []).Select(a => " " + (a.Length == 0 || a.Any(char.IsWhiteSpace) ? "\"" + a + "\"" : a)));
        return "@echo off\r\n\"" + Batch(exePath ?? "") + "\" " + modeSwitch + Batch(extra) + " %*\r\nexit /b %ERRORLEVEL%\r\n";
    }

    // ---- JSON helpers ----

    private static string WriteJson(Action<Utf8JsonWriter> body, bool indented = false)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = indented }))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Int(JsonElement e, string name)
    {
        var n = Num(e, name);
        return n is null ? null : (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(n.Value)));
    }

    private static double? Num(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v))
            return null;
        if (v.ValueKind == JsonValueKind.Number)
            return v.GetDouble();
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private static bool? Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    private static string MaskKey(string? key)
    {
        var k = (key ?? "").Trim();
        return k.Length <= 8 ? (k.Length == 0 ? "" : "****") : k.Substring(0, 4) + "****" + k.Substring(k.Length - 4);
    }

    private static string? TierDisplayName(string? tier)
    {
        var t = (tier ?? "").Trim();
        return t.Length == 0 ? null : string.Join(" ", t.Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant()));
    }
}
