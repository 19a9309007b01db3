using System.Diagnostics;
using System.Text;
using SolviDor.Core.Setup;

namespace SolviDor.App.Setup;

// The PowerShell beta's traces on this PC, reached through the host's own programs: its
// scheduled task through schtasks, its script processes through PowerShell's process list.
internal static class Migration
{
    private const int ToolMilliseconds = 30000;

    // This user's PowerShell processes: id, image name and command line.
    private const string ProcessQuery =
        "Get-CimInstance Win32_Process -Filter 'Name=''powershell.exe'' OR Name=''pwsh.exe''' | "
        + "ForEach-Object { $o = Invoke-CimMethod -InputObject $_ -MethodName GetOwner; "
        + "if ($o.User -eq $env:USERNAME) { '{0}{3}{1}{3}{2}' -f $_.ProcessId, $_.Name, $_.CommandLine, [char]9 } }";

    public static IReadOnlyList<UserProcess> ListUserProcesses()
    {
        List<UserProcess> found = new();
        if (Run("powershell.exe", new[] { "-NoProfile", "-NonInteractive", "-Command", ProcessQuery }, out string output) != 0)
            return found;
        foreach (string line in output.Split('\n'))
        {
            string[] parts = line.TrimEnd('\r').Split(new[] { '\t' }, 3);
            if (parts.Length == 3 && int.TryParse(parts[0], out int id))
                found.Add(new UserProcess { Id = id, ImageName = parts[1], CommandLine = parts[2] });
        }
        return found;
    }

    // True once the process is gone, also when it was gone already.
    public static bool StopProcess(int id)
    {
        try
        {
            using Process process = Process.GetProcessById(id);
            process.Kill();
            return process.WaitForExit(5000);
        }
        catch (ArgumentException) { return true; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }

    // The task and its definition, or null when schtasks does not know it.
    public static BetaTaskInfo? FindTask(string taskName)
    {
        if (string.IsNullOrWhiteSpace(taskName)) return null;
        if (Run("schtasks.exe", new[] { "/query", "/tn", taskName, "/xml" }, out string xml) != 0) return null;
        xml = xml.Trim();
        return xml.StartsWith("<", StringComparison.Ordinal) ? new BetaTaskInfo { Name = taskName, Xml = xml } : null;
    }

    // Saves the task's definition as UTF-16 XML (the form schtasks /create /xml reads); the
    // file's path, or null.
    public static string? ExportTask(string taskName, string folder)
    {
        BetaTaskInfo? task = FindTask(taskName);
        if (task is null) return null;
        try
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "beta-task.xml");
            File.WriteAllText(path, task.Xml, new UnicodeEncoding(false, true));
            return new FileInfo(path).Length > 0 ? path : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // Ends the running task, deletes it, and checks that it is gone.
    public static bool StopAndRemoveTask(string taskName)
    {
        if (string.IsNullOrWhiteSpace(taskName)) return false;
        Run("schtasks.exe", new[] { "/end", "/tn", taskName }, out _);
        return Run("schtasks.exe", new[] { "/delete", "/tn", taskName, "/f" }, out _) == 0 && FindTask(taskName) is null;
    }

    // The program's exit code with its output, or -1 when it could not run or did not finish.
    private static int Run(string program, string[] arguments, out string output)
    {
        output = "";
        try
        {
            ProcessStartInfo info = new(program)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (string argument in arguments) info.ArgumentList.Add(argument);
            using Process? process = Process.Start(info);
            if (process is null) return -1;
            Task<string> error = process.StandardError.ReadToEndAsync();
            Task<string> read = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(ToolMilliseconds))
            {
                try { process.Kill(); } catch (Exception) { }
                return -1;
            }
            read.Wait(2000);
            output = read.IsCompleted ? read.Result : "";
            return process.ExitCode;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return -1;
        }
    }
}
