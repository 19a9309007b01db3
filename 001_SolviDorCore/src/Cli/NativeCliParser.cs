using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SolviDor.Core.Cli;

/// <summary>One parsed <c>zd</c> command line: the verb, its positionals and options, or a usage error.</summary>
public sealed class ParsedCliCommand
{
    /// <summary>Lower-cased verb; "help" when none was given.</summary>
    public string Command { get; set; } = "help";

    /// <summary>Usage error text; when set, nothing else is meaningful.</summary>
    public string? Error { get; set; }

    /// <summary>Arguments after the verb, as typed.</summary>
    public List<string> Positionals { get; } = [];

    /// <summary>--json: print the raw API body.</summary>
    public bool JsonOutput { get; set; }

    /// <summary>-r / --recursive.</summary>
    public bool Recursive { get; set; }

    /// <summary>--path FOLDER, as typed.</summary>
    public string? PathFilter { get; set; }
}

/// <summary>What the MCP bridge needs to know of one JSON-RPC line before sending it on.</summary>
public sealed class JsonRpcLineInfo
{
    /// <summary>True when the message is a request with a non-null "id" (so it expects a reply).</summary>
    public bool HasId { get; init; }

    /// <summary>The "id" value's JSON text as sent (e.g. <c>7</c> or <c>"a"</c>); null without one.</summary>
    public string? RawIdJson { get; init; }
}

/// <summary>Argument parsing and text helpers for the <c>--cli</c> and <c>--mcp</c> modes.</summary>
public static class NativeCliParser
{
    // The app's own test switches that take a value; the shims may pass them ahead of the verb.
    private static readonly string[] ValueSwitches =
    [
        "--test-prefix", "--api-base", "--state-out", "--stop-file", "--control-file", "--test-signin-timeout",
        "--duration", "--install-source", "--expect-state-seconds", "--setup-control-file",
        "--test-update-first-check-seconds", "--test-update-interval-seconds",
    ];

    // Test switches without a value, also skipped.
    private static readonly string[] PlainSwitches =
    [
        "--cli", "--test-follow-handoff", "--headless", "--headless-signin", "--test-no-webview",
        "--migration-dry-run", "--print-identity", "--verify-auto-update", "--simulate-bad-sha", "--simulate-bad-sig",
    ];

    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private const string WindowsBadFileNameChars = "<>:\"/\\|?*";

    /// <summary>
    /// Parses the process arguments: mode and test switches are skipped; --version and
    /// --help/-h win over any verb; an unknown option is an error.
    /// </summary>
    public static ParsedCliCommand Parse(string[] args)
    {
        var cmd = new ParsedCliCommand();
        string? verb = null;
        bool version = false, help = false, sawWord = false, optionsDone = false;
        for (var i = 0; i < (args?.Length ?? 0); i++)
        {
            var a = args![i] ?? "";
            if (!optionsDone && a.StartsWith("-", StringComparison.Ordinal) && a.Length > 1)
            {
                if (ValueSwitches.Contains(a, StringComparer.Ordinal)) { i++; continue; }
                if (PlainSwitches.Contains(a, StringComparer.Ordinal)) continue;
                switch (a)
                {
                    case "--": optionsDone = true; break;
                    case "--version": version = true; break;
                    case "--help" or "-h": help = true; break;
                    case "--json": cmd.JsonOutput = true; break;
                    case "-r" or "--recursive": cmd.Recursive = true; break;
                    case "--path":
                        if (i + 1 >= args.Length)
                            return Fail(cmd, "The --path option needs a folder.");
                        cmd.PathFilter = args[++i];
                        break;
                    default:
                        return Fail(cmd, "Unknown option '" + a + "'. Run 'zd --help' for available commands.");
                }
                continue;
            }

            // The first word may be the shim's own name ("zd ls", "solvidor ls").
            if (verb is null && !sawWord && (a.Equals("zd", StringComparison.OrdinalIgnoreCase) || a.Equals("solvidor", StringComparison.OrdinalIgnoreCase)))
            {
                sawWord = true;
                continue;
            }
            sawWord = true;
            if (verb is null)
                verb = a.Trim().ToLowerInvariant();
            else
                cmd.Positionals.Add(a);
        }

        cmd.Command = version ? "version" : help || string.IsNullOrEmpty(verb) ? "help" : verb!;
        return cmd;
    }

