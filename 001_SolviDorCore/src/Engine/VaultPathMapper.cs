namespace SolviDor.Core.Engine;

/// <summary>
/// Translates between vault paths ("docs/a.txt", '/'-separated, relative) and the files under the
/// drive folder of a sync root, and carries a vault path as a placeholder's identity bytes.
/// </summary>
public static class VaultPathMapper
{
    /// <summary>The folder under the sync root that holds the vault.</summary>
    public const string DriveFolderName = "Primary Drive";

    private static readonly char[] Forbidden = ['<', '>', ':', '"', '\\', '|', '?', '*'];

    public static string DriveFolder(string syncRoot) => Path.Combine(syncRoot, DriveFolderName);

    public static string NameOf(string vaultPath)
    {
        var at = vaultPath.LastIndexOf('/');
        return at < 0 ? vaultPath : vaultPath.Substring(at + 1);
    }

    /// <summary>The parent's vault path; "" for an item at the top.</summary>
    public static string ParentOf(string vaultPath)
    {
        var at = vaultPath.LastIndexOf('/');
        return at < 0 ? "" : vaultPath.Substring(0, at);
    }

    /// <summary>The local path of a vault path; refused when a name cannot stand on a Windows disk.</summary>
    public static MapResult ToLocal(string syncRoot, string vaultPath)
    {
        if (string.IsNullOrEmpty(vaultPath)) return MapResult.Refuse("an empty path");
        var parts = vaultPath.Split('/');
        foreach (var part in parts)
        {
            if (part.Length == 0 || part == "." || part == "..") return MapResult.Refuse("an empty or relative name");
            if (part.IndexOfAny(Forbidden) >= 0 || part.Any(c => c < ' ')) return MapResult.Refuse("a character Windows cannot hold");
            if (part.EndsWith(".") || part.EndsWith(" ")) return MapResult.Refuse("a name ending in a dot or space");
        }
        return MapResult.Success(Path.Combine([DriveFolder(syncRoot), .. parts]));
    }

    /// <summary>The vault path of a local path; Outside when it is not under the drive folder.</summary>
    public static MapResult ToVault(string syncRoot, string localFullPath)
    {
        var drive = DriveFolder(syncRoot).Replace('\\', '/').TrimEnd('/') + "/";
        var local = localFullPath.Replace('\\', '/');
        if (!local.StartsWith(drive, StringComparison.OrdinalIgnoreCase)) return MapResult.Outside();
        var rel = local.Substring(drive.Length).Trim('/');
        return rel.Length == 0 ? MapResult.Outside() : MapResult.Success(rel);
    }

    public static byte[] EncodeIdentity(string vaultPath) => System.Text.Encoding.UTF8.GetBytes(vaultPath);

    public static string? DecodeIdentity(byte[]? identity) =>
        identity is null || identity.Length == 0 ? null : System.Text.Encoding.UTF8.GetString(identity);
}
