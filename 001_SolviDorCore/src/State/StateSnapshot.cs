using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace SolviDor.Core.State;

/// <summary>
/// A move in one file: its name and how far along it is.
/// </summary>
public sealed class LiveTransferInfo
{
    /// <summary>
    /// An empty or null name drops the whole "live_transfer" object from the JSON, whatever the
    /// numbers are.
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// Clamped to 0 to 100 when written; for example 140 is written as 100 and -5 as 0.
    /// </summary>
    public int Percent { get; set; }
    /// <summary>
    /// Negative byte and file counts are written as zero.
    /// </summary>
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
}

/// <summary>A file whose transfer did not finish, and how much of it remains.</summary>
public sealed class UnfinishedTransferInfo
{
    /// <summary>
    /// An empty or null name drops the "unfinished_transfer" object from the JSON.
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// Written as zero when negative.
    /// </summary>
    public long RemainingBytes { get; set; }
}

/// <summary>
/// Everything the pipe schema publishes to Studio.
/// </summary>
public sealed class StateSnapshot
{
    /// <summary>
    /// Extra entries in Recent are kept in memory but never serialised; only the first three are
    /// written.
    /// </summary>
    public const int MaxRecent = 3;
    /// <summary>
    /// Written first as "v", the schema version a reader checks.
    /// </summary>
    public int V { get; set; } = 1;
    public string? State { get; set; }

    /// <summary>Issued reads not yet fetched. Null when there are none to ask about.</summary>
    public int? ReadingCount { get; set; }

    public TransferCounts Transfers { get; set; } = new();

    /// <summary>Events noted but not yet crossed to the server.</summary>
    public int PendingChanges { get; set; }

    public bool Paused { get; set; }

    /// <summary>Null until the server answers.</summary>
    public UsageFigures? Usage { get; set; }

    /// <summary>The plan the account is on. Null for an account that has never had one.</summary>
    public PlanInfo? Plan { get; set; }

    /// <summary>Who is signed in. Null when nobody is.</summary>
    public string? Email { get; set; }

    /// <summary>Newest first. No more than <see cref="MaxRecent"/> are written.</summary>
    public IReadOnlyList<RecentTransfer> Recent { get; set; } = Array.Empty<RecentTransfer>();

    /// <summary>Where the drive is shown in Explorer. Null when there is none.</summary>
    public string? Folder { get; set; }
    public string? Version { get; set; }
    public UpdateStatus? Update { get; set; }
    public StartupStatus Startup { get; set; } = new();
    public GateStatus Gates { get; set; } = new();

    /// <summary>
    /// Written beside the keys in <see cref="JsonKeys"/>. Zero: the key is omitted.
    /// </summary>
    public int StagedCount { get; set; }

    /// <summary>Null when no transfer is running: the key is omitted.</summary>
    public LiveTransferInfo? LiveTransfer { get; set; }

    /// <summary>Null when no unfinished work was found: the key is omitted.</summary>
    public UnfinishedTransferInfo? UnfinishedTransfer { get; set; }

    /// <summary>
    /// Copies every other field by reference into a new snapshot, so nested objects such as
    /// Transfers are shared with the original. A negative staged count becomes 0, which leaves the
    /// key out.
    /// </summary>
    public StateSnapshot WithStudioTransfers(
        int stagedCount,
        LiveTransferInfo? liveTransfer,
        UnfinishedTransferInfo? unfinishedTransfer) => new()
        {
            V = V,
            State = State,
            ReadingCount = ReadingCount,
            Transfers = Transfers,
            PendingChanges = PendingChanges,
            Paused = Paused,
            Usage = Usage,
            Plan = Plan,
            Email = Email,
            Recent = Recent,
            Folder = Folder,
            Version = Version,
            Update = Update,
            Startup = Startup,
            Gates = Gates,
            StagedCount = Math.Max(0, stagedCount),
            LiveTransfer = liveTransfer,
            UnfinishedTransfer = unfinishedTransfer,
        };

