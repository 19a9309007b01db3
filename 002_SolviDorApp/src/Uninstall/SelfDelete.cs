/*
 * Lets the uninstaller remove its own program. MakeCopy puts a copy of the running exe in a new
 * TEMP subfolder named with FolderPrefix. Once that copy runs, Start launches a hidden cmd.exe
 * that keeps deleting the extraction folder, the install folder and the copy's own folder until
 * all are gone. Start refuses unless this process really is such a copy, which
 * TemporaryFolderOfThisProcess decides, and BuildCommand writes the retry loop, bounded by
 * Attempts.
 */
using System;
using System.Diagnostics;
using System.IO;
using SolviDor.Core;

namespace SolviDor.App.Uninstall
{
    // A running exe cannot delete itself, so removal runs from a copy under TEMP; a detached command deletes the
    // leftover folders and finally the copy.
    internal static class SelfDelete
    {
        public const string FolderPrefix = "zd-uninstall-";
        /// <summary>
        /// Upper bound of delete rounds; with the short ping pause between rounds, the loop gives
        /// up after roughly ten minutes.
        /// </summary>
        public const int Attempts = 600;

        public static bool IsTemporaryCopy()
        {
            return TemporaryFolderOfThisProcess() != null;
        }

        // Only the exact folder this process was started from counts, so a copied work folder never qualifies.
        public static string TemporaryFolderOfThisProcess()
        {
            try
            {
                // A null ProcessPath becomes an empty string, which GetFullPath rejects, so the
                // catch returns null.
                string folder = Path.GetDirectoryName(Path.GetFullPath(Environment.ProcessPath ?? ""));
                return IsTemporaryFolder(folder) ? folder : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True only for a folder directly inside TEMP whose name starts with FolderPrefix; the
        /// TEMP match ignores case, the prefix match does not. With TEMP at C:\Temp,
        /// C:\Temp\zd-uninstall-1 qualifies but C:\Temp\a\zd-uninstall-1 does not.
        /// </summary>
        private static bool IsTemporaryFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            string parent = Path.GetDirectoryName(folder.TrimEnd('\\', '/'));
            string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\', '/');
            return parent != null
                && string.Equals(Path.GetFullPath(parent).TrimEnd('\\', '/'), temp, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(folder.TrimEnd('\\', '/')).StartsWith(FolderPrefix, StringComparison.Ordinal);
        }

        // Returns the copy's path, or null when none can be made.
        public static string MakeCopy(out string folder)
        {
            // The out folder is set before anything can fail, so callers always get a path, and
            // that folder is removed again on failure. Format N gives 32 hex digits without
            // hyphens.
            folder = Path.Combine(Path.GetTempPath(), FolderPrefix + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(folder, Path.GetFileName(Environment.ProcessPath ?? "SolviDor.exe"));
            try
            {
                Directory.CreateDirectory(folder);
                File.Copy(Environment.ProcessPath, target, overwrite: false);
                return target;
            }
            catch (Exception)
            {
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (Exception) { }
                return null;
            }
        }

        public static bool Start(AppIdentity identity, string tempFolder, string extractionFolder, bool programLeftovers, ILog log)
        {
            try
            {
                string self = string.IsNullOrEmpty(tempFolder) ? null : Path.GetFullPath(tempFolder).TrimEnd('\\', '/');
                // Only the exact copy this process was started from ever deletes itself.
                if (self == null || !IsTemporaryFolder(self) || !string.Equals(self, TemporaryFolderOfThisProcess()?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    return false;

                // Each path is put inside a quoted cmd string, where a quote would end the
                // argument and % could expand a variable. An unusable extraction folder is simply
                // left out, while an unusable install or temp folder cancels the whole removal.
                string extraction = string.IsNullOrEmpty(extractionFolder) ? null : Path.GetFullPath(extractionFolder).TrimEnd('\\');
                string install = programLeftovers ? Path.GetFullPath(identity.InstallFolder).TrimEnd('\\') : null;
                if (extraction != null && (extraction.IndexOf('"') >= 0 || extraction.IndexOf('%') >= 0)) extraction = null;
                if (install != null && (install.IndexOf('"') >= 0 || install.IndexOf('%') >= 0)) return false;
                if (self.IndexOf('"') >= 0 || self.IndexOf('%') >= 0) return false;

                string command = BuildCommand(self, extraction, install);
                Process process = Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    // .NET quotes arguments that themselves contain quotes, so cmd receives nested quotes it cannot parse;
                    // a completely quoted /s /c string is the form that survives.
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath(),
                    Arguments = "/d /s /c \"" + command + "\"",
                });
                // Returns true as soon as cmd starts; only the handle is released, and the command
                // keeps running after this process exits.
                if (process == null) return false;
                process.Dispose();
                return true;
            }
            catch (Exception error)
            {
                if (log != null) log.Warn("uninstall: the detached removal could not be started (" + error.GetType().Name + ")");
                return false;
            }
        }

        internal static string BuildCommand(string temp, string extraction, string install)
        {
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> all = new System.Collections.Generic.List<string>();
            if (extraction != null)
            {
                parts.Add("rd /s /q \"" + extraction + "\" 2>nul");
                all.Add("if not exist \"" + extraction + "\"");
            }
            if (install != null)
            {
                parts.Add("rd /s /q \"" + install + "\" 2>nul");
                all.Add("if not exist \"" + install + "\"");
            }
            parts.Add("rd /s /q \"" + temp + "\" 2>nul");
            all.Add("if not exist \"" + temp + "\"");
            return "ping -n 4 127.0.0.1 >nul & for /l %i in (1,1," + Attempts + ") do (" + string.Join(" & ", parts) + " & (" + string.Join(" ", all) + " exit) & ping -n 2 127.0.0.1 >nul)";
        }
    }
}
