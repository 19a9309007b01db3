using System.Text;
using SolviDor.App.Credentials;
using SolviDor.App.Engine;

namespace SolviDor.App.Modes;

/// <summary>
/// Headless application surface for the live-server gate: the engine
/// reconciles, serves files and publishes state snapshots, and nothing else of
/// the product is involved. Requires a test identity so it can never write the
/// production credential. Exits on its own after the duration, so a crashed
/// test never leaves an engine or a placeholder tree running unattended.
///
/// --control-file is polled by path on every loop pass; each appended line is a
/// "pause" or "resume" applied in order, which is how the pause round trip is
/// exercised without the tray.
/// </summary>
[AppMode("--headless")]
public sealed class HeadlessMode : IAppMode
{
    public const int DefaultDurationSeconds = 240;

    public int Run(string[] args, AppIdentity identity)
    {
        // 64 is the usage-error exit code. Without a test identity the credential store would
        // point at production.
        if (!identity.IsTest)
        {
            Console.Error.WriteLine("--headless works only together with --test-prefix.");
            return 64;
        }

        string? stateOut = Switches.Value(args, "--state-out");
        string? stopFile = Switches.Value(args, "--stop-file");
        string? controlFile = Switches.Value(args, "--control-file");
        int duration = Switches.IntValue(args, "--duration", DefaultDurationSeconds);

        // The store is built from the test identity, so any credentials written stay under the
        // test prefix.
        CredentialStore store = new(identity);
        using EngineHost host = new(identity, store);
        object writeLock = new();
        // StateChanged may fire from engine threads. The lock keeps appended JSON lines whole, one
        // snapshot per line, as UTF-8 with no BOM.
        host.StateChanged += snapshot =>
        {
            if (stateOut is null) return;
            lock (writeLock) File.AppendAllText(stateOut, snapshot.ToJson() + "\n", new UTF8Encoding(false));
        };
        host.Start();

        int applied = 0;
        // The deadline is fixed before the loop. A stop file ends the run earlier, and host.Stop
        // still runs on both paths.
        DateTime end = DateTime.UtcNow.AddSeconds(duration);
        while (DateTime.UtcNow < end)
        {
            if (stopFile is not null && File.Exists(stopFile)) break;
            applied = ReadControl(controlFile, applied, host);
            // The 250 ms poll bounds how late a stop file or control command is noticed.
            Thread.Sleep(250);
        }

        host.Stop();
        Console.Out.WriteLine("HEADLESS DONE");
        return 0;
    }

    /// <summary>
    /// Returns the number of lines already consumed, so each appended command runs exactly once. If
    /// the file is missing or locked, the count is unchanged and the same lines are retried on the
    /// next pass.
    /// </summary>
    private static int ReadControl(string? controlFile, int applied, EngineHost host)
    {
        if (controlFile is null || !File.Exists(controlFile)) return applied;
        string[] lines;
        try { lines = File.ReadAllLines(controlFile); }
        catch (IOException) { return applied; }

        for (int i = applied; i < lines.Length; i++)
        {
            // Lines other than pause or resume, including blank ones, are ignored but still
            // counted as consumed.
            string command = lines[i].Trim();
            if (command == "pause") host.Pause();
            else if (command == "resume") host.Resume();
        }
        // If the file is truncated to fewer lines than already applied, nothing runs until it
        // grows past the old count.
        return lines.Length;
    }
}