    /// <summary>No indentation, relaxed escaping.</summary>
    public string ToJson()
    {
        // The whole document is built in memory and turned into a string once the writer is
        // disposed.
        var buffer = new ArrayBufferWriter<byte>();
        var options = new JsonWriterOptions
        {
            Indented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        // The writer has to be disposed, which flushes it, before WrittenSpan is read below.
        using (var w = new Utf8JsonWriter(buffer, options))
        {
            w.WriteStartObject();
            // The key order follows JsonKeys; keep the two in step when adding or moving a key.
            w.WriteNumber("v", V);
            w.WriteString("state", State);
            WriteNullableNumber(w, "reading_count", ReadingCount);

            w.WriteStartObject("transfers");
            w.WriteNumber("uploading", Transfers.Uploading);
            w.WriteNumber("downloading", Transfers.Downloading);
            w.WriteNumber("waiting", Transfers.Waiting);
            WriteNullableNumber(w, "percent", Transfers.Percent);
            WriteNullableNumber(w, "bytes_done", Transfers.BytesDone);
            WriteNullableNumber(w, "bytes_total", Transfers.BytesTotal);
            w.WriteEndObject();

            w.WriteNumber("pending_changes", PendingChanges);
            w.WriteBoolean("paused", Paused);

            // Usage is written as an explicit null rather than left out, so "usage" is always
            // present.
            if (Usage is null) w.WriteNull("usage");
            else
            {
                w.WriteStartObject("usage");
                w.WriteNumber("used_bytes", Usage.UsedBytes);
                w.WriteNumber("quota_bytes", Usage.QuotaBytes);
                w.WriteEndObject();
            }

            if (Plan is null) w.WriteNull("plan");
            else
            {
                w.WriteStartObject("plan");
                WriteNullableString(w, "name", Plan.Name);
                WriteNullableString(w, "status", Plan.Status);
                WriteNullableString(w, "access", Plan.Access);
                w.WriteEndObject();
            }

            WriteNullableString(w, "email", Email);

            w.WriteStartArray("recent");
            // The post-increment counts before the check, so the loop breaks on the fourth item,
            // after exactly three written.
            var shown = 0;
            foreach (var item in Recent)
            {
                if (shown++ >= MaxRecent) break;
                w.WriteStartObject();
                WriteNullableString(w, "name", item.Name);
                WriteNullableString(w, "direction", item.Direction);
                WriteNullableString(w, "status", item.Status);
                WriteNullableString(w, "reason", item.Reason);
                WriteNullableNumber(w, "percent", item.Percent);
                WriteNullableString(w, "at", item.At);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            WriteNullableString(w, "folder", Folder);
            WriteNullableString(w, "version", Version);

            if (Update is null) w.WriteNull("update");
            else
            {
                w.WriteStartObject("update");
                WriteNullableString(w, "state", Update.State);
                WriteNullableString(w, "version", Update.Version);
                WriteNullableNumber(w, "size_bytes", Update.SizeBytes);
                WriteNullableNumber(w, "percent", Update.Percent);
                WriteNullableString(w, "notes", Update.Notes);
                w.WriteEndObject();
            }

            w.WriteStartObject("startup");
            w.WriteBoolean("enabled", Startup.Enabled);
            w.WriteBoolean("blocked_by_windows", Startup.BlockedByWindows);
            w.WriteEndObject();

            w.WriteStartObject("gates");
            w.WriteBoolean("cloud_files", Gates.CloudFiles);
            w.WriteBoolean("install", Gates.Install);
            w.WriteBoolean("rollback", Gates.Rollback);
            w.WriteBoolean("uninstall", Gates.Uninstall);
            w.WriteBoolean("roundtrip", Gates.Roundtrip);
            w.WriteEndObject();
            // Omitted when zero and omitted when null: an older reader sees the
            // schema exactly as before.
            if (StagedCount > 0) w.WriteNumber("staged_count", StagedCount);
            // The extra keys come after "gates" so that a reader of the older schema finds every
            // earlier key where it was.
            if (LiveTransfer is not null && !string.IsNullOrEmpty(LiveTransfer.Name))
            {
                w.WriteStartObject("live_transfer");
                w.WriteString("name", LiveTransfer.Name);
                w.WriteNumber("percent", Math.Clamp(LiveTransfer.Percent, 0, 100));
                w.WriteNumber("bytes_done", Math.Max(0, LiveTransfer.BytesDone));
                w.WriteNumber("bytes_total", Math.Max(0, LiveTransfer.BytesTotal));
                w.WriteNumber("files_done", Math.Max(0, LiveTransfer.FilesDone));
                w.WriteNumber("files_total", Math.Max(0, LiveTransfer.FilesTotal));
                w.WriteEndObject();
            }
            if (UnfinishedTransfer is not null && !string.IsNullOrEmpty(UnfinishedTransfer.Name))
            {
                w.WriteStartObject("unfinished_transfer");
                w.WriteString("name", UnfinishedTransfer.Name);
                w.WriteNumber("remaining_bytes", Math.Max(0, UnfinishedTransfer.RemainingBytes));
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        // The writer emits UTF-8, so decoding the written span yields the same JSON as a .NET
        // string.
        return UTF8Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static void WriteNullableString(Utf8JsonWriter w, string name, string? value)
    {
        if (value is null) w.WriteNull(name); else w.WriteString(name, value);
    }

    /// <summary>
    /// Int values widen to long implicitly, so this one helper covers both int? and long?.
    /// </summary>
    private static void WriteNullableNumber(Utf8JsonWriter w, string name, long? value)
    {
        if (value is null) w.WriteNull(name); else w.WriteNumber(name, value.Value);
    }

    /// <summary>
    /// The keys <see cref="ToJson"/> always writes, in this order.
    /// </summary>
    public static readonly string[] JsonKeys =
        ["v", "state", "reading_count", "transfers", "pending_changes", "paused", "usage", "plan", "email", "recent",
         "folder", "version", "update", "startup", "gates"];
}
