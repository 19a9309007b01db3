/*
 * Turns one setup launch into calls on the install machinery. Each action rebuilds a SetupRequest
 * from the stored identity and arguments, then runs a freshly built InstallPlan or BetaMigration
 * over the shared WindowsSetupSystem and log. Only a test identity reads extra values from the
 * arguments: another source executable, a custom wait for the app's first state, its own identity
 * switches, and test switches forwarded to the app that setup starts. For any other identity,
 * these lists are empty and the wait is fixed at 60 seconds.
 */
using System.Diagnostics;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Setup;

namespace SolviDor.App.Setup;

// One run of setup: what it offers, where it installs, and the actions the window or the silent
// run take - inspect, install, keep, start the installed app, open the logs.
public sealed class SetupSession
{
    // The test switches handed on to the app setup starts, so a test can keep driving it.
    private static readonly string[] ForwardedValues =
    [
        "--state-out", "--control-file", "--stop-file", "--test-signin-timeout",
        "--test-update-first-check-seconds", "--test-update-interval-seconds",
    ];
    /// <summary>
    /// Flags are forwarded by name alone. Switches in the list above are forwarded as the name
    /// followed by its value.
    /// </summary>
    private static readonly string[] ForwardedFlags = ["--test-no-webview", "--test-follow-handoff"];

    private readonly ILog _log;
    private readonly WindowsSetupSystem _system;

    /// <summary>
    /// A null argument array becomes empty and a null log becomes NullLog, so later switch lookups
    /// and logging need no null checks.
    /// </summary>
    public SetupSession(AppIdentity identity, string[] args, ILog? log)
    {
        Identity = identity;
        Arguments = args ?? [];
        _log = log ?? NullLog.Instance;
        _system = new WindowsSetupSystem(identity, _log);
    }

    public AppIdentity Identity { get; }
    public string[] Arguments { get; }
    public string OfferedVersion => AppVersion.CurrentVersion;
    public string InstallFolder => Identity.InstallFolder;

    /// <summary>
    /// A new plan with a fresh RestoreText is built for every Inspect or Install call.
    /// </summary>
    private InstallPlan Plan() => new(_system, new RestoreText(), _log, null);

    public SetupInspection Inspect() => Plan().Inspect(Request(InstallChoice.Same));

    // Runs the install; only the "older" choice may replace a newer installed version.
    public SetupResult Install(InstallChoice choice, ISetupObserver? observer)
    {
        SetupRequest request = Request(choice);
        // The Update flag reflects --update only; --silent alone installs without it.
        _log.Info("setup: installing " + request.Version + (request.Update ? " as an update" : ""));
        SetupResult result = Plan().Run(request, observer);
        // The finish line checks kept before not-started, the same order RunSilent uses for its
        // console line.
        _log.Info(result.Succeeded
            ? "setup: finished" + (result.Kept ? " (kept the installed version)" : result.NotStarted ? " (installed, not started)" : "")
            : "setup: " + result.FailureLine);
        return result;
    }

    // The user keeps what is installed: nothing changes and setup ends well.
    public int Keep()
    {
        _log.Info("setup: the installed version was kept");
        return SetupExit.Done;
    }

    public bool StartInstalledApp()
    {
        // The launcher is expected in the install layout's current folder. If it is absent,
        // nothing is started and the result is false.
        string launcher = Path.Combine(InstallFolder, InstallLayout.CurrentFolder, Identity.ExecutableName);
        if (!File.Exists(launcher)) return false;
        // Starts in background mode, with the identity switches first and the forwarded test
        // switches after. Both lists are empty for a non-test identity.
        List<string> start = [InstallLayout.BackgroundArgument, .. IdentityArguments(), .. ExtraStartArguments()];
        return _system.StartApp(launcher, start).Ok;
    }

