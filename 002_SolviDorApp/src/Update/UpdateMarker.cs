using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolviDor.Core;
using SolviDor.Core.Setup;

namespace SolviDor.App.Update;

/// <summary>
/// Reads, writes and clears the update marker: the record an apply leaves in the updates folder.
/// </summary>
internal static class UpdateMarker
{
    /// <summary>A reason is kept only in the shape of a fixed token; anything else reads as empty.</summary>
    private static readonly Regex ReasonShape = new("^[a-z0-9_]{0,40}$", RegexOptions.CultureInvariant);

    /// <summary>The marker's file, in one installation's data folder.</summary>
    public static string PathOf(AppIdentity identity) => Path.Combine(UpdatesFolder(identity), "last-update.json");

    /// <summary>The updates folder the staged setup also lives in.</summary>
    public static string UpdatesFolder(AppIdentity identity) => Path.Combine(identity.DataFolder, "updates");

    /// <summary>Write-then-move, so a reader never sees a half-written file.</summary>
    public static void Write(AppIdentity identity, UpdateRecord record)
    {
        // Write failures are swallowed: a missing marker later reads as null, which callers treat
        // as failure.
        try
        {
            Directory.CreateDirectory(UpdatesFolder(identity));
            var bytes = new MemoryStream();
            using (var json = new Utf8JsonWriter(bytes))
            {
                json.WriteStartObject();
                json.WriteString("previous", record.Previous);
                json.WriteString("version", record.Version);
                json.WriteString("outcome", record.Outcome);
                // A null reason is stored as empty so the written record always has four string
                // fields.
                json.WriteString("reason", record.Reason ?? "");
                json.WriteEndObject();
            }
            string path = PathOf(identity);
            string temp = path + ".tmp";
            // The fixed ".tmp" name means two concurrent writers for one identity would share it.
            File.WriteAllBytes(temp, bytes.ToArray());
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The record, or <c>null</c> for an absent, malformed or unrecognised one.</summary>
    public static UpdateRecord? Read(AppIdentity identity)
    {
        try
        {
            string path = PathOf(identity);
            if (!File.Exists(path)) return null;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var record = new UpdateRecord { Previous = Text(root, "previous"), Version = Text(root, "version"), Outcome = Text(root, "outcome"), Reason = Text(root, "reason") ?? "" };
            // Both versions must parse, or the whole record is rejected, so the version match in
            // the runner compares real versions.
            if (!VersionCompare.IsValid(record.Previous) || !VersionCompare.IsValid(record.Version)) return null;
            if (record.Outcome is not ("installing" or "updated" or "failed_start" or "failed_install")) return null;
            // An oddly shaped reason is blanked rather than rejecting the record, so the outcome
            // still counts.
            if (!ReasonShape.IsMatch(record.Reason)) record.Reason = "";
            return record;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException) { return null; }
    }

    /// <summary>Forgets the record.</summary>
    public static void Clear(AppIdentity identity)
    {
        // File.Delete on a missing file is not an error, so clearing an absent marker is harmless.
        try { File.Delete(PathOf(identity)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Non-string or missing properties read as null, which then fails the version checks in Read.
    /// </summary>
    private static string? Text(JsonElement root, string name) => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
