using System.Diagnostics;
using SolviDor.App.Setup;

namespace SolviDor.App.Uninstall;

// Started to remove the program. A folder cannot be emptied while a file in it is open, so this makes a
// temporary copy of the uninstaller, starts the copy with the same work and leaves with its exit code.
[AppMode("--uninstall")]
public sealed class UninstallMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        // When this already is the temporary copy, the removal goes on here.
        if (SelfDelete.IsTemporaryCopy())
        {
            return new UninstallContinueMode().Run(args, identity);
        }

        // The working folder is moved out of the installation folder.
        try
        {
            // A working folder inside the installation folder would stop that folder from being
            // deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
        }
        catch (Exception)
        {
            // Best effort.
        }

        var error = Console.Error;

        var copy = SelfDelete.MakeCopy(out var folder);

        if (copy is null)
        {
            error.WriteLine("SolviDor could not start the removal: a temporary copy of the uninstaller could not be made.");
            return 1;
        }

        var continueArgs = new List<string> { "--uninstall-continue" };

        if (Switches.Has(args, "--silent"))
        {
            continueArgs.Add("--silent");
        }

        // Test switches are passed on only in a test build, so the copy runs with the same prefix
        // and control files.
        if (identity.IsTest)
        {
            continueArgs.Add("--test-prefix");
            continueArgs.Add(identity.Prefix);

            foreach (var name in new[] { "--control-file", "--state-out" })
            {
                if (Switches.Value(args, name) is { } value)
                {
                    continueArgs.Add(name);
                    continueArgs.Add(value);
                }
            }
        }

        var original = RealPathOfThisProgram(identity);

        if (original is not null)
        {
            continueArgs.Add("--uninstall-original");
            continueArgs.Add(original);
        }

        try
        {
            var psi = new ProcessStartInfo(copy) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };

            foreach (var arg in continueArgs)
            {
                psi.ArgumentList.Add(arg);
            }

            using var process = Process.Start(psi);

            if (process is null)
            {
                return 1;
            }

            // This process waits for the copy so that the caller gets the real outcome as its exit
            // code.
            process.WaitForExit();

            return process.ExitCode;
        }
        catch (Exception)
        {
            error.WriteLine("SolviDor could not start the removal: the temporary copy of the uninstaller did not start.");

            try
            {
                // When the copy could not start, its folder is removed, because nothing else would
                // remove it.
                Directory.Delete(folder!, true);
            }
            catch (Exception)
            {
            }

            return 1;
        }
    }

    // The path of this program, or null when it does not run from inside the installation folder.
    private static string? RealPathOfThisProgram(AppIdentity identity)
    {
        try
        {
            var self = Path.GetFullPath(Environment.ProcessPath ?? "");
            var root = Path.GetFullPath(identity.InstallFolder).TrimEnd('\\', '/');

            // The trailing separator makes a sibling such as "SolviDorOld" fail the test while the
            // install folder itself passes.
            if (!self.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A path through the "current" junction is given through the folder the junction points at.
            var current = Path.Combine(root, "current");

            if (self.StartsWith(current + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                var version = Junction.Read(current);

                // When the junction cannot be read, the path through it is returned unchanged.
                return version is null ? self : Path.GetFullPath(Path.Combine(version, self[(current.Length + 1)..]));
            }

            return self;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
