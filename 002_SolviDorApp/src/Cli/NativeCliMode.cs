/*
 * Runs the command-line mode. Arguments are parsed first; version and help are answered locally,
 * and every other listed command goes to the SolviDor vault API once a sign-in token is confirmed.
 * Run blocks on RunAsync, which builds one VaultApiClient and one cancellation token for the call
 * and hands them to one Handle method per command. Each handler checks its positionals, calls the
 * API, and prints either the raw JSON body (when JsonOutput is set and the handler supports it) or
 * a formatted text view. API failures all go through WriteApiFailure. Exit codes are 0 for
 * success, 1 for runtime or API failures, and 64 for usage errors.
 */
using SolviDor.Core.Api;
using SolviDor.Core.Cli;

namespace SolviDor.App.Cli;

[AppMode("--cli")]
public sealed class NativeCliMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        // Runs before anything is written, so that even parser errors below go out through the
        // attached console.
        CliConsoleSupport.AttachIfInteractive();

        var cmd = NativeCliParser.Parse(args);
        // A non-empty Error from the parser ends the run with 64, the code this class uses for
        // every usage problem.
        if (!string.IsNullOrEmpty(cmd.Error))
        {
            Console.Error.WriteLine(cmd.Error);
            return 64;
        }

        switch (cmd.Command)
        {
            // version and help need no network or sign-in, so they are answered before any
            // credential lookup. The version printed here and the one passed to the help text are
            // separate literals and must be kept equal by hand.
            case "version":
                Console.Out.WriteLine("zd 3.8.0");
                return 0;
            case "help":
                Console.Out.Write(NativeCliParser.FormatHelpText("3.8.0"));
                return 0;
            // Every name in this group must also have a case in RunAsync's switch; a command
            // listed only here reaches RunAsync's default and exits 64 with no message.
            case "whoami":
            case "status":
            case "search":
            case "ls":
            case "rm":
            case "mv":
            case "mkdir":
            case "brain":
            case "get":
            case "put":
                // The async handlers are driven to completion synchronously because Run returns a
                // plain int exit code.
                return RunAsync(cmd, identity).GetAwaiter().GetResult();
            default:
                Console.Error.WriteLine("Unknown command '" + cmd.Command + "'. Run 'zd --help' for available commands.");
                return 64;
        }
    }

    private static async Task<int> RunAsync(ParsedCliCommand cmd, AppIdentity identity)
    {
        // The token is checked before any request, so a user who is not signed in gets one clear
        // message and exit 1 instead of an Unauthorized failure from the first call.
        var tokenSource = new CliCredentialAuthSource(identity);
        if (string.IsNullOrEmpty(tokenSource.Current()))
        {
            Console.Error.WriteLine("Not signed in to SolviDor. Open the SolviDor desktop app and sign in first.");
            return 1;
        }

        // One client and one cancellation token serve the whole command, and both are disposed
        // when the chosen handler returns.
        using var api = new VaultApiClient(identity.ApiBase, tokenSource, null);
        using var cts = new CancellationTokenSource();
        var ct = cts.Token;

        switch (cmd.Command)
        {
            case "whoami":
            case "status":
                // whoami and status are aliases for the same handler.
                return await HandleStatusAsync(api, identity, cmd.JsonOutput, ct).ConfigureAwait(false);
            case "ls":
                return await HandleListAsync(api, cmd, ct).ConfigureAwait(false);
            case "search":
                return await HandleSearchAsync(api, cmd, ct).ConfigureAwait(false);
            case "mkdir":
                return await HandleMkdirAsync(api, cmd, ct).ConfigureAwait(false);
            case "rm":
                return await HandleRemoveAsync(api, cmd, ct).ConfigureAwait(false);
            case "mv":
                return await HandleMoveAsync(api, cmd, ct).ConfigureAwait(false);
            case "get":
                return await HandleGetAsync(api, cmd, ct).ConfigureAwait(false);
            case "put":
                return await HandlePutAsync(api, cmd, ct).ConfigureAwait(false);
            case "brain":
                return await HandleBrainAsync(api, cmd, ct).ConfigureAwait(false);
            default:
                return 64;
        }
    }

    private static async Task<int> HandleStatusAsync(VaultApiClient api, AppIdentity identity, bool jsonOut, CancellationToken ct)
    {
        // JSON mode skips the typed GetUsageAsync call and prints the usage body exactly as the
        // server returned it.
        if (jsonOut)
        {
            var jsonResult = await api.SendStudioJsonAsync("GET", "v1/me/usage", null, ct).ConfigureAwait(false);
            if (!jsonResult.IsOk)
                return WriteApiFailure(jsonResult.Outcome, "status");

            Console.Out.WriteLine(jsonResult.Value!);
            return 0;
        }

        var usage = await api.GetUsageAsync(ct).ConfigureAwait(false);
        if (!usage.IsOk)
            return WriteApiFailure(usage.Outcome, "status");

        var u = usage.Value!;
        // Blank fields fall back to placeholders: no email prints "(signed in)" and no plan name
        // prints "SolviDor". The plan state is appended in parentheses only when present.
        Console.Out.WriteLine("Account:  " + (string.IsNullOrWhiteSpace(u.Email) ? "(signed in)" : u.Email));
        Console.Out.WriteLine("Plan:     " + (string.IsNullOrWhiteSpace(u.PlanName) ? "SolviDor" : u.PlanName) + (string.IsNullOrWhiteSpace(u.PlanState) ? "" : " (" + u.PlanState + ")"));
        // The limit is shown only when positive: a limit of 0 prints just the used amount, while a
        // positive limit prints "used / limit".
        Console.Out.WriteLine("Storage:  " + NativeCliParser.FormatBytes(u.UsedBytes) + (u.LimitBytes > 0 ? " / " + NativeCliParser.FormatBytes(u.LimitBytes) : ""));
        Console.Out.WriteLine("API:      " + identity.ApiBase);
        return 0;
    }

    private static async Task<int> HandleListAsync(VaultApiClient api, ParsedCliCommand cmd, CancellationToken ct)
    {
        // Without a path argument, path stays empty and no path parameter is added, so the listing
        // covers the server's default location.
        var path = cmd.Positionals.Count > 0 ? NativeCliParser.NormalizeRemotePath(cmd.Positionals[0]) : "";
        // At most 1000 entries are requested in one call, and the recursive flag is always sent
        // explicitly as true or false.
        var query = new System.Text.StringBuilder("v1/files?limit=1000");
        query.Append(cmd.Recursive ? "&recursive=true" : "&recursive=false");
        // The path is URI-escaped, so spaces and ampersands in folder names cannot break the query
        // string.
        if (!string.IsNullOrEmpty(path))
            query.Append("&path=").Append(Uri.EscapeDataString(path));

        var listing = await api.SendStudioJsonAsync("GET", query.ToString(), null, ct).ConfigureAwait(false);
        if (!listing.IsOk)
            return WriteApiFailure(listing.Outcome, "ls");

        if (cmd.JsonOutput)
        {
            Console.Out.WriteLine(listing.Value!);
            return 0;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(listing.Value!);
            var root = doc.RootElement;
            var printed = 0;

            // Directories print before files. Entries without a string path are skipped and not
            // counted, and a missing or non-array section is ignored.
            if (root.TryGetProperty("directories", out var dirs) && dirs.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var dir in dirs.EnumerateArray())
                {
                    var p = ReadJsonStr(dir, "path");
                    if (string.IsNullOrEmpty(p)) continue;
                    // Trailing slashes are normalised: both "a/b" and "a/b/" print as "DIR
                    // a/b/".
                    Console.Out.WriteLine("DIR        " + p.TrimEnd('/') + "/");
                    printed++;
                }
            }

            if (root.TryGetProperty("files", out var files) && files.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var file in files.EnumerateArray())
                {
                    var p = ReadJsonStr(file, "path");
                    if (string.IsNullOrEmpty(p)) continue;
                    var size = ReadJsonLong(file, "size", 0);
                    // Sizes are padded to 11 characters so file paths line up with the
                    // 11-character "DIR        " prefix; a missing or non-integer size shows as 0.
                    Console.Out.WriteLine(NativeCliParser.FormatBytes(size).PadRight(11) + p);
                    printed++;
                }
            }

            // "(empty)" also appears when entries existed but every one lacked a usable path.
            if (printed == 0)
                Console.Out.WriteLine("(empty)");

            return 0;
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON parse errors are turned into exit 1 here, and the unreadable body is not
            // echoed.
            Console.Error.WriteLine("Received an unreadable directory listing from the SolviDor API.");
            return 1;
        }
    }

    private static async Task<int> HandleSearchAsync(VaultApiClient api, ParsedCliCommand cmd, CancellationToken ct)
    {
        if (cmd.Positionals.Count == 0)
        {
            Console.Error.WriteLine("Usage: zd search <query> [--path <folder>]");
            return 64;
        }

        // All positionals are joined with single spaces, so `zd search annual report` searches for
        // "annual report".
        var query = string.Join(" ", cmd.Positionals).Trim();
        if (cmd.JsonOutput)
        {
            var url = new System.Text.StringBuilder("v1/search?query=").Append(Uri.EscapeDataString(query));
            // PathFilter is sent as given; unlike the ls and mkdir arguments, it is not passed
            // through NormalizeRemotePath.
            if (!string.IsNullOrEmpty(cmd.PathFilter))
                url.Append("&path=").Append(Uri.EscapeDataString(cmd.PathFilter));

            var search = await api.SendStudioJsonAsync("GET", url.ToString(), null, ct).ConfigureAwait(false);
            if (!search.IsOk)
                return WriteApiFailure(search.Outcome, "search");

            Console.Out.WriteLine(search.Value!);
            return 0;
        }

        // Text mode uses the typed SearchAsync result instead of parsing JSON here.
        var matches = await api.SearchAsync(query, cmd.PathFilter, ct).ConfigureAwait(false);
        if (!matches.IsOk)
            return WriteApiFailure(matches.Outcome, "search");

        if (matches.Value!.Count == 0)
        {
            Console.Out.WriteLine("No matches.");
            return 0;
        }

        foreach (var match in matches.Value)
        {
            // Matches use the same column layout as ls: folders get the DIR prefix and a trailing
            // slash, and files get a padded size.
            if (match.IsFolder)
                Console.Out.WriteLine("DIR        " + match.Path.TrimEnd('/') + "/");
            else
                Console.Out.WriteLine(NativeCliParser.FormatBytes(match.Size).PadRight(11) + match.Path);
        }

        return 0;
    }

    private static async Task<int> HandleMkdirAsync(VaultApiClient api, ParsedCliCommand cmd, CancellationToken ct)
    {
        if (cmd.Positionals.Count < 1)
        {
            Console.Error.WriteLine("Usage: zd mkdir <path>");
            return 64;
        }

        // A path that normalises to empty is rejected with 64 rather than sent to the server.
        var target = NativeCliParser.NormalizeRemotePath(cmd.Positionals[0]);
        if (string.IsNullOrEmpty(target))
        {
            Console.Error.WriteLine("A folder path is required.");
            return 64;
        }

        // Building the body with JsonSerializer escapes quotes and backslashes in the folder name.
        var body = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> { ["path"] = target });
        var result = await api.SendStudioJsonAsync("POST", "v1/files/mkdir", body, ct).ConfigureAwait(false);
        if (!result.IsOk)
            return WriteApiFailure(result.Outcome, "mkdir");

        Console.Out.WriteLine("Created folder: " + target);
        return 0;
    }

    private static async Task<int> HandleRemoveAsync(VaultApiClient api, ParsedCliCommand cmd, CancellationToken ct)
    {
        if (cmd.Positionals.Count < 1)
        {
            Console.Error.WriteLine("Usage: zd rm <path>");
            return 64;
        }

        var target = NativeCliParser.NormalizeRemotePath(cmd.Positionals[0]);
        if (string.IsNullOrEmpty(target))
        {
            Console.Error.WriteLine("A remote file path is required.");
            return 64;
        }

        // Removal is a single DeleteAsync call, with no confirmation prompt and no existence check
        // first.
        var result = await api.DeleteAsync(target, ct).ConfigureAwait(false);
        if (!result.IsOk)
            return WriteApiFailure(result.Outcome, "rm");

        Console.Out.WriteLine("Removed: " + target);
        return 0;
    }

    private static async Task<int> HandleMoveAsync(VaultApiClient api, ParsedCliCommand cmd, CancellationToken ct)
    {
        if (cmd.Positionals.Count < 2)
        {
            Console.Error.WriteLine("Usage: zd mv <from> <to>");
            return 64;
        }

        var from = NativeCliParser.NormalizeRemotePath(cmd.Positionals[0]);
        var to = NativeCliParser.NormalizeRemotePath(cmd.Positionals[1]);
        // Both paths must still be non-empty after normalisation, or nothing is sent.
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
        {
            Console.Error.WriteLine("Both source and destination paths are required.");
            return 64;
        }

        var result = await api.MoveAsync(from, to, ct).ConfigureAwait(false);
        if (!result.IsOk)
            return WriteApiFailure(result.Outcome, "mv");

        Console.Out.WriteLine("Moved: " + from + " -> " + to);
        return 0;
    }

    private static async Task<int> HandleGetAsync(VaultApiClient api, ParsedCliCommand cmd, CancellationToken ct)
    {
        if (cmd.Positionals.Count < 1)
        {
            Console.Error.WriteLine("Usage: zd get <remote> [local]");
            return 64;
        }

        var remote = NativeCliParser.NormalizeRemotePath(cmd.Positionals[0]);
        if (string.IsNullOrEmpty(remote))
        {
            Console.Error.WriteLine("A remote file path is required.");
            return 64;
        }

        // With no local argument, the file goes to the current directory under the name
        // DefaultLocalFileName derives from the remote path. If an existing directory is given,
        // that same name is appended inside it.
        var localTarget = cmd.Positionals.Count >= 2
            ? cmd.Positionals[1]
            : Path.Combine(Directory.GetCurrentDirectory(), NativeCliParser.DefaultLocalFileName(remote));

        if (Directory.Exists(localTarget))
            localTarget = Path.Combine(localTarget, NativeCliParser.DefaultLocalFileName(remote));

        // The remote read comes before any local change, so a failed request creates neither
        // folders nor the output file.
        var range = await api.ReadRangeAsync(remote, 0, 0, ct).ConfigureAwait(false);
        if (!range.IsOk)
            return WriteApiFailure(range.Outcome, "get");

        // GetFullPath makes a bare file name resolve to the current directory, so its parent is
        // never empty. Missing parent folders are created.
        var parent = Path.GetDirectoryName(Path.GetFullPath(localTarget));
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        long written = 0;
        // FileMode.Create overwrites an existing file. The copy runs in 81920-byte chunks, and
        // written counts the bytes actually received, which is the size reported afterwards.
        using (var remoteStream = range.Value!)
        using (var output = new FileStream(localTarget, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await remoteStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                written += read;
            }
        }

        Console.Out.WriteLine("Downloaded " + remote + " -> " + localTarget + " (" + NativeCliParser.FormatBytes(written) + ")");
        return 0;
    }

    private static async Task<int> HandlePutAsync(VaultApiClient api, ParsedCliCommand cmd, CancellationToken ct)
    {
        if (cmd.Positionals.Count < 2)
        {
            Console.Error.WriteLine("Usage: zd put <local> <remote>");
            return 64;
        }

        var localSource = cmd.Positionals[0];
        var remoteTarget = NativeCliParser.NormalizeRemotePath(cmd.Positionals[1]);
        // The local file must exist before the remote name is worked out; a missing file is a
        // runtime error (1), not a usage error.
        if (!File.Exists(localSource))
        {
            Console.Error.WriteLine("Local file not found: " + localSource);
            return 1;
        }

        // An argument that normalises to empty uploads under the local file name. An argument
        // ending in / or \ is treated as a folder, so `put a.txt docs/` appends "/a.txt" to the
        // normalised folder. Any other argument is the full remote file name.
        if (string.IsNullOrEmpty(remoteTarget))
            remoteTarget = Path.GetFileName(localSource);
        else if (cmd.Positionals[1].EndsWith("/", StringComparison.Ordinal) ||
                 cmd.Positionals[1].EndsWith("\\", StringComparison.Ordinal))
            remoteTarget = remoteTarget + "/" + Path.GetFileName(localSource);

        // The length is read once and used both for UploadAsync and for the success message.
        var info = new FileInfo(localSource);
        // The stream is open only for the upload. On failure, the using block closes it before the
        // exit code is returned.
        using (var input = new FileStream(localSource, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
        {
            var result = await api.UploadAsync(remoteTarget, input, info.Length, ct).ConfigureAwait(false);
            if (!result.IsOk)
                return WriteApiFailure(result.Outcome, "put");
        }

        Console.Out.WriteLine("Uploaded " + localSource + " -> " + remoteTarget + " (" + NativeCliParser.FormatBytes(info.Length) + ")");
        return 0;
    }

    private static async Task<int> HandleBrainAsync(VaultApiClient api, ParsedCliCommand cmd, CancellationToken ct)
    {
        if (cmd.Positionals.Count == 0)
        {
            Console.Error.WriteLine("Usage: zd brain <query> [--path <folder>]");
            return 64;
        }

        // Positionals are joined with spaces as in search. The path key is added to the request
        // body only when a filter was given.
        var query = string.Join(" ", cmd.Positionals).Trim();
        var body = new Dictionary<string, object?> { ["query"] = query };
        if (!string.IsNullOrEmpty(cmd.PathFilter))
            body["path"] = cmd.PathFilter;

        var json = System.Text.Json.JsonSerializer.Serialize(body);
        var result = await api.SendStudioJsonAsync("POST", "v1/query", json, ct).ConfigureAwait(false);
        if (!result.IsOk)
            return WriteApiFailure(result.Outcome, "brain");

        if (cmd.JsonOutput)
        {
            Console.Out.WriteLine(result.Value!);
            return 0;
        }

        // Text output prefers the "markdown" string field. A body that is not JSON, lacks that
        // field, or has it blank falls through to printing the raw body, so this command exits 0
        // whenever the request itself succeeded.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(result.Value!);
            var markdown = ReadJsonStr(doc.RootElement, "markdown");
            if (!string.IsNullOrWhiteSpace(markdown))
            {
                Console.Out.WriteLine(markdown);
                return 0;
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        Console.Out.WriteLine(result.Value!);
        return 0;
    }

    /// <summary>
    /// Every branch writes one line to stderr and returns 1. Outcomes without a specific message
    /// name the command verb and the outcome value, e.g. "SolviDor ls failed (…)".
    /// </summary>
    private static int WriteApiFailure(ApiOutcome outcome, string verb)
    {
        switch (outcome)
        {
            case ApiOutcome.Unauthorized:
                Console.Error.WriteLine("Authentication expired or missing. Open SolviDor to sign in again.");
                return 1;
            case ApiOutcome.SubscriptionRequired:
                Console.Error.WriteLine("This SolviDor action requires an active plan.");
                return 1;
            case ApiOutcome.NotFound:
                Console.Error.WriteLine("Path not found.");
                return 1;
            case ApiOutcome.QuotaExceeded:
                Console.Error.WriteLine("Storage quota exceeded.");
                return 1;
            case ApiOutcome.ReadOnly:
                Console.Error.WriteLine("Account is currently read-only.");
                return 1;
            case ApiOutcome.Unreachable:
                Console.Error.WriteLine("Could not reach the SolviDor API (offline or network error).");
                return 1;
            default:
                Console.Error.WriteLine("SolviDor " + verb + " failed (" + outcome + ").");
                return 1;
        }
    }

    /// <summary>
    /// Returns null when the element is not an object, the property is missing, or its value is not
    /// a JSON string (numbers and null included).
    /// </summary>
    private static string? ReadJsonStr(System.Text.Json.JsonElement el, string name)
    {
        if (el.ValueKind == System.Text.Json.JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
            return v.GetString();
        return null;
    }

    /// <summary>
    /// Only JSON numbers that fit in a long are accepted; 12.5, a value beyond the Int64 range, or
    /// the string "12" all yield fallback.
    /// </summary>
    private static long ReadJsonLong(System.Text.Json.JsonElement el, string name, long fallback)
    {
        if (el.ValueKind == System.Text.Json.JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt64(out var n))
            return n;
        return fallback;
    }
}
