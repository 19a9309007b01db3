/*
 * Registers command-line entry points for the app on Windows. Install resolves a shim directory
 * and a target executable, then writes two identical CLI batch shims and an MCP shim whose text
 * comes from AccountSettingsParityLogic. For non-test identities it also adds the directory to the
 * user's registry PATH and seeds a default agent skill file. Test identities redirect the shims
 * into the data folder and skip the PATH and skill steps. Errors are caught and reported through
 * result flags and the optional log.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;
using SolviDor.Core.Studio;

namespace SolviDor.App.Cli;

/// <summary>Result of installing zd/solvidor shims under %USERPROFILE%\.local\bin.</summary>
public sealed class CliInstallResult
{
    /// <summary>True when zd.cmd, solvidor.cmd and solvidor-mcp.cmd were refreshed.</summary>
    public bool Ok { get; set; }
    /// <summary>Shim directory under ~\.local\bin.</summary>
    public string BinDir { get; set; }
    /// <summary>Resolved current\SolviDor.exe (or host process).</summary>
    public string ExePath { get; set; }
    /// <summary>Whether User PATH was updated to include the shim directory.</summary>
    public bool PathUpdated { get; set; }
    /// <summary>Whether ~/.claude/skills/cloud-organizer/SKILL.md was written (or already existed).</summary>
    public bool SkillInstalled { get; set; }
}

/// <summary>
/// Native CLI registration — writes <c>zd.cmd</c>, <c>solvidor.cmd</c> and <c>solvidor-mcp.cmd</c> shims under
/// <c>%USERPROFILE%\.local\bin</c>, ensures User PATH includes that directory, and
/// installs the default <c>cloud-organizer</c> agent skill.
/// </summary>
public static class WindowsCliInstaller
{
    /// <summary>
    /// In this raw string literal, the closing quotes' indentation is stripped from every line, so
    /// the file starts at column zero and ends with a single newline after the last sentence.
    /// </summary>
    private const string CloudOrganizerSkillContent = """
        # SolviDor Cloud Organizer

        Use the SolviDor MCP server (`solvidor-mcp`) or `zd` command-line tool to inspect, search, and organize files in the user's SolviDor vault.

        """;

    /// <summary>
    /// A null identity falls through to the profile path. An empty string is returned when no
    /// profile folder is known, and callers treat that as cannot install.
    /// </summary>
    public static string ResolveBinDirectory(AppIdentity identity)
    {
        if (identity is { IsTest: true })
            return Path.Combine(identity.DataFolder, "local-bin");

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrEmpty(profile) ? "" : Path.Combine(profile, ".local", "bin");
    }

    /// <summary>Prefer installed current\SolviDor.exe; fall back to ProcessPath.</summary>
    public static string ResolveTargetExecutable(AppIdentity identity)
    {
        // Order of preference: InstallFolder\current\ExecutableName if it exists, then the running
        // process path, then the installed path even if missing.
        if (identity is not null)
        {
            var installed = Path.Combine(identity.InstallFolder, "current", identity.ExecutableName);
            if (File.Exists(installed))
                return installed;
        }

        var proc = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(proc) && File.Exists(proc))
            return proc;

        // When neither file exists, the shims still name the installed location, or an empty
        // string when there is no identity.
        return identity is null ? "" : Path.Combine(identity.InstallFolder, "current", identity.ExecutableName);
    }

    public static bool AreShimsInstalled(AppIdentity identity)
    {
        try
        {
            var binDir = ResolveBinDirectory(identity);
            if (string.IsNullOrEmpty(binDir))
                return false;

            var zd = Path.Combine(binDir, "zd.cmd");
            var solvidor = Path.Combine(binDir, "solvidor.cmd");
            var mcp = Path.Combine(binDir, "solvidor-mcp.cmd");
            // All three shims must exist, and any exception counts as not installed.
            return File.Exists(zd) && File.Exists(solvidor) && File.Exists(mcp);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Install CLI shims to <c>~\.local\bin</c>.
    /// </summary>
    public static CliInstallResult Install(
        AppIdentity identity,
        Action? syncAgentWorkspace = null,
        SolviDor.Core.ILog? log = null)
    {
        var result = new CliInstallResult();
        // A null identity returns a result with Ok false and no paths set.
        if (identity is null)
            return result;

        try
        {
            var binDir = ResolveBinDirectory(identity);
            if (string.IsNullOrEmpty(binDir))
                return result;

            result.BinDir = binDir;
            Directory.CreateDirectory(binDir);

            var exePath = ResolveTargetExecutable(identity);
            result.ExePath = exePath;
            var cliLines = AccountSettingsParityLogic.BuildNativeCliShimContent(exePath);
            var mcpLines = AccountSettingsParityLogic.BuildNativeMcpShimContent(exePath);

            var zdPath = Path.Combine(binDir, "zd.cmd");
            var solvidorPath = Path.Combine(binDir, "solvidor.cmd");
            var mcpPath = Path.Combine(binDir, "solvidor-mcp.cmd");

            // Both CLI shims get the same content; the OEM code page matches how cmd reads batch
            // files and keeps them free of a byte order mark.
            var shimEncoding = ShimEncoding();
            // WriteAllText overwrites existing shims, so reinstalling points them at the currently
            // resolved executable.
            File.WriteAllText(zdPath, cliLines, shimEncoding);
            File.WriteAllText(solvidorPath, cliLines, shimEncoding);
            File.WriteAllText(mcpPath, mcpLines, shimEncoding);

            // Test identities leave the user PATH and home folder untouched.
            if (identity is not { IsTest: true })
            {
                result.PathUpdated = EnsureUserPathContains(binDir);
                result.SkillInstalled = InstallDefaultAgentSkill();
            }

            // Runs after the shims are written, also in test mode. An exception it throws is
            // caught below and leaves Ok false.
            syncAgentWorkspace?.Invoke();

            // Ok depends only on the three shim files, not on PathUpdated or SkillInstalled.
            result.Ok = File.Exists(zdPath) && File.Exists(solvidorPath) && File.Exists(mcpPath);
            if (result.Ok)
                log?.Info("cli: installed native zd, solvidor, and solvidor-mcp shims");
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            log?.Warn($"cli: install failed ({ex.GetType().Name})");
            result.Ok = false;
        }

        return result;
    }

    [DllImport("kernel32.dll")]
    private static extern int GetOEMCP();

    private static Encoding ShimEncoding()
    {
        var codePage = GetOEMCP();
        // 65001 is the UTF-8 code page; UTF8Encoding(false) writes it without a byte order mark.
        if (codePage == 65001)
            return new UTF8Encoding(false);
        return Encoding.GetEncoding(codePage);
    }

    private static bool EnsureUserPathContains(string binDir)
    {
        try
        {
            var current = "";
            // The raw value is read with DoNotExpandEnvironmentNames, so %VAR% entries are written
            // back unexpanded instead of being frozen to their current values.
            using (var key = Registry.CurrentUser.OpenSubKey("Environment", writable: false))
            {
                if (key is not null)
                    current = key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
            }

            var next = AccountSettingsParityLogic.AppendPathEntryIfMissing(current, binDir);
            // Unchanged text means the directory is already listed. No write happens and
            // PathUpdated stays false.
            if (string.Equals(next, current, StringComparison.Ordinal))
                return false;

            // The preserved unexpanded text is written back with expandable set.
            return SolviDor.App.Setup.RegistryOps.WriteCurrentUserValue("Environment", "Path", next, expandable: true);
        }
        catch
        {
            return false;
        }
    }

    private static bool InstallDefaultAgentSkill()
    {
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home))
                return false;

            var skillDir = Path.Combine(home, ".claude", "skills", "cloud-organizer");
            Directory.CreateDirectory(skillDir);
            var skillPath = Path.Combine(skillDir, "SKILL.md");
            // An existing SKILL.md counts as installed and is never overwritten.
            if (File.Exists(skillPath))
                return true;

            File.WriteAllText(skillPath, CloudOrganizerSkillContent, new UTF8Encoding(false));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
