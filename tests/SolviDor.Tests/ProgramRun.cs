using System.Text;
using SolviDor.App;
using SolviDor.App.Credentials;
using Xunit;

namespace SolviDor.Tests;

/// <summary>Program.Run tests share the console, so they run one at a time.</summary>
[CollectionDefinition("Program", DisableParallelization = true)]
public sealed class ProgramCollection { }

/// <summary>Runs the program in this process with a fresh test identity, capturing what it prints.</summary>
public sealed class ProgramRun : IDisposable
{
    private static readonly object ConsoleLock = new();
    public readonly string Prefix = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
    public AppIdentity Identity => AppIdentity.WithPrefix(Prefix);

    public (int Code, string Out, string Err) Run(string? stdin, params string[] args)
    {
        lock (ConsoleLock)
        {
            var (oldOut, oldErr, oldIn) = (Console.Out, Console.Error, Console.In);
            var (o, e) = (new StringWriter(), new StringWriter());
            Console.SetOut(o);
            Console.SetError(e);
            if (stdin is not null) Console.SetIn(new StringReader(stdin));
            try
            {
                return (Program.Run(args), o.ToString(), e.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
                Console.SetIn(oldIn);
            }
        }
    }

    /// <summary>Runs SolviDor.exe as its own process under Mono, as a shim or a client starts it.</summary>
    public static (int Code, string Out, string Err) Process(string? stdin, params string[] args)
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        var info = new System.Diagnostics.ProcessStartInfo("mono")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // A first argument naming an .exe runs that copy; otherwise the built one.
        var exe = args.Length > 0 && args[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? args[0] : Path.Combine(folder, "SolviDor.exe");
        info.ArgumentList.Add(exe);
        foreach (var a in args.SkipWhile(a => a == exe)) info.ArgumentList.Add(a);
        SetStartEnvironment(info);
        using var process = new System.Diagnostics.Process { StartInfo = info };
        var (output, error) = (new StringBuilder(), new StringBuilder());
        var ended = new CountdownEvent(2);
        process.OutputDataReceived += (_, e) => { if (e.Data is null) ended.Signal(); else lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is null) ended.Signal(); else lock (error) error.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.StandardInput.Write(stdin ?? "");
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60_000), "the program did not end");
        // The end of its output is waited for only a while: an app that setup starts keeps it open.
        ended.Wait(5_000);
        lock (output) lock (error) return (process.ExitCode, output.ToString(), error.ToString());
    }

    /// <summary>What the README's start command sets: the native stand-ins, Mono's map to them, the stand-in host programs.</summary>
    public static void SetStartEnvironment(System.Diagnostics.ProcessStartInfo info)
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        var root = folder;
        while (!File.Exists(Path.Combine(root, "SolviDor.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = folder;
        info.EnvironmentVariables["MONO_CONFIG"] = Path.Combine(folder, "mono.config");
        info.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs", "bin") + ":" + System.Environment.GetEnvironmentVariable("PATH");
    }

    /// <summary>Stores a device token the way the signed-in app does.</summary>
    public void SignIn(string token) => Assert.True(new CredentialStore(Identity).Write(token).Ok);

    public void Dispose()
    {
        new CredentialStore(Identity).Delete();
        foreach (var folder in new[] { Identity.DataFolder, Identity.SyncRootFolder, Identity.InstallFolder })
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (IOException) { }
    }
}
