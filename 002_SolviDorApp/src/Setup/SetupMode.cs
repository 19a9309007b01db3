/*
 * Decides what a setup launch does from its switches and identity, checking them in a fixed order:
 * test-only identity printing, a test-only migration dry run, the silent install, and finally the
 * windowed path. Each branch returns the process exit code. The silent branch turns a SetupResult
 * into any warnings plus one outcome line on the console. The windowed path either shows the
 * missing-runtime dialog or hands the session and log to SetupRun.
 */
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Logging;
using SolviDor.Core.Setup;

namespace SolviDor.App.Setup;

// The default launch from outside the install folder: installs this exe. Silent (--silent or
// --update) runs the install plan and reports on the console; otherwise the setup window
// offers it, or a dialog names the missing WebView2 runtime.
internal sealed class SetupMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        // Identity printing needs both a test identity and the switch. It returns before any log
        // or session is created, so it writes nothing to the log folder.
        if (identity.IsTest && Switches.Has(args, "--print-identity"))
        {
            PrintIdentity(identity);
            return SetupExit.Done;
        }

        ILog log;
        // Any exception while building the file log falls back to NullLog, so setup still runs,
        // only without a log.
        try { log = new LogScrubber(new RotatingFileLog(identity.LogFolder)); }
        catch (Exception) { log = NullLog.Instance; }
        SetupSession session = new(identity, args, log);

        // The dry run only prints the session's migration plan and then ends setup as Done.
        if (identity.IsTest && Switches.Has(args, "--migration-dry-run"))
            return PrintMigrationPlan(session.MigrationPlan());

        // --update also counts as silent. This matches SetupSession, which marks the request
        // Silent for either switch.
        if (Switches.Has(args, "--silent") || Switches.Has(args, "--update"))
            return RunSilent(session);

        // These WinForms defaults have to be set before the first window is created, so they come
        // before any dialog or setup window is shown.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (NativeDialogs.WebViewRuntimeMissing())
        {
            log.Warn("setup: the WebView2 runtime is missing");
            SetupControl? control = SetupControl.Create(identity, args, () => null!, null!);
            control?.Start();
            SetupDialog.ShowMissingRuntime(session, close => control?.SetDialogCloser(close));
            // The missing-runtime dialog always ends setup as Failed, whatever the user does in
            // it.
            return SetupExit.Failed;
        }
        return new SetupRun(session, log).Run();
    }

    private static int RunSilent(SetupSession session)
    {
        // Silent runs always use InstallChoice.Same, so the request never allows a downgrade. A
        // newer installed version is reported through result.Kept.
        SetupResult result = session.Install(InstallChoice.Same, null);
        foreach (string warning in result.Warnings)
            Console.Out.WriteLine("warning: " + warning);
        // Warnings print first, then exactly one outcome line. A failure goes to stderr. Success
        // cases go to stdout and are checked in the order kept, not started, installed.
        if (!result.Succeeded)
            Console.Error.WriteLine(result.FailureLine);
        else if (result.Kept)
            Console.Out.WriteLine("SolviDor " + result.InstalledVersion + " is installed, which is newer; nothing was changed.");
        else if (result.NotStarted)
            Console.Out.WriteLine("SolviDor " + result.InstalledVersion + " is installed, but it did not start.");
        else
            Console.Out.WriteLine("SolviDor " + result.InstalledVersion + " is installed.");
        // The exit code comes from the result itself, not from which line was printed.
        return result.ExitCode;
    }

    private static int PrintMigrationPlan(MigrationPlan plan)
    {
        // One line per process id. The task and key lines print only when they are non-null, and
        // "nothing to do" only when the plan reports no work.
        foreach (int id in plan.ProcessIds)
            Console.Out.WriteLine("migration: would stop process " + id);
        if (plan.TaskName is not null) Console.Out.WriteLine("migration: would remove the task " + plan.TaskName);
        if (plan.KeyName is not null) Console.Out.WriteLine("migration: would remove the key " + plan.KeyName);
        if (!plan.HasWork) Console.Out.WriteLine("migration: nothing to do");
        return SetupExit.Done;
    }

    private static void PrintIdentity(AppIdentity identity)
    {
        // One key=value line per identity field, so a test can read the resolved names and paths.
        TextWriter o = Console.Out;
        o.WriteLine("provider_name=" + identity.ProviderName);
        o.WriteLine("provider_id=" + identity.ProviderId);
        o.WriteLine("api_base=" + identity.ApiBase);
        o.WriteLine("install_folder=" + identity.InstallFolder);
        o.WriteLine("data_folder=" + identity.DataFolder);
        o.WriteLine("log_folder=" + identity.LogFolder);
        o.WriteLine("sync_root_folder=" + identity.SyncRootFolder);
        o.WriteLine("credential_target=" + identity.CredentialTarget);
        o.WriteLine("run_value=" + identity.RunValueName);
        o.WriteLine("uninstall_key=" + identity.UninstallKeyName);
        o.WriteLine("shortcut=" + identity.StartMenuShortcutPath);
        o.WriteLine("mutex=" + identity.MutexName);
        o.WriteLine("pipe=" + identity.PipeName);
        o.WriteLine("setup_pipe_prefix=" + identity.SetupPipePrefix);
        o.WriteLine("beta_task=" + identity.BetaTaskName);
        o.WriteLine("beta_sync_root_key=" + identity.BetaSyncRootKeyName);
        o.WriteLine("migration_root=" + identity.MigrationRoot);
    }
}
