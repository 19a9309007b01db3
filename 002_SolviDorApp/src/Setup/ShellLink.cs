/*
 * Wraps the shell's link COM object through IShellLinkW, saving and loading the .lnk through its
 * IPersistFile side. Each call creates its own COM object and releases it in a finally block.
 * Failures come back as false or null instead of exceptions.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace SolviDor.App.Setup;

// Creates and reads shell links (.lnk files).
internal static class ShellLink
{
    public static bool Create(string linkPath, string target, string arguments, string workingFolder, string iconPath, string description)
    {
        IShellLinkW value = null;
        try
        {
            // The link's folder is created first so Save has a place to write.
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);
            value = (IShellLinkW)new ShellLinkCoClass();
            value.SetPath(target);
            // A null arguments value is written as an empty string.
            value.SetArguments(arguments ?? "");
            value.SetWorkingDirectory(workingFolder);
            value.SetDescription(description);
            value.SetIconLocation(iconPath, 0);
            ((IPersistFile)value).Save(linkPath, true);
            // a present file is all the checkpoint means.
            return File.Exists(linkPath);
        }
        catch (Exception) { return false; }
        finally
        {
            // The object is released whether saving succeeded or not.
            if (value is not null)
                Marshal.ReleaseComObject(value);
        }
    }

    // the target and arguments of a link; nothing when the file cannot be read as a shell link.
    public static string[] Read(string linkPath)
    {
        IShellLinkW value = null;
        try
        {
            value = (IShellLinkW)new ShellLinkCoClass();
            ((IPersistFile)value).Load(linkPath, 0);
            // Each buffer's capacity is what is passed as its size to GetPath and GetArguments.
            StringBuilder path = new(520);
            StringBuilder arguments = new(520);
            value.GetPath(path, path.Capacity, IntPtr.Zero, 0);
            value.GetArguments(arguments, arguments.Capacity);
            // Element 0 is the link target and element 1 is its arguments.
            return new[] { path.ToString(), arguments.ToString() };
        }
        catch (Exception) { return null; }
        finally
        {
            if (value is not null)
                Marshal.ReleaseComObject(value);
        }
    }
}