    private static ParsedCliCommand Fail(ParsedCliCommand cmd, string error)
    {
        cmd.Error = error;
        return cmd;
    }

    /// <summary>The usage text printed by <c>zd help</c>, ending in a newline.</summary>
    public static string FormatHelpText(string version) =>
        "zd " + version + " - SolviDor command line\n\n" +
        "Usage: zd <command> [arguments] [--json]\n\n" +
        "Commands:\n" +
        "  version                      Print the version.\n" +
        "  help                         Show this help.\n" +
        "  whoami | status              Show the signed-in account, plan and storage use.\n" +
        "  ls [path] [-r]               List a folder (-r, --recursive: include subfolders).\n" +
        "  search <query> [--path P]    Search file names, optionally under folder P.\n" +
        "  mkdir <path>                 Create a folder.\n" +
        "  rm <path>                    Remove a file or folder.\n" +
        "  mv <from> <to>               Move or rename.\n" +
        "  get <remote> [local]         Download a file.\n" +
        "  put <local> <remote>         Upload a file (a remote ending in / means into that folder).\n" +
        "  brain <query> [--path P]     Ask the SolviDor brain about your files.\n\n" +
        "Options:\n" +
        "  --json                       Print the raw JSON reply of the API.\n" +
        "  -h, --help                   Show this help.\n" +
        "  --version                    Print the version.\n";

    /// <summary>Human size in binary units with one decimal above bytes: "0 B", "512 B", "1.5 MB".</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return Math.Max(bytes, 0).ToString(CultureInfo.InvariantCulture) + " B";
        string[] units = ["KB", "MB", "GB", "TB", "PB", "EB"];
        double value = bytes;
        var u = -1;
        do { value /= 1024; u++; } while (value >= 1024 && u < units.Length - 1);
        return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[u];
    }

    /// <summary>
    /// A vault path as the API takes it: '/' separators, no leading, trailing or repeated '/',
    /// no "." segments. The root ("/") and any path with a ".." segment give "".
    /// </summary>
    public static string NormalizeRemotePath(string? raw)
    {
        var parts = (raw ?? "").Replace('\\', '/').Trim().Split('/')
            .Select(p => p.Trim()).Where(p => p.Length > 0 && p != ".").ToList();
        return parts.Contains("..") ? "" : string.Join("/", parts);
    }

    /// <summary>
    /// The local file name for a download: the remote path's last segment with characters Windows
    /// forbids replaced by '_'; "download" when there is none.
    /// </summary>
    public static string DefaultLocalFileName(string? remotePath)
    {
        var path = NormalizeRemotePath(remotePath);
        var name = path.Substring(path.LastIndexOf('/') + 1);
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(c < ' ' || WindowsBadFileNameChars.IndexOf(c) >= 0 ? '_' : c);
        var clean = sb.ToString().TrimEnd('.', ' ');
        return clean.Length == 0 ? "download" : clean;
    }

    /// <summary>
    /// Looks at one stdin line: a JSON object with a non-null "id" is a request that expects a
    /// reply. Notifications, batches and unreadable lines have no id.
    /// </summary>
    public static JsonRpcLineInfo InspectJsonRpcLine(string? line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line ?? "");
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("id", out var id)
                && id.ValueKind != JsonValueKind.Null)
                return new JsonRpcLineInfo { HasId = true, RawIdJson = id.GetRawText() };
        }
        catch (JsonException)
        {
        }
        return new JsonRpcLineInfo();
    }

    /// <summary>A one-line JSON-RPC 2.0 error reply; the id is echoed verbatim, or null without one.</summary>
    public static string BuildJsonRpcError(string? rawIdJson, int code, string message) =>
        "{\"jsonrpc\":\"2.0\",\"id\":" + (string.IsNullOrWhiteSpace(rawIdJson) ? "null" : rawIdJson!.Trim())
        + ",\"error\":{\"code\":" + code.ToString(CultureInfo.InvariantCulture)
        + ",\"message\":" + JsonSerializer.Serialize(message ?? "", Relaxed) + "}}";
}
