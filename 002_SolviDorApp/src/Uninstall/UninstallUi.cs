using System.Reflection;

namespace SolviDor.App.Uninstall;

// The page's files are the resources whose names begin with "ui/". They are written into one folder,
// keeping their subfolders, and a name that climbs out of that folder is skipped.
internal static class UninstallUi
{
    // Returns the folder the page was written into.
    public static string Extract(string folder)
    {
        var assembly = typeof(UninstallUi).Assembly;

        foreach (var resource in assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith("ui/", StringComparison.Ordinal))
            {
                continue;
            }

            var relative = resource["ui/".Length..].Replace('/', Path.DirectorySeparatorChar);

            // A name holding ".." anywhere is skipped, which keeps every file inside the folder.
            if (relative.Contains(".."))
            {
                continue;
            }

            var target = Path.Combine(folder, relative);

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            using var stream = assembly.GetManifestResourceStream(resource)!;
            // FileMode.Create overwrites a file left by an earlier extract into the same folder.
            using var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read);
            stream.CopyTo(file);
        }

        return folder;
    }
}
