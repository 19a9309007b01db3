using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using SolviDor.Core.State;

namespace SolviDor.App.Host;

/// <summary>The messages the host posts to its pages, each {"type": T, T: {...}}.</summary>
internal static class Envelope
{
    private static readonly JsonWriterOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The engine's state; the flyout's also carries the height it may grow to, in css px.</summary>
    public static string State(StateSnapshot snapshot, double? maxHeight = null) => Write(w =>
    {
        w.WriteString("type", "state");
        w.WritePropertyName("state");
        w.WriteRawValue(snapshot.ToJson(), skipInputValidation: true);
        if (maxHeight is { } height)
        {
            w.WriteStartObject("viewport");
            w.WriteNumber("height", Math.Round(height, 2));
            w.WriteEndObject();
        }
    });

    /// <summary>The first-run sheet shown after a sign-in.</summary>
    public static string FirstRun(bool indexing, int? readingCount, bool cloudFilesGate, bool folderExists) => Write(w =>
    {
        w.WriteString("type", "firstrun");
        w.WriteStartObject("firstrun");
        w.WriteBoolean("indexing", indexing);
        if (readingCount is { } count) w.WriteNumber("reading_count", count);
        else w.WriteNull("reading_count");
        w.WriteBoolean("folder_exists", folderExists);
        w.WriteStartObject("gates");
        w.WriteBoolean("cloud_files", cloudFilesGate);
        w.WriteEndObject();
        w.WriteEndObject();
    });

    /// <summary>The outcome of a sign-out the page asked for.</summary>
    public static string SignOutResult(bool ok) => Write(w =>
    {
        w.WriteString("type", "signout_result");
        w.WriteStartObject("signout_result");
        w.WriteBoolean("ok", ok);
        w.WriteEndObject();
    });

    private static string Write(Action<Utf8JsonWriter> body)
    {
        var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer, Options))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
