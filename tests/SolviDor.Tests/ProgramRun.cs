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
        info.ArgumentList.Add(Path.Combine(folder, "SolviDor.exe"));
        foreach (var a in args) info.ArgumentList.Add(a);
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = folder;
        using var process = System.Diagnostics.Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(stdin ?? "");
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60_000), "the program did not end");
        return (process.ExitCode, output.Result, error.Result);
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
