/*
 * Implements the Windows side of the studio platform the Core calls into. It lists drives and
 * advisor scan roots, and walks a source path into candidate files, skipping the sync root,
 * placeholder files and chosen names; it then deletes or links files the Core has handled. Small
 * JSON state files and a machine id live in a "studio" subfolder of the app's data folder, which
 * the constructor creates first. For agent runs it writes a workspace with bundled files, an MCP
 * bridge script and its configs, locates the agent CLIs, keeps provider keys in the Windows
 * credential store, and launches one CLI turn whose output is streamed line by line. Core paths
 * pass through Local on the way in and Win on the way out.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using SolviDor.App.Native;
using SolviDor.App.Setup;
using SolviDor.Core;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>
/// Its instance fields are read-only values fixed in the constructor; anything else it keeps is
/// written to disk or to the credential store.
/// </summary>
internal sealed class WindowsStudioPlatform : IStudioPlatform
{
    /// <summary>
    /// These attribute bits, together with ReparsePoint, mark a file as a placeholder in
    /// TryCollectFileInfo; a file with any of them set is counted in skippedStubs instead of being
    /// collected.
    /// </summary>
    private const int AttrOffline = 0x1000;
    private const int AttrRecallOnOpen = 0x40000;
    private const int AttrUnpinned = 0x100000;
    private const int AttrRecallOnDataAccess = 0x400000;

    private readonly AppIdentity _identity;
    private readonly ILog _log;
    private readonly string _studioDataFolder;
    /// <summary>
    /// Read once at construction, so it stays stable for the life of the object and across runs
    /// while machine-id.txt survives.
    /// </summary>
    private readonly string _machineId;

    /// <summary>
    /// Folder names that InspectSourcePath never descends into at any depth, whatever skipVcs says;
    /// each folder's own name is matched, ignoring case, so "D:\Games\SteamLibrary" is always
    /// pruned.
    /// </summary>
    private static readonly HashSet<string> ProtectedDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "AppData",
        "$Recycle.Bin", "System Volume Information", "Recovery", "PerfLogs", "WindowsApps",
        "SteamLibrary", "Epic Games", "Riot Games", "Package Cache",
    };

    /// <summary>
    /// Pruned only when the caller passes skipVcs; the match is on the name alone, so any user
    /// folder called "Library", "target" or "Temp" is skipped too.
    /// </summary>
    private static readonly HashSet<string> VcsAndBuildNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", "node_modules", "bin", "obj", ".vs", ".next", "dist", ".venv", "venv",
        "__pycache__", "target", "Library", "Temp", "tmp",
    };

    /// <summary>
    /// The studio folder must exist before LoadOrCreateMachineId runs, because that method writes
    /// machine-id.txt into it; a null log becomes NullLog so later Warn calls need no null check.
    /// </summary>
    public WindowsStudioPlatform(AppIdentity identity, ILog log)
    {
        _identity = identity;
        _log = log ?? NullLog.Instance;
        _studioDataFolder = Path.Combine(identity.DataFolder, "studio");
        Directory.CreateDirectory(_studioDataFolder);
        _machineId = LoadOrCreateMachineId();
    }

    // The Core speaks Windows paths ("C:\a\b"). Where '\' is no separator (Mono elsewhere) they map
    // onto the local file system by their separators, and paths handed back take the Windows form.
    private static string Local(string path) => Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', '/');
    private static string Win(string path) => Path.DirectorySeparatorChar == '\\' ? path : path.Replace('/', '\\');

    /// <summary>
    /// InspectSourcePath treats this folder and everything below it as off-limits, both as a source
    /// and as a subfolder met during a walk.
    /// </summary>
    public string SyncRootPath => _identity.SyncRootFolder;
    public string MachineName => Environment.MachineName;
    public string MachineId => _machineId;

    /// <summary>
    /// Test identities keep the agent workspace inside their own data folder, so a test run never
    /// writes ".solvidor-agent" into the user's profile.
    /// </summary>
    public string AgentWorkspaceFolder =>
        _identity.IsTest
            ? Path.Combine(_identity.DataFolder, "solvidor-agent")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".solvidor-agent");

    /// <summary>
    /// Only ready fixed and removable drives are listed, so network, optical and RAM drives are
    /// left out. An exception from enumeration or from reading a size ends the loop and returns the
    /// drives gathered so far, which may be none.
    /// </summary>
    public IReadOnlyList<LocalDriveSnapshot> GetDrives()
    {
        var list = new List<LocalDriveSnapshot>();
        // Mono reports no System folder (""), which GetPathRoot refuses; C:\ stands in.
        var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // The system root is the root of the System folder: "C:\Windows\System32" gives "C:\", and
        // each drive's root is compared with it to set IsSystemDrive.
        var systemRoot = Path.GetPathRoot(systemFolder.Length > 0 ? systemFolder : "C:\\") ?? "C:\\";

        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady) continue;
                if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) continue;

                var isSystem = string.Equals(drive.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase);
                string label;
                // Reading the label can throw on some volumes; an empty label then falls back to
                // the bare drive name below.
                try { label = drive.VolumeLabel; }
                catch { label = ""; }

                // Example: drive "D:\" labelled "Data" shows as "Data (D:)", and with no label it
                // shows as "D:".
                var display = string.IsNullOrWhiteSpace(label)
                    ? drive.Name.TrimEnd('\\')
                    : label + " (" + drive.Name.TrimEnd('\\') + ")";

                list.Add(new LocalDriveSnapshot
                {
                    Name = display,
                    RootPath = drive.RootDirectory.FullName,
                    IsSystemDrive = isSystem,
                    IsRemovable = drive.DriveType == DriveType.Removable,
                    TotalBytes = drive.TotalSize,
                    FreeBytes = drive.AvailableFreeSpace,
                });
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Builds the folders the advisor may scan: the user's common folders first, then each
    /// non-system drive marked as external. Each common folder is tried both as a profile subfolder
    /// and through the known-folder lookup, so one that lives outside the profile is still found.
    /// </summary>
    public IReadOnlyList<LocalScanFolderRoot> GetAdvisorRoots()
    {
        var roots = new List<LocalScanFolderRoot>();

        // Skips blank paths, which GetFolderPath returns for a folder it cannot resolve, and
        // folders that do not exist, so a missing known folder adds nothing.
        void TryAdd(string label, string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            if (!Directory.Exists(folder)) return;
            roots.Add(new LocalScanFolderRoot { Label = label, FullPath = folder, IsExternalDrive = false });
        }

        if (_identity.IsTest)
        {
            // Isolated test profile — only scan data from SolviDor-Test build.
            var testDownloads = Path.Combine(_identity.DataFolder, "advisor-scan");
            // In test mode no drives are added; when the test folder is absent the list comes back
            // empty.
            if (Directory.Exists(testDownloads))
                roots.Add(new LocalScanFolderRoot { Label = "Test Downloads", FullPath = testDownloads, IsExternalDrive = false });
            return roots;
        }

        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        TryAdd("Downloads", Path.Combine(user, "Downloads"));
        TryAdd("Desktop", Path.Combine(user, "Desktop"));
        TryAdd("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        TryAdd("Videos", Path.Combine(user, "Videos"));
        TryAdd("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        TryAdd("Documents", Path.Combine(user, "Documents"));
        TryAdd("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        TryAdd("Pictures", Path.Combine(user, "Pictures"));
        TryAdd("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));

        // Non-system drives, skipping removable Windows installer media.
        foreach (var drive in GetDrives())
        {
            // The system drive is reached only through the user folders added above, never as a
            // whole-drive root.
            if (drive.IsSystemDrive) continue;
            if (!Directory.Exists(drive.RootPath)) continue;
            // A removable drive with sources\boot.wim at its root is treated as installer media
            // and left out.
            if (drive.IsRemovable && System.IO.File.Exists(Path.Combine(drive.RootPath, "sources", "boot.wim"))) continue;
            roots.Add(new LocalScanFolderRoot
            {
                Label = drive.Name,
                FullPath = drive.RootPath,
                IsExternalDrive = true,
            });
        }

        return roots;
    }

    /// <summary>
    /// Resolves the source to a full Windows-form path, then either collects that one file or walks
    /// the directory tree depth-first with an explicit stack. skippedStubs counts a source inside
    /// the sync root (once, with nothing returned) as well as placeholder files; sourceIsDirectory
    /// is true only when the walk runs. Blank, unresolvable or missing paths return an empty list.
    /// </summary>
    public IReadOnlyList<LocalCandidateFile> InspectSourcePath(string sourcePath, bool skipVcs, bool skipConfigs, bool skipEnvKeys, out int skippedStubs, out bool sourceIsDirectory)
    {
        skippedStubs = 0;
        sourceIsDirectory = false;
        var results = new List<LocalCandidateFile>();
        if (string.IsNullOrWhiteSpace(sourcePath)) return results;

        string fullSource;
        // GetFullPath throws on malformed paths or invalid characters, and such input yields no
        // files.
        try { fullSource = Win(Path.GetFullPath(Local(sourcePath))); }
        catch { return results; }

        // The trailing separator makes the prefix test match whole path segments: with a sync root
        // of "C:\SolviDor", "C:\SolviDor\x" matches but "C:\SolviDorOld" does not, and the
        // equality test catches the root itself.
        var syncRoot = Win(SyncRootPath).TrimEnd('\\') + "\\";
        if (string.Equals(fullSource.TrimEnd('\\'), Win(SyncRootPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
            fullSource.StartsWith(syncRoot, StringComparison.OrdinalIgnoreCase))
        {
            skippedStubs++;
            return results;
        }

        if (File.Exists(Local(fullSource)))
        {
            // For a single file, RootPath is that file's own full path.
            TryCollectFileInfo(new FileInfo(Local(fullSource)), fullSource, skipConfigs, skipEnvKeys, results, ref skippedStubs);
            return results;
        }

        if (!Directory.Exists(Local(fullSource))) return results;
        sourceIsDirectory = true;

        // Only a subfolder equal to the sync root is pruned during the walk; the source itself
        // cannot lie inside it, since that case has already returned.
        var syncRootNorm = Win(SyncRootPath).TrimEnd('\\');
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(Local(fullSource)));

        // Popping reverses the push order, so results follow no sorted order and sibling folders
        // come out in reverse of enumeration.
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            // An access or I/O error ends work on the current directory only; subfolders pushed
            // before the error are still walked, while files not yet reached in that directory are
            // not collected.
            try
            {
                // Junction and symlink folders are not entered; this also applies to the source
                // itself, so a source that is a reparse point yields no files.
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                foreach (var sub in dir.EnumerateDirectories())
                {
                    var nm = sub.Name;
                    if (ProtectedDirNames.Contains(nm)) continue;
                    if (skipVcs && VcsAndBuildNames.Contains(nm)) continue;
                    if (string.Equals(Win(sub.FullName).TrimEnd('\\'), syncRootNorm, StringComparison.OrdinalIgnoreCase)) continue;
                    stack.Push(sub);
                }

                // Each file carries the chosen source as its RootPath, so every result can be
                // related back to the folder that was picked.
                foreach (var file in dir.EnumerateFiles())
                    TryCollectFileInfo(file, fullSource, skipConfigs, skipEnvKeys, results, ref skippedStubs);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        return results;
    }

    /// <summary>
    /// Checks run in order: Thumbs.db, desktop.ini and "~$" lock files; then env and key files when
    /// skipEnvKeys is set; then any dot-file when skipConfigs is set; then the placeholder
    /// attributes. Only the last check adds to skippedStubs, and the others drop the file silently.
    /// An error while reading the attributes or length also drops the file.
    /// </summary>
    private static void TryCollectFileInfo(
        FileInfo info,
        string rootPath,
        bool skipConfigs,
        bool skipEnvKeys,
        List<LocalCandidateFile> list,
        ref int skippedStubs)
    {
        try
        {
            var name = info.Name;
            if (string.Equals(name, "Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("~$", StringComparison.Ordinal))
                return;

            // Example: ".env.local" and "server.pem" are dropped, while "env.txt" is kept.
            if (skipEnvKeys && (string.Equals(name, ".env", StringComparison.OrdinalIgnoreCase) ||
                                name.StartsWith(".env.", StringComparison.OrdinalIgnoreCase) ||
                                name.EndsWith(".pem", StringComparison.OrdinalIgnoreCase) ||
                                name.EndsWith(".key", StringComparison.OrdinalIgnoreCase) ||
                                name.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)))
                return;

            // With skipConfigs set, ".gitignore" is dropped even when skipEnvKeys is false.
            if (skipConfigs && name.StartsWith(".", StringComparison.Ordinal))
                return;

            // A reparse point, or any file marked offline, recall-on-open, recall-on-data-access
            // or unpinned, is treated as a placeholder whose data may not be on the local disk.
            var attrs = (int)info.Attributes;
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                (attrs & AttrOffline) != 0 ||
                (attrs & AttrRecallOnDataAccess) != 0 ||
                (attrs & AttrRecallOnOpen) != 0 ||
                (attrs & AttrUnpinned) != 0)
            {
                skippedStubs++;
                return;
            }

            // The size and times are captured at scan time; DeleteVerifiedLocalFile later compares
            // a size against the file's length at that moment.
            list.Add(new LocalCandidateFile
            {
                FullPath = Win(info.FullName),
                RootPath = rootPath,
                SizeBytes = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc,
                AccessedUtc = info.LastAccessTimeUtc,
            });
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file open while another process holds it for writing; the 64
    /// KiB buffer and SequentialScan suit reading whole files front to back.
    /// </summary>
    public Stream OpenLocalRead(string fullPath)
        => new FileStream(Local(fullPath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);

    /// <summary>
    /// Deletes only when the file still exists, is not a reparse point, and its length equals
    /// verifiedSize; a file that grew from 1000 to 1200 bytes is kept and false is returned.
    /// ReadOnly is cleared first because File.Delete refuses read-only files. Returns true only
    /// when the file is gone afterwards, and any exception gives false.
    /// </summary>
    public bool DeleteVerifiedLocalFile(string fullPath, long verifiedSize)
    {
        fullPath = Local(fullPath);
        try
        {
            if (!File.Exists(fullPath)) return false;
            var info = new FileInfo(fullPath);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            if (info.Length != verifiedSize) return false;
            if ((info.Attributes & FileAttributes.ReadOnly) != 0)
                info.Attributes &= ~FileAttributes.ReadOnly;
            File.Delete(fullPath);
            return !File.Exists(fullPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes a folder only if it has no subfolders and holds nothing but Thumbs.db or desktop.ini
    /// files, or no files at all. Every name is checked before anything is deleted, so a folder
    /// with one real file is left untouched. If a junk file cannot be deleted the method returns
    /// false, with any earlier junk files already gone.
    /// </summary>
    public bool TryDeleteEmptyOrJunkFolder(string folderPath)
    {
        folderPath = Local(folderPath);
        try
        {
            if (!Directory.Exists(folderPath)) return false;
            if (Directory.EnumerateDirectories(folderPath).Any()) return false;
            var files = Directory.GetFiles(folderPath);
            foreach (var f in files)
            {
                var n = Path.GetFileName(f);
                if (!string.Equals(n, "Thumbs.db", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(n, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            foreach (var f in files)
            {
                try { File.Delete(f); }
                catch { return false; }
            }

            // The non-recursive delete throws if something appeared since the checks, and the
            // catch turns that into false.
            Directory.Delete(folderPath, false);
            return !Directory.Exists(folderPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// ShellLink.Create runs on a new thread set to a single-threaded apartment, as shell COM
    /// objects expect, and the caller blocks in Join until it ends. The working folder is the
    /// target's parent, or the sync root when the target has none; the running executable's path,
    /// or the target when it is unknown, and a fixed text are also passed.
    /// </summary>
    public bool CreateShortcut(string shortcutFilePath, string targetPath)
    {
        (shortcutFilePath, targetPath) = (Local(shortcutFilePath), Local(targetPath));
        var created = false;
        var thread = new Thread(() =>
        {
            var workingDir = Path.GetDirectoryName(targetPath) ?? SyncRootPath;
            var exe = Environment.ProcessPath ?? targetPath;
            // The lambda writes the captured flag, and Join guarantees the calling thread sees
            // that write.
            created = ShellLink.Create(shortcutFilePath, targetPath, "", workingDir, exe, "Moved to SolviDor");
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return created;
    }

    /// <summary>
    /// Path.GetFileName strips any folder part, so a state name like "..\x.json" reads "x.json"
    /// from the studio folder; a missing file or any error gives null.
    /// </summary>
    public string? ReadJsonState(string stateName)
    {
        try
        {
            var path = Path.Combine(_studioDataFolder, Path.GetFileName(stateName));
            return File.Exists(path) ? File.ReadAllText(path, System.Text.Encoding.UTF8) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes to "&lt;name&gt;.tmp" and then moves it over the target with overwrite, so the state
    /// file is replaced in one move rather than rewritten in place. Null content writes an empty
    /// file, and failures are swallowed, leaving the previous state as it was.
    /// </summary>
    public void WriteJsonState(string stateName, string jsonContent)
    {
        try
        {
            var path = Path.Combine(_studioDataFolder, Path.GetFileName(stateName));
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, jsonContent ?? "", System.Text.Encoding.UTF8);
            File.Move(tmp, path, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps four fixed keys to config files in the profile or the agent workspace; an unknown key,
    /// a missing file, a file over 2 MiB (2,097,152 bytes) or a read error gives null.
    /// </summary>
    public string? ReadAiDiscoveryFile(string configKey)
    {
        try
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string path;
            // The key is trimmed and lower-cased, so " CODEX_CONFIG " selects the same file as
            // "codex_config"; a null key becomes "" and falls to the default.
            switch ((configKey ?? "").Trim().ToLowerInvariant())
            {
                case "claude_settings":
                    path = Path.Combine(userProfile, ".claude", "settings.json");
                    break;
                case "claude_config":
                    path = Path.Combine(userProfile, ".claude.json");
                    break;
                case "codex_config":
                    path = Path.Combine(userProfile, ".codex", "config.toml");
                    break;
                case "workspace_mcp":
                    path = Path.Combine(AgentWorkspaceFolder, ".mcp.json");
                    break;
                default:
                    return null;
            }

            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            if (info.Length > 2 * 1024 * 1024) return null;
            return File.ReadAllText(path, System.Text.Encoding.UTF8);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Bundled files are updated with a manifest of the hashes written last time. A file whose
    /// content differs from the new bundle and that ShouldOverwriteExisting does not allow to be
    /// replaced keeps its content, and the new version goes to .solvidor-updates under the same
    /// relative path. An unreadable manifest is treated as empty, and any failure is logged by
    /// exception type only.
    /// </summary>
    public void SyncAgentWorkspace(IReadOnlyDictionary<string, string> bundledFiles, string bridgePipeName, string bridgeKey)
    {
        try
        {
            var workspace = AgentWorkspaceFolder;
            Directory.CreateDirectory(workspace);
            var manifestPath = Path.Combine(workspace, ".solvidor-manifest.json");
            // Maps manifest keys to the hashes last written; a parse error leaves it empty, so
            // ShouldOverwriteExisting then sees no previous hash for any file.
            var prev = new Dictionary<string, string>(StringComparer.Ordinal);
            if (File.Exists(manifestPath))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath, System.Text.Encoding.UTF8));
                    if (doc.RootElement.TryGetProperty("files", out var filesEl) && filesEl.ValueKind == JsonValueKind.Object)
                        foreach (var p in filesEl.EnumerateObject())
                            prev[p.Name] = p.Value.GetString() ?? "";
                }
                catch
                {
                }
            }

            var manifest = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in bundledFiles)
            {
                // Bundle keys use '/' separators; converting them nests the file on the local file
                // system, so "docs/a.md" lands in workspace\docs\a.md on Windows.
                var rel = kv.Key.Replace('/', Path.DirectorySeparatorChar);
                var dest = Path.Combine(workspace, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                var content = kv.Value;
                var bundledSha = AgentWorkspaceLogic.ComputeSha256Hex(content);
                // Every bundled file's hash goes into the new manifest, whether the file was
                // written, parked in the updates folder or left alone, so the next run compares
                // against this bundle.
                manifest[kv.Key] = bundledSha;
                var existing = File.Exists(dest) ? File.ReadAllText(dest, System.Text.Encoding.UTF8) : null;
                prev.TryGetValue(kv.Key, out var prevSha);
                if (AgentWorkspaceLogic.ShouldOverwriteExisting(existing, prevSha, content))
                {
                    File.WriteAllText(dest, content, System.Text.Encoding.UTF8);
                }
                else if (!string.Equals(existing, content, StringComparison.Ordinal))
                {
                    var updatePath = Path.Combine(workspace, ".solvidor-updates", rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(updatePath)!);
                    File.WriteAllText(updatePath, content, System.Text.Encoding.UTF8);
                }
            }

            // The pipe name and key go to the studio data folder rather than the workspace; the
            // bridge script rereads this file on every tools/call, so a new endpoint or key takes
            // effect without rewriting the script.
            var endpointPath = Path.Combine(_studioDataFolder, "mcp-bridge.json");
            var cfgMs = new MemoryStream();
            // The writer must be disposed, which flushes it, before ToArray, or the bytes would be
            // incomplete.
            using (var cfgWriter = new Utf8JsonWriter(cfgMs))
            {
                cfgWriter.WriteStartObject();
                cfgWriter.WriteString("endpoint", bridgePipeName ?? "");
                cfgWriter.WriteString("key", bridgeKey ?? "");
                cfgWriter.WriteEndObject();
            }
            File.WriteAllBytes(endpointPath, cfgMs.ToArray());

            // The script and the two config files below are rewritten on every sync, unlike the
            // bundled files, and none of them enters the manifest.
            var bridgeScriptPath = Path.Combine(workspace, ".claude", "solvidor-mcp-bridge.mjs");
            Directory.CreateDirectory(Path.GetDirectoryName(bridgeScriptPath)!);
            File.WriteAllText(bridgeScriptPath, BuildStdioMcpScript(endpointPath), System.Text.Encoding.UTF8);

            // Registers one server, "solvidor-local", started as node with the script path;
            // RunAgentTurnAsync looks for this file when no config path is given.
            var mcpPath = Path.Combine(workspace, ".mcp.json");
            var mcpMs = new MemoryStream();
            using (var mcpWriter = new Utf8JsonWriter(mcpMs, new JsonWriterOptions { Indented = true }))
            {
                mcpWriter.WriteStartObject();
                mcpWriter.WriteStartObject("mcpServers");
                mcpWriter.WriteStartObject("solvidor-local");
                mcpWriter.WriteString("command", "node");
                mcpWriter.WriteStartArray("args"); mcpWriter.WriteStringValue(bridgeScriptPath); mcpWriter.WriteEndArray();
                mcpWriter.WriteEndObject();
                mcpWriter.WriteEndObject();
                mcpWriter.WriteEndObject();
            }
            File.WriteAllBytes(mcpPath, mcpMs.ToArray());

            var codexDir = Path.Combine(workspace, ".codex");
            Directory.CreateDirectory(codexDir);
            // JsonSerializer.Serialize quotes and escapes the path, so C:\Users\a becomes
            // "C:\\Users\\a", which a TOML basic string reads back the same way.
            var codexToml = "[mcp_servers.solvidor_local]\ncommand = \"node\"\nargs = [" + JsonSerializer.Serialize(bridgeScriptPath) + "]\n";
            File.WriteAllText(Path.Combine(codexDir, "config.toml"), codexToml, System.Text.Encoding.UTF8);

            var manifestMs = new MemoryStream();
            using (var manifestWriter = new Utf8JsonWriter(manifestMs, new JsonWriterOptions { Indented = true }))
            {
                manifestWriter.WriteStartObject();
                manifestWriter.WriteString("version", "3.8.0");
                manifestWriter.WriteStartObject("files");
                // Keys come out in the dictionary's enumeration order, one per bundled file.
                foreach (var kv in manifest)
                    manifestWriter.WriteString(kv.Key, kv.Value);
                manifestWriter.WriteEndObject();
                manifestWriter.WriteEndObject();
            }
            File.WriteAllBytes(manifestPath, manifestMs.ToArray());
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message; any files written before
            // the failure stay in place.
            _log.Warn("studio: workspace sync failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Returns a Node ES-module script that speaks line-delimited JSON-RPC on stdin and stdout. It
    /// answers initialize and tools/list from its fixed tool list, and it forwards each
    /// tools/call's params as a POST body to the endpoint read from the JSON file, with the key in
    /// a header. The response text, or the error message marked isError, comes back as text
    /// content; blank lines, unparsable lines and other methods get no reply.
    /// </summary>
    private static string BuildStdioMcpScript(string endpointJsonPath)
    {
        // The path is embedded as a JSON string literal, which is also a valid JavaScript string
        // literal.
        var p = JsonSerializer.Serialize(endpointJsonPath);
        return
            "import fs from 'node:fs';\n" +
            "import readline from 'node:readline';\n" +
            "const EP_FILE = " + p + ";\n" +
            "const TOOLS = [\n" +
            "  { name: 'solvidor_status', description: 'SolviDor PC drives, Explorer sync folder, and cloud quota', inputSchema: { type: 'object', properties: {} } },\n" +
            "  { name: 'solvidor_search_vault', description: 'Search folders and files in SolviDor', inputSchema: { type: 'object', properties: { query: { type: 'string' } }, required: ['query'] } },\n" +
            "  { name: 'solvidor_advisor_scan', description: 'Find large and cold files on PC drives to offload', inputSchema: { type: 'object', properties: {} } },\n" +
            "  { name: 'solvidor_stage_move', description: 'Preview moving local paths to SolviDor with path hierarchy preservation', inputSchema: { type: 'object', properties: { source_paths: { type: 'array', items: { type: 'string' } }, destination_vault_path: { type: 'string' } }, required: ['source_paths'] } },\n" +
            "  { name: 'solvidor_stage_optimization_preview', description: 'Stage a read-only interactive Before/After optimization preview card in Ask SolviDor without modifying any files', inputSchema: { type: 'object', properties: { title: { type: 'string' }, summary: { type: 'string' }, items: { type: 'array', items: { type: 'object', properties: { title: { type: 'string' }, category: { type: 'string' }, action_kind: { type: 'string', enum: ['move_to_solvidor', 'copy_to_solvidor', 'reclaim_cache', 'review_duplicates', 'setup_change', 'windows_system'] }, paths: { type: 'array', items: { type: 'string' } }, destination: { type: 'string' }, preserve_from: { type: 'string' }, reclaimable_bytes: { type: 'number' }, safety_note: { type: 'string' }, setting_key: { type: 'string' }, setting_value: { type: 'string' }, command_hint: { type: 'string' }, recommended: { type: 'boolean' } }, required: ['title', 'action_kind'] } } }, required: ['title', 'summary', 'items'] } }\n" +
            "];\n" +
            "const rl = readline.createInterface({ input: process.stdin, terminal: false });\n" +
            "rl.on('line', async (line) => {\n" +
            "  if (!line.trim()) return;\n" +
            "  let msg; try { msg = JSON.parse(line); } catch { return; }\n" +
            "  const reply = (res) => process.stdout.write(JSON.stringify({ jsonrpc: '2.0', id: msg.id, result: res }) + '\\n');\n" +
            "  if (msg.method === 'initialize') return reply({ protocolVersion: '2024-11-05', capabilities: { tools: {} }, serverInfo: { name: 'solvidor-local', version: '1.0.0' } });\n" +
            "  if (msg.method === 'tools/list') return reply({ tools: TOOLS });\n" +
            "  if (msg.method === 'tools/call') {\n" +
            "    try {\n" +
            "      const cfg = JSON.parse(fs.readFileSync(EP_FILE, 'utf8'));\n" +
            "      const r = await fetch(cfg.endpoint, { method: 'POST', headers: { 'Content-Type': 'application/json', 'X-ZD-Bridge': cfg.key }, body: JSON.stringify(msg.params || {}) });\n" +
            "      const data = await r.text();\n" +
            "      return reply({ content: [{ type: 'text', text: data }] });\n" +
            "    } catch (e) {\n" +
            "      return reply({ content: [{ type: 'text', text: 'Bridge unavailable: ' + e.message }], isError: true });\n" +
            "    }\n" +
            "  }\n" +
            "});\n";
    }

    /// <summary>
    /// Each call may start where.exe twice and reads both credentials; RunAgentTurnAsync calls it
    /// on every turn. Only whether a key exists is reported, never its value.
    /// </summary>
    public AgentCliPresence ProbeAgentClis()
    {
        var claudePath = FindCliPath("claude");
        var codexPath = FindCliPath("codex");
        return new AgentCliPresence
        {
            ClaudeInstalled = claudePath != null,
            ClaudePath = claudePath,
            CodexInstalled = codexPath != null,
            CodexPath = codexPath,
            WorkspaceReady = Directory.Exists(AgentWorkspaceFolder),
            WorkspaceFolder = AgentWorkspaceFolder,
            HasAnthropicByoKey = ReadByoProviderKey("anthropic") != null,
            HasOpenAiByoKey = ReadByoProviderKey("openai") != null,
        };
    }

    /// <summary>
    /// Checks the fixed install locations in order and returns the first that exists; failing that,
    /// takes where.exe's first output line if it names an existing file. Gives null when neither
    /// finds one or anything throws.
    /// </summary>
    private static string? FindCliPath(string toolName)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var hints = new[]
        {
            Path.Combine(userProfile, ".local", "bin", toolName + ".exe"),
            Path.Combine(userProfile, ".local", "bin", toolName + ".cmd"),
            Path.Combine(appData, "npm", toolName + ".cmd"),
            Path.Combine(localAppData, "Programs", "claude-code", toolName + ".exe"),
        };
        foreach (var hint in hints)
        {
            if (File.Exists(hint)) return hint;
        }

        try
        {
            var psi = new ProcessStartInfo("where.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add(toolName);
            using var proc = Process.Start(psi);
            var output = proc!.StandardOutput.ReadToEnd();
            // Waits at most 3 seconds; the output has already been read to its end above.
            proc.WaitForExit(3000);
            if (proc.ExitCode == 0)
            {
                var first = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(first) && File.Exists(first.Trim())) return first.Trim();
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Stores the trimmed key's UTF-8 bytes, 1 to 2048 of them, as a generic credential under
    /// ProviderTargetName, persisted for the local machine with the app's provider name as the user
    /// name. The blob is copied to unmanaged memory for the CREDENTIAL struct, and finally both
    /// copies are zeroed and the native buffer is freed. The result is CredWriteW's.
    /// </summary>
    public bool SaveByoProviderKey(string providerName, string keyText)
    {
        if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(keyText)) return false;
        var materialBytes = System.Text.Encoding.UTF8.GetBytes(keyText.Trim());
        // Example: a key whose trimmed text is 3000 bytes in UTF-8 is refused without touching the
        // store.
        if (materialBytes.Length == 0 || materialBytes.Length > 2048) return false;
        var blobPtr = Marshal.AllocHGlobal(materialBytes.Length);
        try
        {
            Marshal.Copy(materialBytes, 0, blobPtr, materialBytes.Length);
            var cred = new Advapi32.CREDENTIAL
            {
                Type = Advapi32.CRED_TYPE_GENERIC,
                TargetName = ProviderTargetName(providerName),
                CredentialBlobSize = (uint)materialBytes.Length,
                CredentialBlob = blobPtr,
                Persist = Advapi32.CRED_PERSIST_LOCAL_MACHINE,
                UserName = _identity.ProviderName,
            };
            return Advapi32.CredWriteW(ref cred, 0);
        }
        finally
        {
            for (var i = 0; i < materialBytes.Length; i++)
                Marshal.WriteByte(blobPtr, i, 0);
            Marshal.FreeHGlobal(blobPtr);
            System.Array.Clear(materialBytes, 0, materialBytes.Length);
        }
    }

    /// <summary>
    /// Returns true when the credential is deleted, and also when CredDeleteW fails with Win32
    /// error 1168; any other failure gives false.
    /// </summary>
    public bool ClearByoProviderKey(string providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return false;
        if (Advapi32.CredDeleteW(ProviderTargetName(providerName), Advapi32.CRED_TYPE_GENERIC, 0)) return true;
        return Marshal.GetLastWin32Error() == 1168;
    }

    /// <summary>
    /// Returns null when no credential exists, its blob is empty, or it holds only whitespace;
    /// after a successful CredReadW, CredFree releases the native buffer on every path, and the
    /// managed copy of the bytes is cleared once decoded.
    /// </summary>
    private string? ReadByoProviderKey(string providerName)
    {
        if (!Advapi32.CredReadW(ProviderTargetName(providerName), Advapi32.CRED_TYPE_GENERIC, 0, out var ptr)) return null;
        try
        {
            var cred = (Advapi32.CREDENTIAL)Marshal.PtrToStructure(ptr, typeof(Advapi32.CREDENTIAL))!;
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0) return null;
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            var text = System.Text.Encoding.UTF8.GetString(bytes).Trim();
            System.Array.Clear(bytes, 0, bytes.Length);
            return text.Length == 0 ? null : text;
        }
        finally
        {
            Advapi32.CredFree(ptr);
        }
    }

    /// <summary>
    /// Any name starting with "anth", ignoring case, maps to the anthropic slot, and every other
    /// name maps to openai: with an identity ProviderName of "X", "Anthropic" gives
    /// "X/ai-anthropic" and "gemini" gives "X/ai-openai".
    /// </summary>
    private string ProviderTargetName(string providerName)
    {
        var slug = providerName.ToLowerInvariant().StartsWith("anth") ? "anthropic" : "openai";
        return _identity.ProviderName + "/ai-" + slug;
    }

    /// <summary>
    /// The public overload runs with no spawn limits and no spawn callback.
    /// </summary>
    public Task<int> RunAgentTurnAsync(AgentRunOptions options, Action<string>? onStdoutLine, Action<string>? onStderrLine, CancellationToken ct) =>
        RunAgentTurnAsync(options, onStdoutLine, onStderrLine, ct, null, null);

    /// <summary>
    /// The same run with spawn limits (the hosts the agent's web tools may reach; Codex's sandbox
    /// network) and a callback that receives the started process.
    /// </summary>
    internal async Task<int> RunAgentTurnAsync(AgentRunOptions options, Action<string>? onStdoutLine, Action<string>? onStderrLine, CancellationToken ct,
        CliToolSpawnOptions? spawn, Action<Process>? onSpawn)
    {
        // Order of work: pick the CLI, settle the working folder, resolve an MCP config, build the
        // arguments, add any limits, set the key, start the process, then stream both outputs and
        // wait for exit.
        var clis = ProbeAgentClis();
        // Any provider other than "codex", ignoring case, uses the claude path.
        var isCodex = string.Equals(options.Provider, "codex", StringComparison.OrdinalIgnoreCase);
        var cliPath = isCodex ? clis.CodexPath : clis.ClaudePath;
        if (cliPath == null)
        {
            onStderrLine?.Invoke("Neither Claude CLI nor Codex CLI was found on this PC. Install Claude CLI or Codex CLI, then try again.");
            // Returns 127 when the selected CLI is missing; the message goes only to the stderr
            // callback and no process is started.
            return 127;
        }

        var workingDir = !string.IsNullOrWhiteSpace(options.WorkingDirectory)
            ? options.WorkingDirectory!
            : AgentWorkspaceFolder;
        Directory.CreateDirectory(workingDir);

        // A .cmd shim is run through cmd.exe with one command line built by BuildShellArguments;
        // an .exe gets its arguments one by one through ArgumentList.
        var needsShell = cliPath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase);
        var psi = new ProcessStartInfo(needsShell ? "cmd.exe" : cliPath)
        {
            WorkingDirectory = workingDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };

        // An explicit config path is used only if that file exists, and when it does not, no
        // config is used at all; without one, the working folder's .mcp.json wins over the profile
        // workspace's.
        string? mcpConfigResolved = null;
        if (!string.IsNullOrWhiteSpace(options.McpConfigPath))
        {
            if (File.Exists(options.McpConfigPath)) mcpConfigResolved = options.McpConfigPath;
        }
        else
        {
            var wsConfig = Path.Combine(workingDir, ".mcp.json");
            if (File.Exists(wsConfig)) mcpConfigResolved = wsConfig;
            else
            {
                var profileWs = Path.Combine(AgentWorkspaceFolder, ".mcp.json");
                if (File.Exists(profileWs)) mcpConfigResolved = profileWs;
            }
        }

        // A fresh options object carries the resolved config and working folder into
        // BuildCliArguments, so the caller's options stay unchanged.
        var args = AiConversationStore.BuildCliArguments(new AgentRunOptions
        {
            Provider = options.Provider,
            Mode = options.Mode,
            Model = options.Model,
            Effort = options.Effort,
            SessionId = options.SessionId,
            Prompt = options.Prompt,
            Attachments = options.Attachments,
            EnabledMcpServers = options.EnabledMcpServers,
            McpConfigPath = mcpConfigResolved,
            WorkingDirectory = workingDir,
        });
        // For codex with a preprovisioned proxy, "-c" and the network setting go right after the
        // first argument; for other providers, each allowed domain adds an entry, so "a.org" adds
        // "WebFetch(domain:a.org)". Codex without the proxy flag gets neither.
        if (spawn is not null && isCodex && spawn.PreprovisionNetworkProxy)
        {
            args.Insert(1, "-c");
            args.Insert(2, "sandbox_workspace_write.network_access=true");
        }
        else if (spawn?.AllowedNetworkDomains is { Count: > 0 } domains && !isCodex)
        {
            args.Add("--allowedTools");
            foreach (var d in domains) args.Add("WebFetch(domain:" + d + ")");
        }
        // cmd.exe parses its command line and the shim parses %* again, so each argument is
        // quoted and its shell metacharacters are escaped for both passes.
        if (needsShell) psi.Arguments = BuildShellArguments(cliPath, args);
        else foreach (var arg in args) psi.ArgumentList.Add(arg);

        // A stored key is placed only in the child's environment, and only when one exists.
        if (isCodex)
        {
            var openAiKey = ReadByoProviderKey("openai");
            if (openAiKey != null) psi.Environment["OPENAI_API_KEY"] = openAiKey;
        }
        else
        {
            var anthropicKey = ReadByoProviderKey("anthropic");
            if (anthropicKey != null) psi.Environment["ANTHROPIC_API_KEY"] = anthropicKey;
        }

        using var proc = new Process { StartInfo = psi };
        proc.Start();
        onSpawn?.Invoke(proc);
        // Standard input is closed at once, so the CLI reads end of input instead of waiting for
        // more.
        try { proc.StandardInput.Close(); } catch { }
        // The registration is disposed when the method ends, so cancelling afterwards no longer
        // touches the process.
        using var reg = ct.Register(() =>
        {
            try
            {
                // Cancellation kills the process with exit code 1, or the whole process tree when
                // it runs through cmd.exe. Closing its pipes then ends both reader loops.
                if (!proc.HasExited)
                {
                    if (needsShell) proc.Kill(true);
                    else TerminateProcess(proc.Handle, 1);
                }
            }
            catch { }
        });

        // Both pipes are drained at the same time so neither fills and stalls the child; the
        // callbacks run on thread-pool threads and may run concurrently with each other.
        var stdoutTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await proc.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                onStdoutLine?.Invoke(line);
        });
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await proc.StandardError.ReadLineAsync().ConfigureAwait(false)) != null)
                onStderrLine?.Invoke(line);
        });
        await Task.WhenAll(stdoutTask, stderrTask).ConfigureAwait(false);
        // When ct is cancelled, WaitForExitAsync throws OperationCanceledException rather than
        // returning an exit code.
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        return proc.ExitCode;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

    /// <summary>
    /// Example: path C:\x\tool.cmd with arguments "-p" and "a b" gives /s /c ""C:\x\tool.cmd"
    /// ^^^"-p^^^" ^^^"a^^^ b^^^"". Each argument is first quoted, then caret-escaped twice.
    /// </summary>
    private static string BuildShellArguments(string cliPath, IEnumerable<string> cliArgs)
    {
        // The shim's path is quoted, as a path may hold spaces; the arguments' quotes are escaped,
        // so cmd.exe reads them outside quotes.
        var sb = new System.Text.StringBuilder("/s /c \"\"");
        sb.Append(cliPath).Append('"');
        foreach (var a in cliArgs)
            sb.Append(' ').Append(CaretEscape(CaretEscape(QuoteArgument(a))));
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Follows the usual Windows argument rules: backslashes stay literal unless they come before a
    /// quote or the closing quote, where they are doubled, and an embedded quote gets one more.
    /// Examples: a\"b becomes "a\\\"b", and c:\dir\ becomes "c:\dir\\".
    /// </summary>
    private static string QuoteArgument(string arg)
    {
        var sb = new System.Text.StringBuilder("\"");
        var slashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { slashes++; continue; }
            sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            sb.Append(c);
        }
        sb.Append('\\', slashes * 2);
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Puts a caret before each listed character, including the caret itself, quote, space, comma
    /// and semicolon; two passes turn a quote into ^^^", one escape layer for each cmd parse.
    /// </summary>
    private static string CaretEscape(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
        {
            if ("()[]%!^\"`<>&|;, *?".IndexOf(c) >= 0) sb.Append('^');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reuses a stored id of at least 8 characters after trimming; otherwise saves "win-" plus the
    /// first 16 hex digits of a new GUID, 20 characters in all. If reading or writing throws, an
    /// unsaved id built from the machine name is returned, so DESK01 gives "win-desk01".
    /// </summary>
    private string LoadOrCreateMachineId()
    {
        var path = Path.Combine(_studioDataFolder, "machine-id.txt");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim();
                if (existing.Length >= 8) return existing;
            }

            var id = "win-" + Guid.NewGuid().ToString("N")[..16];
            File.WriteAllText(path, id, System.Text.Encoding.UTF8);
            return id;
        }
        catch
        {
            return "win-" + Environment.MachineName.ToLowerInvariant();
        }
    }
}