    public bool OpenLogs()
    {
        string folder = Identity.LogFolder;
        if (!Directory.Exists(folder)) return false;
        try
        {
            // With ArgumentList, the folder is passed as one argument, so a path containing spaces
            // needs no manual quoting.
            ProcessStartInfo info = new("explorer.exe") { UseShellExecute = false };
            info.ArgumentList.Add(folder);
            using Process? process = Process.Start(info);
            // A null process is treated as a failure to open the folder.
            return process is not null;
        }
        catch (Exception ex)
        {
            _log.Warn("setup: File Explorer could not be started (" + ex.GetType().Name + ")");
            return false;
        }
    }

    public void OpenRuntimeDownloadPage()
    {
        // Opening a web page needs shell execute. A failure is only logged; the caller gets no
        // result.
        try
        {
            using Process? _ = Process.Start(new ProcessStartInfo(NativeDialogs.RuntimeDownloadPage) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warn("setup: the download page could not be opened (" + ex.GetType().Name + ")");
        }
    }

    // What the beta migration would do, without doing it (test switch --migration-dry-run).
    internal MigrationPlan MigrationPlan()
    {
        // The dry run takes the beta task, script and sync-root key names from the same request a
        // same-version install would build.
        SetupRequest r = Request(InstallChoice.Same);
        return new BetaMigration(_system, new RestoreText(), _log, r.BetaTaskName, r.BetaDaemonScriptPath,
            r.BetaSyncRootKeyName, r.MigrationFolder).Plan();
    }

    private SetupRequest Request(InstallChoice choice)
    {
        bool test = Identity.IsTest;
        // --install-source is honoured only for test identities. Otherwise the running
        // executable's own path is the install source.
        string? source = test ? Switches.Value(Arguments, "--install-source") : null;
        // Each call stamps the migration folder and install date from the clock again, so two
        // requests made at different moments can differ in those fields.
        return new SetupRequest
        {
            SourceExecutable = source is not null ? Path.GetFullPath(source) : Environment.ProcessPath,
            Version = OfferedVersion,
            Silent = Switches.Has(Arguments, "--silent") || Switches.Has(Arguments, "--update"),
            Update = Switches.Has(Arguments, "--update"),
            AllowDowngrade = choice == InstallChoice.Older,
            InstallFolder = InstallFolder,
            ExecutableName = Identity.ExecutableName,
            BetaTaskName = Identity.BetaTaskName,
            BetaDaemonScriptPath = Identity.BetaDaemonScriptPath,
            BetaSyncRootKeyName = Identity.BetaSyncRootKeyName,
            MigrationFolder = Identity.MigrationFolderAt(DateTime.Now),
            ExpectStateSeconds = test ? Switches.IntValue(Arguments, "--expect-state-seconds", 60) : 60,
            DisplayName = Identity.ProviderName,
            IdentityArguments = IdentityArguments(),
            ExtraStartArguments = ExtraStartArguments(),
            InstalledOn = DateTime.Today,
        };
    }

    // The channel's own switches, written into the Run value, the shortcut and the uninstall entry.
    private string[] IdentityArguments()
    {
        if (!Identity.IsTest) return [];
        // A test identity always passes its prefix. The api base is added only when it differs
        // from production, so prefix qa with the production base gives just --test-prefix qa.
        List<string> args = ["--test-prefix", Identity.Prefix!];
        if (!string.Equals(Identity.ApiBase, AppIdentity.ProductionApiBase, StringComparison.Ordinal))
        {
            args.Add("--api-base");
            args.Add(Identity.ApiBase);
        }
        return [.. args];
    }

    private string[] ExtraStartArguments()
    {
        if (!Identity.IsTest) return [];
        List<string> args = new();
        // A value switch is forwarded only when the launch supplied it. For example, --state-out
        // out.json becomes the two entries --state-out and out.json.
        foreach (string name in ForwardedValues)
        {
            if (Switches.Value(Arguments, name) is { } value)
            {
                args.Add(name);
                args.Add(value);
            }
        }
        foreach (string name in ForwardedFlags)
            if (Switches.Has(Arguments, name)) args.Add(name);
        return [.. args];
    }
}
