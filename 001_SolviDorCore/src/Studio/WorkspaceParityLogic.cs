/*
 * Stateless helpers behind the workspace screens cover transfer progress text, device display
 * names, remote transfer telemetry, vault search, vault and cloud destination paths, a cloud
 * storage advisor and duplicate-removal choices. Telemetry travels as JSON objects. The serializer
 * writes camelCase keys, and the parser accepts both camelCase and snake_case spellings, so one
 * device's output can be read back on another. SelectRemoteTransferFromNodes runs each connected
 * node's telemetry through ParseRemoteTransferTelemetry and returns the first that survives the
 * self, staleness and running checks. Search normalizes entries, aggregates ancestor folders,
 * filters, scores, sorts and truncates in one pass. The only shared state is the read-only
 * extension sets, but BuildCloudAdvisorReport sets duplicate flags on the candidate objects it is
 * given.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SolviDor.Core.Api;

namespace SolviDor.Core.Studio;

/// <summary>Pure workspace / transfer / search logic shared with Mac shell parity.</summary>
public static class WorkspaceParityLogic
{
    /// <summary>
    /// 5 MiB, that is 5,242,880 bytes. BuildCloudAdvisorReport drops candidates smaller than this
    /// before doing anything else.
    /// </summary>
    public const long CloudAdvisorMinBytes = 5L * 1024 * 1024;
    /// <summary>
    /// 10 MiB. Only advisor candidates at or above this size are grouped for possible-duplicate
    /// detection; smaller ones are reported but never flagged.
    /// </summary>
    public const long CloudDuplicateThresholdBytes = 10L * 1024 * 1024;
    /// <summary>
    /// ParseRemoteTransferTelemetry discards telemetry whose reference time is more than this many
    /// seconds before nowUtc.
    /// </summary>
    public const int RemoteTransferStalenessSeconds = 60;

    /// <summary>
    /// Seconds are dropped once hours are shown. For example, 3725 gives 1 hour, 2 minutes and 5
    /// seconds, so the result is "1h 2m left"; 125 gives "2m 5s left" and 45 gives "45s left".
    /// </summary>
    public static string FormatEta(int etaSeconds)
    {
        // Zero and negative values both mean no estimate yet.
        if (etaSeconds <= 0)
        {
            return "Calculating...";
        }

        var hours = etaSeconds / 3600;
        var minutes = (etaSeconds % 3600) / 60;
        var seconds = etaSeconds % 60;
        if (hours > 0)
        {
            return $"{hours}h {minutes}m left";
        }

        if (minutes > 0)
        {
            return $"{minutes}m {seconds}s left";
        }

        return $"{seconds}s left";
    }

    /// <summary>
    /// Zero or a negative count returns only the base text. A count of 1 uses the singular
    /// sentence, and larger counts interpolate the number into the plural sentence.
    /// </summary>
    public static string BuildStopConfirmationMessage(int queuedCount)
    {
        var baseMessage = "Files already sent stay in SolviDor. If this is a move, those files are already off this PC. If it is a copy, every original is still here. The file being sent now and everything not sent yet stay on this PC, untouched.";
        if (queuedCount == 1)
        {
            return baseMessage + " The 1 item waiting in the queue is removed from the queue and will not start.";
        }

        if (queuedCount > 1)
        {
            return baseMessage + $" The {queuedCount} items waiting in the queue are removed from the queue and will not start.";
        }

        return baseMessage;
    }

    /// <summary>
    /// A new list is returned in every case, never the caller's instance. Every entry whose QueueId
    /// matches exactly is removed, using an ordinal, case-sensitive comparison, so duplicate ids
    /// all go at once.
    /// </summary>
    public static List<QueuedTransferEntry> RemoveQueuedItem(IReadOnlyList<QueuedTransferEntry> queue, string queueId)
    {
        if (queue == null || queue.Count == 0)
        {
            return new List<QueuedTransferEntry>();
        }

        if (string.IsNullOrWhiteSpace(queueId))
        {
            // A blank id removes nothing, and this copy keeps any null entries. The filtering path
            // below drops nulls as well as matches.
            return queue.ToList();
        }

        return queue.Where(q => q != null && !string.Equals(q.QueueId, queueId, StringComparison.Ordinal)).ToList();
    }

    public static string NormalizeDeviceDisplayName(string? requestedName, string? fallbackMachineName)
    {
        // Sanitizing rules live entirely in RoutinesCloudsParityLogic; this is a pass-through so
        // workspace callers use one name.
        return RoutinesCloudsParityLogic.SanitizeDeviceDisplayName(requestedName, fallbackMachineName);
    }

    /// <summary>
    /// Precedence is the canonical device prefs first, reading "display_name" before
    /// "device_display_name". Next come the legacy workspace prefs, reading the same two keys in
    /// the opposite order, and last the sanitized machine name. Malformed or non-object JSON counts
    /// as having no name. MigratedFromLegacy is true only on the legacy branch, and
    /// CustomDisplayName stays empty only when the fallback is used.
    /// </summary>
    public static CanonicalDevicePrefsResolution ResolveCanonicalDeviceDisplayName(string? devicePrefsJson, string? legacyWorkspacePrefsJson, string? fallbackMachineName)
    {
        // Normalizing an empty request yields the machine-derived name. It becomes the fallback
        // handed to the later normalizations as well as the effective name when neither prefs
        // source has one.
        var fallback = NormalizeDeviceDisplayName("", fallbackMachineName);
        var canonical = ReadDeviceNameFromJson(devicePrefsJson, "display_name", "device_display_name");
        if (!string.IsNullOrWhiteSpace(canonical))
        {
            var normalized = NormalizeDeviceDisplayName(canonical, fallback);
            return new CanonicalDevicePrefsResolution
            {
                CustomDisplayName = normalized,
                EffectiveDisplayName = normalized,
                MigratedFromLegacy = false,
            };
        }

        var legacy = ReadDeviceNameFromJson(legacyWorkspacePrefsJson, "device_display_name", "display_name");
        if (!string.IsNullOrWhiteSpace(legacy))
        {
            var normalized = NormalizeDeviceDisplayName(legacy, fallback);
            return new CanonicalDevicePrefsResolution
            {
                CustomDisplayName = normalized,
                EffectiveDisplayName = normalized,
                MigratedFromLegacy = true,
            };
        }

        return new CanonicalDevicePrefsResolution
        {
            CustomDisplayName = "",
            EffectiveDisplayName = fallback,
            MigratedFromLegacy = false,
        };
    }

    /// <summary>
    /// The output is a single-key object holding "display_name". A blank input writes an empty
    /// string, and ResolveCanonicalDeviceDisplayName treats that as absent, so a legacy name, if
    /// one exists, takes effect again.
    /// </summary>
    public static string SerializeCanonicalDevicePrefs(string? customDisplayName)
    {
        var canonical = string.IsNullOrWhiteSpace(customDisplayName)
            ? ""
            : NormalizeDeviceDisplayName(customDisplayName, "");
        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes its buffered output into the
        // stream before ToArray reads it; reading inside the block could return incomplete JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("display_name", canonical);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Returns null for blank or malformed JSON, for a non-object root, and for a transfer that is
    /// not running or is already complete. It also returns null when the record identifies this
    /// machine by id or by name, and when the record is stale. Every field is read under both
    /// camelCase and snake_case keys, and missing numeric fields become zero.
    /// </summary>
    public static RemoteTransferTelemetry? ParseRemoteTransferTelemetry(
        string? json,
        DateTime? fileLastWriteUtc,
        DateTime nowUtc,
        string? localMachineId = null,
        string? localMachineName = null,
        string? localDeviceDisplayName = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Both flags default to false, so a record without an isRunning key is rejected.
            var isRunning = ReadJsonBool(root, "isRunning", "is_running", false);
            var isComplete = ReadJsonBool(root, "isComplete", "is_complete", false);
            if (!isRunning || isComplete)
            {
                return null;
            }

            // Several key spellings are tried in order, and the first non-blank string wins. Ids
            // are trimmed and compared case-insensitively; if either side is blank, the id check
            // is skipped.
            var remoteMachineId = ReadJsonString(root, "machineId", "machine_id", "nodeId", "node_id", "deviceId", "device_id");
            if (!string.IsNullOrWhiteSpace(remoteMachineId) &&
                !string.IsNullOrWhiteSpace(localMachineId) &&
                string.Equals(remoteMachineId.Trim(), localMachineId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The name check catches this device's own telemetry when no machine id was written.
            // It compares against both the OS machine name and the user-chosen display name.
            var remoteName = ReadJsonString(root, "deviceName", "device_name", "machineName", "machine_name", "originLabel", "origin_label");
            if (!string.IsNullOrWhiteSpace(remoteName))
            {
                remoteName = remoteName.Trim();
                if ((!string.IsNullOrWhiteSpace(localMachineName) && string.Equals(remoteName, localMachineName.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(localDeviceDisplayName) && string.Equals(remoteName, localDeviceDisplayName.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    return null;
                }
            }

            // A timestamp inside the JSON takes priority over the file's last-write time. If
            // neither exists, no staleness check happens at all, and timestamps in the future
            // produce a negative age and pass.
            var embeddedTs = ReadJsonTimestampUtc(root);
            var referenceTime = embeddedTs ?? fileLastWriteUtc;
            if (referenceTime.HasValue && (nowUtc - referenceTime.Value).TotalSeconds > RemoteTransferStalenessSeconds)
            {
                return null;
            }

            // Negative values are clamped to zero. Values of the wrong JSON type or outside the
            // integer range fall back to zero.
            var movedBytes = Math.Max(0, ReadJsonLong(root, "movedBytes", "moved_bytes", 0));
            var totalBytes = Math.Max(0, ReadJsonLong(root, "totalBytes", "total_bytes", 0));
            var movedFiles = Math.Max(0, ReadJsonInt(root, "movedFiles", "moved_files", 0));
            var totalFiles = Math.Max(0, ReadJsonInt(root, "totalFiles", "total_files", 0));
            var speedMbps = Math.Max(0, ReadJsonDouble(root, "speedMBps", "speed_mbps", 0));
            // The same key is passed twice because "percent" has no snake_case variant. The value
            // -1 marks it absent, so a negative explicit value also falls through to the computed
            // percentage.
            var explicitPercent = ReadJsonDouble(root, "percent", "percent", -1);
            // Explicit values are clamped to 0 through 100. Otherwise, for example, 250 moved of
            // 1000 total bytes gives 25.0, rounded to one decimal; a zero total gives 0.
            var percent = explicitPercent >= 0
                ? Math.Min(100, Math.Max(0, explicitPercent))
                : totalBytes > 0 ? Math.Min(100, Math.Round(movedBytes * 100.0 / totalBytes, 1)) : 0;
            var etaSeconds = Math.Max(0, ReadJsonInt(root, "etaSeconds", "eta_seconds", 0));
            var destLocation = ReadJsonString(root, "destLocation", "dest_location") ?? "";
            var spaceName = ReadJsonString(root, "spaceName", "space_name");
            // The space label falls back to the destination and then to the generic "Cloud
            // transfer" text.
            if (string.IsNullOrWhiteSpace(spaceName))
            {
                spaceName = !string.IsNullOrWhiteSpace(destLocation) ? destLocation : "Cloud transfer";
            }

            return new RemoteTransferTelemetry
            {
                DeviceName = !string.IsNullOrWhiteSpace(remoteName) ? remoteName.Trim() : "Another device",
                SpaceName = spaceName.Trim(),
                DestLocation = destLocation.Trim(),
                IsRunning = true,
                SpeedMBps = speedMbps,
                Percent = percent,
                MovedFiles = movedFiles,
                TotalFiles = totalFiles,
                MovedBytes = movedBytes,
                TotalBytes = totalBytes,
                EtaSeconds = etaSeconds,
            };
        }
        catch (Exception ex) when (ex is JsonException or ArgumentOutOfRangeException)
        {
            // JsonException covers unparsable text. ArgumentOutOfRangeException can come from
            // ReadJsonTimestampUtc when a numeric epoch is too large for DateTimeOffset.
            return null;
        }
    }

    /// <summary>
    /// Nodes are checked in list order, and the first one producing valid telemetry is returned, so
    /// list order decides which transfer is shown when several are active. Null nodes, the current
    /// PC, nodes whose id equals the local node or machine id, and nodes without telemetry JSON are
    /// skipped.
    /// </summary>
    public static RemoteTransferTelemetry? SelectRemoteTransferFromNodes(
        IReadOnlyList<ConnectedNodeItem>? nodes,
        DateTime nowUtc,
        string? localNodeId,
        string? localMachineId,
        string? localMachineName,
        string? localDeviceDisplayName = null)
    {
        if (nodes == null || nodes.Count == 0)
        {
            return null;
        }

        foreach (var node in nodes)
        {
            if (node == null || node.IsCurrentPc)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(node.Id) &&
                ((!string.IsNullOrWhiteSpace(localNodeId) && string.Equals(node.Id.Trim(), localNodeId.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                 (!string.IsNullOrWhiteSpace(localMachineId) && string.Equals(node.Id.Trim(), localMachineId.Trim(), StringComparison.OrdinalIgnoreCase))))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(node.TransferTelemetryJson))
            {
                continue;
            }

            // This time is used only when the JSON carries no timestamp of its own. Unix seconds
            // are preferred when positive and within the range FromUnixTimeSeconds accepts.
            // Otherwise the string form is parsed as UTC, and if both are unusable the value stays
            // null and no staleness check applies.
            DateTime? updatedUtc = null;
            if (node.LastSeenUnix > 0 && node.LastSeenUnix <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            {
                updatedUtc = DateTimeOffset.FromUnixTimeSeconds(node.LastSeenUnix).UtcDateTime;
            }
            else if (!string.IsNullOrWhiteSpace(node.LastSeen) &&
                     DateTime.TryParse(node.LastSeen, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                updatedUtc = parsed;
            }

            // The node-id comparison above is done here rather than in the parser; the parser
            // repeats the machine-id and name checks against the JSON's own fields.
            var telemetry = ParseRemoteTransferTelemetry(
                node.TransferTelemetryJson,
                updatedUtc,
                nowUtc,
                localMachineId,
                localMachineName,
                localDeviceDisplayName);
            if (telemetry == null)
            {
                continue;
            }

            // The node's name replaces the sentinel only when the telemetry named no device; a
            // name written inside the JSON is kept.
            if (string.Equals(telemetry.DeviceName, "Another device", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(node.Name))
            {
                telemetry.DeviceName = node.Name.Trim();
            }

            return telemetry;
        }

        return null;
    }

    /// <summary>
    /// Writes the camelCase keys that ParseRemoteTransferTelemetry reads back, including a fresh
    /// "updatedAtUtc" used for its staleness check. Null telemetry produces an idle record with
    /// zero counters and the "Ready" status.
    /// </summary>
    public static string SerializeMacCompatibleMigrationTelemetry(
        MoveProgressTelemetry? telemetry,
        string deviceDisplayName,
        string? machineId,
        long freeDiskBytes,
        DateTime nowUtc)
    {
        // A record flagged both running and complete is written as not running, so readers treat
        // it as finished rather than active.
        var isRunning = telemetry is { IsRunning: true, IsComplete: false };
        var isComplete = telemetry is { IsComplete: true };
        var movedBytes = telemetry is null ? 0 : Math.Max(0, telemetry.MovedBytes);
        var totalBytes = telemetry is null ? 0 : Math.Max(0, telemetry.TotalBytes);
        var remainingBytes = Math.Max(0, totalBytes - movedBytes);
        // isRunning can be true only when telemetry is not null, which is what the null-forgiving
        // access depends on. Speed and ETA are zeroed whenever the transfer is not running.
        var speedMbps = isRunning ? Math.Max(0, telemetry!.SpeedMBps) : 0;
        var percent = telemetry is null ? 0 : Math.Min(100, Math.Max(0, telemetry.Percent));
        var movedFiles = telemetry is null ? 0 : Math.Max(0, telemetry.MovedFiles);
        var totalFiles = telemetry is null ? 0 : Math.Max(0, telemetry.TotalFiles);
        var etaSeconds = isRunning && telemetry is not null ? Math.Max(0, telemetry.EtaSeconds) : 0;
        var reclaimedBytes = telemetry is null ? 0 : Math.Max(0, telemetry.ReclaimedBytes);
        // Written as the constant 6 while running and 0 otherwise; it is not derived from the
        // telemetry.
        var activeWorkers = isRunning ? 6 : 0;
        // The space label falls back to the destination, and the destination falls back to the
        // space label. Both end up empty only when the telemetry has neither.
        var spaceName = telemetry is not null && !string.IsNullOrWhiteSpace(telemetry.SpaceName)
            ? telemetry.SpaceName.Trim()
            : telemetry is not null && !string.IsNullOrWhiteSpace(telemetry.DestLocation)
                ? telemetry.DestLocation.Trim()
                : "";
        var destLocation = telemetry is not null && !string.IsNullOrWhiteSpace(telemetry.DestLocation)
            ? telemetry.DestLocation.Trim()
            : spaceName;
        // Precedence is the given display name, then the telemetry's OriginLabel, then "Windows
        // PC". The result is written under both "originLabel" and "deviceName", which are the two
        // keys the parser checks for a device name.
        var deviceName = !string.IsNullOrWhiteSpace(deviceDisplayName)
            ? deviceDisplayName.Trim()
            : telemetry is not null && !string.IsNullOrWhiteSpace(telemetry.OriginLabel)
                ? telemetry.OriginLabel.Trim()
                : "Windows PC";
        var statusMessage = telemetry is not null && !string.IsNullOrWhiteSpace(telemetry.StatusMessage)
            ? telemetry.StatusMessage
            : isRunning ? "Moving files" : isComplete ? "Transfer complete" : "Ready";
        var currentFile = telemetry?.CurrentItem ?? "";
        // For example, deviceName "Studio PC" with spaceName "Photos" gives "Studio PC: Photos";
        // an empty space name leaves just the device name.
        var sourceLocation = !string.IsNullOrWhiteSpace(spaceName) ? $"{deviceName}: {spaceName}" : deviceName;

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("spaceName", spaceName);
            writer.WriteBoolean("isRunning", isRunning);
            writer.WriteBoolean("isComplete", isComplete);
            writer.WriteNumber("speedMBps", speedMbps);
            writer.WriteNumber("percent", percent);
            writer.WriteNumber("movedFiles", movedFiles);
            writer.WriteNumber("totalFiles", totalFiles);
            writer.WriteNumber("movedBytes", movedBytes);
            writer.WriteNumber("totalBytes", totalBytes);
            writer.WriteNumber("remainingBytes", remainingBytes);
            writer.WriteNumber("etaSeconds", etaSeconds);
            writer.WriteNumber("freeDiskBytes", Math.Max(0, freeDiskBytes));
            // ReclaimedBytes is written under the key "diskDeltaBytes".
            writer.WriteNumber("diskDeltaBytes", reclaimedBytes);
            writer.WriteNumber("activeWorkers", activeWorkers);
            writer.WriteString("statusMessage", statusMessage);
            writer.WriteString("currentFile", currentFile);
            writer.WriteString("sourceLocation", sourceLocation);
            writer.WriteString("destLocation", destLocation);
            writer.WriteString("originLabel", deviceName);
            writer.WriteString("deviceName", deviceName);
            // When no machine id is written, readers can only exclude their own telemetry by name
            // match.
            if (!string.IsNullOrWhiteSpace(machineId))
            {
                writer.WriteString("machineId", machineId.Trim());
            }

            // The "o" round-trip ISO 8601 form parses back through ReadJsonTimestampUtc. A
            // DateTime of Unspecified kind is treated as local time by ToUniversalTime, so callers
            // should pass UTC.
            writer.WriteString("updatedAtUtc", nowUtc.ToUniversalTime().ToString("o"));
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// String fields compare ordinally, with null equal to empty. Speed and percent count as equal
    /// within 0.05, so a change of 25.00 to 25.04 percent compares as equal, while all counters and
    /// the ETA must match exactly.
    /// </summary>
    public static bool RemoteTransferTelemetryEquals(RemoteTransferTelemetry? a, RemoteTransferTelemetry? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a == null || b == null)
        {
            return false;
        }

        return a.IsRunning == b.IsRunning
               && string.Equals(a.DeviceName ?? "", b.DeviceName ?? "", StringComparison.Ordinal)
               && string.Equals(a.SpaceName ?? "", b.SpaceName ?? "", StringComparison.Ordinal)
               && string.Equals(a.DestLocation ?? "", b.DestLocation ?? "", StringComparison.Ordinal)
               && Math.Abs(a.SpeedMBps - b.SpeedMBps) < 0.05
               && Math.Abs(a.Percent - b.Percent) < 0.05
               && a.MovedFiles == b.MovedFiles
               && a.TotalFiles == b.TotalFiles
               && a.MovedBytes == b.MovedBytes
               && a.TotalBytes == b.TotalBytes
               && a.EtaSeconds == b.EtaSeconds;
    }

    /// <summary>
    /// Returns "" for blank, malformed or non-object JSON, and when neither key holds a non-blank
    /// string.
    /// </summary>
    private static string ReadDeviceNameFromJson(string? json, string primaryKey, string secondaryKey)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "";
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return "";
            }

            return ReadJsonString(root, primaryKey, secondaryKey) ?? "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Keys are tried in order. A key whose value is not a string, or is blank, is passed over so a
    /// later key can still supply the value; null means no key matched.
    /// </summary>
    private static string? ReadJsonString(JsonElement obj, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only JSON true and false literals count; the strings "true" and "false" or the numbers 1 and
    /// 0 are ignored. A non-boolean keyA value lets keyB decide.
    /// </summary>
    private static bool ReadJsonBool(JsonElement obj, string keyA, string keyB, bool fallback)
    {
        if (obj.TryGetProperty(keyA, out var a))
        {
            if (a.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (a.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }

        if (obj.TryGetProperty(keyB, out var b))
        {
            if (b.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (b.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }

        return fallback;
    }

    /// <summary>
    /// TryGetInt32 fails for fractional or out-of-range numbers such as 3.5 or 5000000000, so those
    /// fall through to keyB or the fallback.
    /// </summary>
    private static int ReadJsonInt(JsonElement obj, string keyA, string keyB, int fallback)
    {
        if (obj.TryGetProperty(keyA, out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var n32))
        {
            return n32;
        }

        if (obj.TryGetProperty(keyB, out var b) && b.ValueKind == JsonValueKind.Number && b.TryGetInt32(out var n32b))
        {
            return n32b;
        }

        return fallback;
    }

    /// <summary>
    /// As with the int reader, a fractional value like 12.5 is rejected rather than truncated.
    /// </summary>
    private static long ReadJsonLong(JsonElement obj, string keyA, string keyB, long fallback)
    {
        if (obj.TryGetProperty(keyA, out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt64(out var n64))
        {
            return n64;
        }

        if (obj.TryGetProperty(keyB, out var b) && b.ValueKind == JsonValueKind.Number && b.TryGetInt64(out var n64b))
        {
            return n64b;
        }

        return fallback;
    }

    /// <summary>
    /// Any JSON number is accepted here, including fractions and negatives; callers clamp as
    /// needed.
    /// </summary>
    private static double ReadJsonDouble(JsonElement obj, string keyA, string keyB, double fallback)
    {
        if (obj.TryGetProperty(keyA, out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetDouble(out var d))
        {
            return d;
        }

        if (obj.TryGetProperty(keyB, out var b) && b.ValueKind == JsonValueKind.Number && b.TryGetDouble(out var db))
        {
            return db;
        }

        return fallback;
    }

    /// <summary>
    /// Keys are tried in this order. String values are parsed with the invariant culture and
    /// treated as UTC when they carry no offset; an unparsable string moves on to the next key.
    /// </summary>
    private static DateTime? ReadJsonTimestampUtc(JsonElement obj)
    {
        foreach (var key in new[] { "updatedAtUtc", "updated_at_utc", "updatedAt", "updated_at", "timestamp", "ts" })
        {
            if (!obj.TryGetProperty(key, out var el))
            {
                continue;
            }

            if (el.ValueKind == JsonValueKind.String)
            {
                var text = el.GetString();
                if (!string.IsNullOrWhiteSpace(text) &&
                    DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    return parsed;
                }
            }
            else if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var epoch) && epoch > 0)
            {
                // Values above 1e10 are taken as milliseconds. For example, 1700000000000 becomes
                // 1700000000 seconds. Fractions are floored, and a value still too large for
                // DateTimeOffset throws, which the caller catches.
                var seconds = epoch > 1e10 ? epoch / 1000.0 : epoch;
                return DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(seconds)).UtcDateTime;
            }
        }

        return null;
    }

    /// <summary>
    /// All extension sets ignore case and hold names without the leading dot. ClassifySearchKind
    /// checks them in a fixed order, so an extension listed in two sets would get the earlier
    /// category.
    /// </summary>
    private static readonly HashSet<string> DocExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "md", "rtf", "pages", "numbers", "key", "epub"
    };

    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mov", "mkv", "webm", "avi", "m4v", "wmv", "mts", "braw", "r3d", "mp3", "wav", "m4a", "flac", "aac", "ogg", "aiff", "wma"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "webp", "gif", "heic", "svg", "raw", "cr2", "cr3", "nef", "arw", "dng", "psd", "tif", "tiff", "bmp"
    };

    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "js", "ts", "jsx", "tsx", "py", "swift", "cs", "go", "rs", "json", "yaml", "yml", "sql", "csv", "xml", "html", "css", "sh", "ps1", "toml", "c", "cpp", "h", "java", "rb", "php"
    };

    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "zip", "tar", "gz", "tgz", "7z", "rar", "dmg", "iso", "pkg", "msi", "exe"
    };

    /// <summary>
    /// The last dot counts only if it falls after the last slash of either kind and is not the
    /// final character. For example, "a/b.tar.gz" gives "gz", "a.b/c" and "file." give "", and
    /// ".bashrc" gives "bashrc". The result is lowercased.
    /// </summary>
    public static string ExtractExtension(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        var slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
        var dot = path.LastIndexOf('.');
        if (dot <= slash || dot < 0 || dot >= path.Length - 1)
        {
            return "";
        }

        return path[(dot + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// The folder flag wins over any extension, and a file with no recognized or no extension is
    /// "other". These strings are the kind values FilterAndSortSearchEntries compares against
    /// options.Kind.
    /// </summary>
    public static string ClassifySearchKind(string? path, bool isFolder)
    {
        if (isFolder)
        {
            return "folders";
        }

        var ext = ExtractExtension(path);
        if (DocExtensions.Contains(ext))
        {
            return "documents";
        }

        if (MediaExtensions.Contains(ext))
        {
            return "media";
        }

        if (ImageExtensions.Contains(ext))
        {
            return "images";
        }

        if (CodeExtensions.Contains(ext))
        {
            return "code";
        }

        if (ArchiveExtensions.Contains(ext))
        {
            return "archives";
        }

        return "other";
    }

    /// <summary>
    /// Boundaries use decimal units, and each lower bound belongs to the larger bucket, so exactly
    /// 1,000,000 bytes is "small". Null, blank and unrecognized bucket names match everything.
    /// </summary>
    public static bool MatchesSizeBucket(long sizeBytes, string? sizeBucket)
    {
        return (sizeBucket ?? "any").Trim().ToLowerInvariant() switch
        {
            "tiny" => sizeBytes < 1_000_000,
            "small" => sizeBytes >= 1_000_000 && sizeBytes < 10_000_000,
            "medium" => sizeBytes >= 10_000_000 && sizeBytes < 100_000_000,
            "large" => sizeBytes >= 100_000_000 && sizeBytes < 1_000_000_000,
            "huge" => sizeBytes >= 1_000_000_000,
            _ => true,
        };
    }

    /// <summary>
    /// "today" accepts up to 24 hours in either direction, while the other buckets check only the
    /// upper bound, so future dates pass them. A missing date fails any bucket other than "any" or
    /// blank, including an unrecognized one.
    /// </summary>
    public static bool MatchesDateBucket(DateTime? modifiedUtc, string? dateBucket, DateTime nowUtc)
    {
        var bucket = (dateBucket ?? "any").Trim().ToLowerInvariant();
        if (bucket is "any" or "")
        {
            return true;
        }

        if (!modifiedUtc.HasValue)
        {
            return false;
        }

        var ageHours = (nowUtc - modifiedUtc.Value).TotalHours;
        return bucket switch
        {
            "today" => ageHours <= 24 && ageHours >= -24,
            "past_week" => ageHours <= 24 * 7,
            "past_month" => ageHours <= 24 * 30,
            "past_year" => ageHours <= 24 * 365,
            _ => true,
        };
    }

    /// <summary>
    /// A non-blank scope folder alone counts as a filter. NameOnly and SortBy never do, so changing
    /// only those does not make an empty query produce results.
    /// </summary>
    public static bool HasActiveFilters(SearchFilterOptions? options, string? scopeFolder)
    {
        if (!string.IsNullOrWhiteSpace(scopeFolder))
        {
            return true;
        }

        if (options == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(options.Kind) &&
            !string.Equals(options.Kind, "all", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(options.Extension))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(options.SizeBucket) &&
            !string.Equals(options.SizeBucket, "any", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(options.DateBucket) &&
            !string.Equals(options.DateBucket, "any", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Entries are normalized and hidden paths dropped first. With an empty query and no active
    /// filter, the method returns an empty result that still reports IndexedCount. Otherwise, each
    /// file in scope adds its size, count and date to every ancestor folder before the file itself
    /// is filtered, so folder totals reflect all files in scope. Files and then folders are then
    /// filtered, scored, sorted and truncated to the limits.
    /// </summary>
    public static WorkspaceSearchResult FilterAndSortSearchEntries(
        IReadOnlyList<VaultEntry>? entries,
        string? query,
        string? scopeFolder,
        SearchFilterOptions? options,
        DateTime nowUtc,
        int fileLimit = 80,
        int folderLimit = 40)
    {
        // Null options behave like defaults: kind "all", any size, any date, relevance sort.
        options ??= new SearchFilterOptions();
        var q = (query ?? "").Trim();
        var scope = NormalizeVaultPrefix(scopeFolder);
        var kind = (options.Kind ?? "all").Trim().ToLowerInvariant();
        var extFilter = (options.Extension ?? "").Trim().TrimStart('.').ToLowerInvariant();
        var sizeBucket = (options.SizeBucket ?? "any").Trim().ToLowerInvariant();
        var dateBucket = (options.DateBucket ?? "any").Trim().ToLowerInvariant();
        var sortBy = (options.SortBy ?? "relevance").Trim();
        var filtersActive = HasActiveFilters(options, scope);

        var filtered = new List<VaultEntry>();
        if (entries != null)
        {
            foreach (var entry in entries)
            {
                if (entry is null || string.IsNullOrWhiteSpace(entry.Path))
                {
                    continue;
                }

                // Copies are built so the caller's entries are untouched. Paths lose leading and
                // trailing slashes and use forward slashes, and negative sizes become zero.
                var path = NormalizeVaultPrefix(entry.Path);
                if (VaultAnalytics.IsHiddenVaultPath(path))
                {
                    continue;
                }

                filtered.Add(new VaultEntry
                {
                    Path = path,
                    IsFolder = entry.IsFolder,
                    Size = Math.Max(0, entry.Size),
                    ModifiedUtc = entry.ModifiedUtc,
                });
            }
        }

        // This early return matters: without it, an empty query would score every entry at 50 and
        // list the whole vault.
        if (q.Length == 0 && !filtersActive)
        {
            return new WorkspaceSearchResult
            {
                Query = q,
                ScopeFolder = scope,
                IndexedCount = filtered.Count,
                TotalFolders = 0,
                TotalFiles = 0,
                HasMore = false,
                Folders = Array.Empty<WorkspaceSearchItem>(),
                Files = Array.Empty<WorkspaceSearchItem>(),
            };
        }

        var folderSizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var folderCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var folderDates = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        var fileItems = new List<WorkspaceSearchItem>();

        foreach (var entry in filtered)
        {
            var vaultPath = entry.Path;
            // Requiring the scope plus a slash excludes the scope folder itself and sibling names
            // such as "Photos2" when the scope is "Photos".
            if (scope.Length > 0 && !vaultPath.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An explicit folder entry registers with zero size and count and its own date, but
            // only if no file has already created that key. If a file was seen first, the folder's
            // own date is ignored; if the folder came first, later files add onto its zeros.
            if (entry.IsFolder)
            {
                if (!folderSizes.ContainsKey(vaultPath))
                {
                    folderSizes[vaultPath] = 0;
                    folderCounts[vaultPath] = 0;
                    folderDates[vaultPath] = entry.ModifiedUtc;
                }

                continue;
            }

            // This walks every ancestor prefix of the file. For example, "a/b/c.txt" adds its size
            // and a count of one to "a" and to "a/b", so counts are recursive file counts. In a
            // scoped search, only prefixes strictly below the scope are updated.
            var slash = vaultPath.IndexOf('/');
            while (slash > 0)
            {
                var prefix = vaultPath[..slash];
                if (scope.Length == 0 || prefix.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase))
                {
                    folderSizes[prefix] = folderSizes.TryGetValue(prefix, out var sz) ? sz + entry.Size : entry.Size;
                    folderCounts[prefix] = folderCounts.TryGetValue(prefix, out var c) ? c + 1 : 1;
                    var d = entry.ModifiedUtc;
                    if (d.HasValue)
                    {
                        // A folder's date becomes the newest date among its files, and undated
                        // files never clear an existing date.
                        if (!folderDates.TryGetValue(prefix, out var prior) || prior is null || d.Value > prior.Value)
                        {
                            folderDates[prefix] = entry.ModifiedUtc;
                        }
                    }
                }

                slash = vaultPath.IndexOf('/', slash + 1);
            }

            // A "folders" kind search stops here, after the aggregation above, so folder sizes and
            // counts are complete but no file items are produced.
            if (string.Equals(kind, "folders", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var ext = ExtractExtension(vaultPath);
            var fileKind = ClassifySearchKind(vaultPath, false);
            if (!string.IsNullOrEmpty(kind) && !string.Equals(kind, "all", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(fileKind, kind, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (extFilter.Length > 0 && !string.Equals(ext, extFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!MatchesSizeBucket(entry.Size, sizeBucket) || !MatchesDateBucket(entry.ModifiedUtc, dateBucket, nowUtc))
            {
                continue;
            }

            // With no query, every surviving item scores a flat 50, so relevance order falls
            // through to path depth, date and name.
            var score = q.Length == 0 ? 50 : ScoreSearchItem(vaultPath, false, q, options.NameOnly);
            if (score <= 0)
            {
                continue;
            }

            fileItems.Add(new WorkspaceSearchItem
            {
                Name = LeafName(vaultPath),
                Path = vaultPath,
                IsFolder = false,
                SizeBytes = entry.Size,
                ChildCount = 0,
                ModifiedUtc = entry.ModifiedUtc,
                Kind = fileKind,
                Extension = ext,
                Score = score,
            });
        }

        var folderItems = new List<WorkspaceSearchItem>();
        // Folders are listed only for kind "all", blank or "folders", and never when an extension
        // filter is set, because folders have no extension to match.
        if ((string.Equals(kind, "all", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(kind, "", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(kind, "folders", StringComparison.OrdinalIgnoreCase)) &&
            extFilter.Length == 0)
        {
            foreach (var folder in folderSizes.Keys)
            {
                var size = folderSizes[folder];
                var count = folderCounts[folder];
                var modified = folderDates.TryGetValue(folder, out var md) ? md : null;
                if (!MatchesSizeBucket(size, sizeBucket) || !MatchesDateBucket(modified, dateBucket, nowUtc))
                {
                    continue;
                }

                var score = q.Length == 0 ? 50 : ScoreSearchItem(folder, true, q, options.NameOnly);
                if (score <= 0)
                {
                    continue;
                }

                folderItems.Add(new WorkspaceSearchItem
                {
                    Name = LeafName(folder),
                    Path = folder,
                    IsFolder = true,
                    SizeBytes = size,
                    ChildCount = count,
                    ModifiedUtc = modified,
                    Kind = "folders",
                    Extension = "",
                    Score = score,
                });
            }
        }

        var sortComparison = BuildSortComparison(sortBy);
        folderItems.Sort(sortComparison);
        fileItems.Sort(sortComparison);

        var folderTotal = folderItems.Count;
        var fileTotal = fileItems.Count;
        // Limits below 1 are raised to 1. HasMore compares the full match counts against what was
        // kept, and the totals report the untruncated counts.
        var folders = folderItems.Take(Math.Max(1, folderLimit)).ToList();
        var files = fileItems.Take(Math.Max(1, fileLimit)).ToList();

        return new WorkspaceSearchResult
        {
            Query = q,
            ScopeFolder = scope,
            IndexedCount = filtered.Count,
            TotalFolders = folderTotal,
            TotalFiles = fileTotal,
            HasMore = fileTotal > files.Count || folderTotal > folders.Count,
            Folders = folders,
            Files = files,
        };
    }

    /// <summary>
    /// Score tiers are: exact name 120, exact after leading punctuation is stripped 112, name
    /// prefix 98, name contains 88, and full path contains 68 unless nameOnly is set. A multi-token
    /// query scores 40 plus 24 times the matched fraction; for example, "final-report-v2" against
    /// "report_final.docx" matches 2 of 3 tokens for 56. Zero means excluded.
    /// </summary>
    private static double ScoreSearchItem(string? fullPath, bool isFolder, string? query, bool nameOnly)
    {
        var q = query ?? "";
        var name = LeafName(fullPath);
        var qLower = q.ToLowerInvariant();
        var nameLower = name.ToLowerInvariant();
        // Leading underscores, dashes, dots and spaces are stripped from both sides, so a name
        // "_draft" still scores 112 for the query "draft".
        var trimmedName = nameLower.TrimStart('_', '-', '.', ' ');
        var trimmedQuery = qLower.TrimStart('_', '-', '.', ' ');
        var pathLower = (fullPath ?? "").ToLowerInvariant();
        double baseScore = 0;

        if (nameLower == qLower)
        {
            baseScore = 120;
        }
        else if (trimmedQuery.Length > 0 && trimmedName == trimmedQuery)
        {
            baseScore = 112;
        }
        else if (nameLower.StartsWith(qLower, StringComparison.Ordinal) ||
                 (trimmedQuery.Length > 0 && trimmedName.StartsWith(trimmedQuery, StringComparison.Ordinal)))
        {
            baseScore = 98;
        }
        else if (nameLower.Contains(qLower, StringComparison.Ordinal))
        {
            baseScore = 88;
        }
        else if (!nameOnly && pathLower.Contains(qLower, StringComparison.Ordinal))
        {
            baseScore = 68;
        }
        else
        {
            var tokens = qLower.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Token scoring needs at least two tokens, so a single-word query that failed every
            // tier above scores 0 and the item is dropped.
            if (tokens.Length > 1)
            {
                var matched = 0;
                foreach (var token in tokens)
                {
                    if (nameLower.Contains(token, StringComparison.Ordinal) ||
                        (!nameOnly && pathLower.Contains(token, StringComparison.Ordinal)))
                    {
                        matched++;
                    }
                }

                if (matched > 0)
                {
                    baseScore = 40 + 24.0 * matched / tokens.Length;
                }
            }
        }

        if (baseScore <= 0)
        {
            return 0;
        }

        // Folders get a 6-point bonus only on the strong tiers, so an exact-named folder scores
        // 126 and outranks a file of the same name.
        if (isFolder && baseScore >= 80)
        {
            baseScore += 6;
        }

        // Items under an "_archive" path segment lose 14 points unless the query itself mentions
        // "archive". The floor of 1 keeps them in the results, just ranked lower.
        if (!qLower.Contains("archive") && (pathLower.Contains("/_archive/") || pathLower.StartsWith("_archive/", StringComparison.Ordinal)))
        {
            baseScore = Math.Max(1, baseScore - 14);
        }

        return baseScore;
    }

    /// <summary>
    /// sortBy is matched case-sensitively, and any unrecognized value, including null, gets
    /// relevance order. Undated items sort last in both date orders, because they are treated as
    /// MinValue when descending and MaxValue when ascending. Most modes break ties by name,
    /// ignoring case.
    /// </summary>
    private static Comparison<WorkspaceSearchItem> BuildSortComparison(string? sortBy)
    {
        return sortBy switch
        {
            "dateDesc" => (a, b) =>
            {
                var cmp = (b.ModifiedUtc ?? DateTime.MinValue).CompareTo(a.ModifiedUtc ?? DateTime.MinValue);
                return cmp != 0 ? cmp : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            },
            "dateAsc" => (a, b) =>
            {
                var cmp = (a.ModifiedUtc ?? DateTime.MaxValue).CompareTo(b.ModifiedUtc ?? DateTime.MaxValue);
                return cmp != 0 ? cmp : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            },
            "sizeDesc" => (a, b) =>
            {
                var cmp = b.SizeBytes.CompareTo(a.SizeBytes);
                return cmp != 0 ? cmp : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            },
            "sizeAsc" => (a, b) =>
            {
                var cmp = a.SizeBytes.CompareTo(b.SizeBytes);
                return cmp != 0 ? cmp : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            },
            "nameAsc" => (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name),
            "nameDesc" => (a, b) => StringComparer.OrdinalIgnoreCase.Compare(b.Name, a.Name),
            "kind" => (a, b) =>
            {
                var cmp = StringComparer.OrdinalIgnoreCase.Compare(a.Kind ?? "", b.Kind ?? "");
                return cmp != 0 ? cmp : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            },
            _ => (a, b) =>
            {
                // Relevance order is higher score first, then shallower path, measured by slash
                // count, then newer date, then name.
                var byScore = b.Score.CompareTo(a.Score);
                if (byScore != 0)
                {
                    return byScore;
                }

                var depthA = a.Path.Count(ch => ch == '/');
                var depthB = b.Path.Count(ch => ch == '/');
                if (depthA != depthB)
                {
                    return depthA.CompareTo(depthB);
                }

                var aDate = a.ModifiedUtc ?? DateTime.MinValue;
                var bDate = b.ModifiedUtc ?? DateTime.MinValue;
                var byDate = bDate.CompareTo(aDate);
                return byDate != 0 ? byDate : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            },
        };
    }

    /// <summary>
    /// The result is the source's leaf name under the sanitized destination folder. If the
    /// sanitized prefix is "Archive", the source "Docs/a.pdf" becomes "Archive/a.pdf"; an empty
    /// prefix leaves just "a.pdf", and an empty source gives "".
    /// </summary>
    public static string BuildVaultCopyMoveDestination(string? sourceVaultPath, string? destinationFolder)
    {
        var sourcePath = NormalizeVaultPrefix(sourceVaultPath);
        if (sourcePath.Length == 0)
        {
            return "";
        }

        var leaf = LeafName(sourcePath);
        var prefix = MoveEngine.SanitizeVaultSubpath(destinationFolder);
        return prefix.Length == 0 ? leaf : $"{prefix}/{leaf}";
    }

    /// <summary>
    /// An empty sanitized destination becomes "Cloud Imports" only when the default is requested;
    /// otherwise it becomes the vault root, "".
    /// </summary>
    public static string ResolveCloudDestination(string? requestedDestination, bool useCloudImportsDefault)
    {
        var trimmed = MoveEngine.SanitizeVaultSubpath(requestedDestination);
        if (trimmed.Length > 0)
        {
            return trimmed;
        }

        return useCloudImportsDefault ? "Cloud Imports" : "";
    }

    public static string BuildOrganizeInAiPrompt(string? destinationFolder)
    {
        // An empty sanitized folder is labelled "My Drive" in the prompt text.
        var folder = MoveEngine.SanitizeVaultSubpath(destinationFolder);
        var label = folder.Length == 0 ? "My Drive" : folder;
        return $"Inspect my SolviDor vault folders under {label} and propose a clean organization plan before moving anything.";
    }

    /// <summary>
    /// Candidates under 5 MiB are dropped. Those of 10 MiB or more are grouped by provider id,
    /// parent folder and exact byte size, and in each group of two or more, every member after the
    /// first is marked as a possible duplicate. For example, three 12 MiB files with the same
    /// provider and folder produce two flags. Flags are set on the caller's objects and are never
    /// cleared here.
    /// </summary>
    public static CloudAdvisorReport BuildCloudAdvisorReport(IReadOnlyList<CloudAdvisorCandidate>? rawCandidates)
    {
        var filtered = (rawCandidates ?? Array.Empty<CloudAdvisorCandidate>())
            .Where(c => c != null && c.LogicalBytes >= CloudAdvisorMinBytes)
            .ToList();

        var keyMap = new Dictionary<string, List<CloudAdvisorCandidate>>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in filtered)
        {
            if (candidate.LogicalBytes < CloudDuplicateThresholdBytes)
            {
                continue;
            }

            // The parent comes from DisplayPath when present, otherwise from FullPath. Provider
            // ids compare case-insensitively because the dictionary ignores case.
            var parent = ParentFolderOf(candidate.DisplayPath ?? candidate.FullPath ?? "");
            var key = $"{candidate.ProviderId}|{parent}|{candidate.LogicalBytes}";
            if (!keyMap.TryGetValue(key, out var bucket))
            {
                bucket = new List<CloudAdvisorCandidate>();
                keyMap[key] = bucket;
            }

            bucket.Add(candidate);
        }

        var duplicateCount = 0;
        foreach (var bucket in keyMap.Values)
        {
            if (bucket.Count < 2)
            {
                continue;
            }

            for (var i = 1; i < bucket.Count; i++)
            {
                bucket[i].IsPossibleDuplicate = true;
                duplicateCount++;
            }
        }

        // Items are ordered largest first. Candidates without a provider id are grouped under
        // "cloud", and each group's label comes from its first, and therefore largest, item,
        // falling back to the id.
        var items = filtered.OrderByDescending(x => x.LogicalBytes).ToList();
        var providers = items
            .GroupBy(x => x.ProviderId ?? "cloud", StringComparer.OrdinalIgnoreCase)
            .Select(g => new CloudAdvisorProviderSummary
            {
                Id = g.Key,
                Label = g.First().ProviderLabel ?? g.Key,
                ItemCount = g.Count(),
                TotalLogicalBytes = g.Sum(x => x.LogicalBytes),
            })
            .OrderByDescending(p => p.TotalLogicalBytes)
            .ToList();

        var total = items.Sum(x => x.LogicalBytes);
        // The item count and the singular or plural source wording come from the filtered list, so
        // candidates dropped below 5 MiB are not counted.
        var status = items.Count == 0
            ? "No cloud files of 5 MB or more were found. Connect Google Drive, Dropbox, or OneDrive in Devices & Clouds, or scan again."
            : $"Found {items.Count} cloud items across {providers.Count}" + (providers.Count == 1 ? " cloud source." : " cloud sources.");

        return new CloudAdvisorReport
        {
            TotalLogicalBytes = total,
            TotalItems = items.Count,
            PossibleDuplicateCount = duplicateCount,
            StatusMessage = status,
            Providers = providers,
            Items = items,
        };
    }

    /// <summary>
    /// Returns null when groups are null, the key is blank, no group has that exact key, or the
    /// group has fewer than two files. The requested keep path is honored only if it is one of the
    /// group's paths. Otherwise, the first file marked SuggestedKeep is kept, or the first file if
    /// none is marked.
    /// </summary>
    public static DuplicateRemovalChoice? BuildSingleGroupRemovalChoice(
        IReadOnlyList<DuplicateGroupItem>? groups,
        string? groupKey,
        string? keepPath)
    {
        if (groups == null || string.IsNullOrWhiteSpace(groupKey))
        {
            return null;
        }

        var group = groups.FirstOrDefault(g => g != null && string.Equals(g.Key, groupKey, StringComparison.Ordinal));
        if (group == null || group.Files == null || group.Files.Count < 2)
        {
            return null;
        }

        string? resolvedKeep = null;
        if (!string.IsNullOrWhiteSpace(keepPath) && group.Files.Any(f => string.Equals(f.Path, keepPath, StringComparison.Ordinal)))
        {
            resolvedKeep = keepPath;
        }
        else
        {
            var suggested = group.Files.FirstOrDefault(f => f.SuggestedKeep) ?? group.Files[0];
            resolvedKeep = suggested.Path;
        }

        // Every file whose path differs from the kept one is removed, so repeated copies of the
        // kept path are all spared. If no file remains to remove, no choice is returned.
        var removePaths = group.Files
            .Select(f => f.Path)
            .Where(p => !string.Equals(p, resolvedKeep, StringComparison.Ordinal))
            .ToList();
        if (removePaths.Count == 0)
        {
            return null;
        }

        return new DuplicateRemovalChoice
        {
            GroupKey = group.Key,
            KeepPath = resolvedKeep,
            RemovePaths = removePaths,
        };
    }

    public static IReadOnlyList<DuplicateRemovalChoice> BuildChoicesExcludingKeptGroups(
        IReadOnlyList<DuplicateGroupItem>? groups,
        IReadOnlyDictionary<string, string>? keepByGroup,
        IReadOnlyCollection<string>? keptGroupKeys)
    {
        if (groups == null)
        {
            return Array.Empty<DuplicateRemovalChoice>();
        }

        // Groups whose keys appear in keptGroupKeys are dropped, with null keys compared as "",
        // before DuplicateCoordinator.BuildChoices builds choices for the rest.
        var skip = keptGroupKeys != null
            ? new HashSet<string>(keptGroupKeys, StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        var activeGroups = groups.Where(g => g != null && !skip.Contains(g.Key ?? "")).ToList();
        return DuplicateCoordinator.BuildChoices(activeGroups, keepByGroup);
    }

    public static string NormalizeVaultPrefix(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        // Backslashes are converted before trimming. For example, " \\Docs\\Sub/ " becomes
        // "Docs/Sub", while inner doubled slashes are left as they are.
        return raw.Replace('\\', '/').Trim().Trim('/');
    }

    public static string LeafName(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        // Trailing slashes are removed first, so "a/b/" gives "b"; a path with no slash is
        // returned whole.
        var normalized = path.Replace('\\', '/').TrimEnd('/');
        var index = normalized.LastIndexOf('/');
        return index < 0 ? normalized : normalized[(index + 1)..];
    }

    private static string ParentFolderOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        var normalized = path.Replace('\\', '/').TrimEnd('/');
        var index = normalized.LastIndexOf('/');
        // An index of 0 or less gives "", so "file" and "/file" both have the parent "".
        return index <= 0 ? "" : normalized[..index];
    }
}
