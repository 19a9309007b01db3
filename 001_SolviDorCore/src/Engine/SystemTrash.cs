using System;

namespace SolviDor.Core.Engine;

/// <summary>
/// The vault's internal recycle bin, at the top level as _SYSTEM/trash.
/// A path is inside it when its first two non-empty components are _SYSTEM
/// and trash, with either kind of separator.
/// </summary>
public static class SystemTrash
{
    public const string Folder = "_SYSTEM/trash";

    private const string TopName = "_SYSTEM";
    private const string TrashName = "trash";

    public static bool IsTrashPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        // Both separators split, so "\\_SYSTEM\\trash\\x" and "/_SYSTEM/trash" both match.
        string[] parts = path.Split('/', '\\');
        int i = 0;
        while (i < parts.Length && parts[i].Length == 0) i++;
        // A path naming only "_SYSTEM" is not inside the bin.
        if (i + 1 >= parts.Length)
            return false;
        // Ordinal, so "_system/Trash" does not match.
        return string.Equals(parts[i], TopName, StringComparison.Ordinal)
            && string.Equals(parts[i + 1], TrashName, StringComparison.Ordinal);
    }
}
