/*
 * Runs InstallPlan and UninstallPlan against a Recorder, which implements ISetupSystem or
 * IUninstallSystem through RealProxy. The Recorder logs every interface call by method name with
 * its arguments, then replies from its per-name Answers table or from a default picked by return
 * type. Each test builds a recorder, seeds the answers it needs, and runs a plan. It then asserts
 * on the plan's result and on the order and arguments of the recorded calls. SetupSystem seeds a
 * machine that is either empty or holds one installed version, and sets whether the started app
 * reports its state.
 */
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using SolviDor.Core;
using SolviDor.Core.Setup;
using SolviDor.Core.Uninstall;
using Xunit;

namespace SolviDor.Tests;

/// <summary>Install and uninstall plans against a system that records every call (what WindowsSetupSystem/WindowsUninstallSystem implement).</summary>
public class InstallUninstallPlanTests
{
    /// <summary>
    /// The paths are built with Path.Combine, so separators follow the running platform; the
    /// fresh-install test expects StartApp to receive Launcher, the executable under "current".
    /// </summary>
    private static readonly string Install = Path.Combine("C:", "Users", "u", "SolviDor");
    private static readonly string Launcher = Path.Combine(Install, "current", "SolviDor.exe");

    /// <summary>
    /// The default 3.8.0 sits between the installed versions the tests seed: 3.9.0 (newer, so the
    /// install is refused) and 3.7.0 (older, so it upgrades).
    /// </summary>
    private static SetupRequest Request(string version = "3.8.0") =>
        new() { SourceExecutable = "/tmp/SolviDor.exe", Version = version, InstallFolder = Install, ExecutableName = "SolviDor.exe" };

    /// <summary>
    /// With installed null every read answers null, so the machine looks empty. Otherwise the
    /// junction, run value and uninstall entry describe that version, and the rollback test expects
    /// exactly these values written back. reports becomes the answer of WaitForStateReport; false
    /// makes the started app look as if it never reported.
    /// </summary>
    private static Recorder<ISetupSystem> SetupSystem(string? installed, bool reports)
    {
        var system = new Recorder<ISetupSystem>();
        system.Answers["ReadInstalledVersion"] = _ => installed;
        system.Answers["ReadJunction"] = _ => installed == null ? null : Path.Combine(Install, "app", installed);
        system.Answers["ReadRunValue"] = _ => installed == null ? null : "previous run value";
        system.Answers["ReadUninstallEntry"] = _ => installed == null ? null : new Dictionary<string, object> { ["DisplayVersion"] = installed };
        // A successful copy answer lets the plan go on to the rename and registration steps.
        system.Answers["CopyVerified"] = _ => new OpResult { Ok = true, Number = 4096 };
        // The fresh-install test expects this pipe name to reach StartApp after
        // --expect-state-pipe.
        system.Answers["CreateStatePipe"] = _ => "state-pipe";
        system.Answers["WaitForStateReport"] = _ => reports;
        return system;
    }

    [Fact]
    public void AFreshInstallRunsItsStepsInOrderAndStartsTheApp()
    {
        var system = SetupSystem(null, reports: true);
        // Passes null for the second and fourth constructor arguments.
        var result = new InstallPlan(system.Proxy, null!, NullLog.Instance, null!).Run(Request());

        // FailureLine is the assertion message, so a failed run shows the plan's own reason.
        Assert.True(result.Succeeded && !result.NotStarted, result.FailureLine);
        Assert.Equal("3.8.0", result.InstalledVersion);
        // Names is filtered down to the listed steps, so reads and other calls between them are
        // ignored and only their relative order is compared.
        string[] order = ["CopyVerified", "RenameFolder", "WriteUninstallEntry", "WriteRunValue", "CreateShortcut", "SetJunction", "StartApp", "WaitForStateReport"];
        Assert.Equal(order, system.Names.Where(order.Contains).ToArray());
        // The new version is copied to a ".new" folder and then renamed, e.g. app/3.8.0.new
        // becomes app/3.8.0.
        Assert.Equal([Path.Combine(Install, "app", "3.8.0.new"), Path.Combine(Install, "app", "3.8.0")], system.Args("RenameFolder").Single());
        var start = system.Args("StartApp").Single();
        Assert.Equal(Launcher, start[0]);
        // Recorded arguments are object[], so the argument list is cast before it is compared with
        // the expected switches.
        Assert.Equal(["--background", "--expect-state-pipe", "state-pipe"], (IEnumerable<string>)start[1]);
    }

    [Fact]
    public void AnOlderVersionIsRefusedOverANewerOneUnlessADowngradeIsAllowed()
    {
        // 3.9.0 is newer than the requested 3.8.0, so without AllowDowngrade the plan keeps it and
        // reports success.
        var system = SetupSystem("3.9.0", reports: true);
        var kept = new InstallPlan(system.Proxy, null!, NullLog.Instance, null!).Run(Request());
        Assert.True(kept.Kept && kept.Succeeded);
        Assert.Equal("3.9.0", kept.InstalledVersion);
        // The refusal comes before any copying.
        Assert.DoesNotContain("CopyVerified", system.Names);

        var allowed = Request();
        allowed.AllowDowngrade = true;
        // The same recorder is reused, so Names holds the calls of both runs.
        var done = new InstallPlan(system.Proxy, null!, NullLog.Instance, null!).Run(allowed);
        Assert.True(done.Succeeded && !done.Kept, done.FailureLine);
        Assert.Equal("3.8.0", done.InstalledVersion);
        Assert.Contains("StartApp", system.Names);
    }

    [Fact]
    public void AnUpgradeThatDoesNotStartIsRolledBackAndThePreviousVersionStarted()
    {
        // 3.7.0 is older, so this is an upgrade. The WaitForStateReport answer is false, so the
        // new version never reports; the running app is told to answer Quit.
        var system = SetupSystem("3.7.0", reports: false);
        system.Answers["AskRunningAppToQuit"] = _ => QuitResult.Quit;
        var result = new InstallPlan(system.Proxy, null!, NullLog.Instance, null!).Run(Request());

        Assert.Equal(1, result.ExitCode);
        Assert.True(result.RolledBack);
        Assert.Equal(SetupIds.ReasonNotStarted, result.ReasonId);
        Assert.Equal("3.7.0", result.InstalledVersion);
        // The last junction write points "current" back at app/3.7.0, the folder that ReadJunction
        // reported before the upgrade.
        Assert.Equal([Path.Combine(Install, "current"), Path.Combine(Install, "app", "3.7.0")], system.Args("SetJunction").Last());
        Assert.Equal("previous run value", system.Args("WriteRunValue").Last()[0]);
        Assert.Equal("3.7.0", ((IDictionary<string, object>)system.Args("WriteUninstallEntry").Last()[0])["DisplayVersion"]);
        // Two StartApp calls: one for the new version and one for the restored one, with nothing
        // recorded after the restart.
        Assert.Equal("StartApp", system.Names.Last());
        Assert.Equal(2, system.Args("StartApp").Count);
    }

    private static UninstallRequest Uninstall() => new()
    {
        InstallFolder = Install, DataFolder = Path.Combine(Install, "data"), SyncRootFolder = "/sync", SignInTarget = "SolviDor", Confirmed = true,
    };

    [Fact]
    public void UninstallRemovesNothingWhenTheAppWillNotQuit()
    {
        // Only the quit request is answered, with StillRunning; every other call gets its type
        // default.
        var system = new Recorder<IUninstallSystem>();
        system.Answers["AskRunningAppToQuit"] = _ => QuitResult.StillRunning;
        var result = new UninstallPlan(system.Proxy, NullLog.Instance).Run(Uninstall());

        Assert.Equal(1, result.ExitCode);
        Assert.Equal("SolviDor", result.FailedThing);
        // No call whose name starts with Delete, Unregister or Schedule may happen at all, so
        // nothing is removed.
        Assert.DoesNotContain(system.Names, n => n.StartsWith("Delete") || n.StartsWith("Unregister") || n.StartsWith("Schedule"));
    }

    [Fact]
    public void UninstallRemovesItsEntryLastAndOnlyWhenEverythingElseWent()
    {
        // With no answers every removal returns RemoveResult.Gone through Default, so every step
        // succeeds.
        var clean = new Recorder<IUninstallSystem>();
        var done = new UninstallPlan(clean.Proxy, NullLog.Instance).Run(Uninstall());
        Assert.True(done.Succeeded);
        Assert.Equal("DeleteUninstallEntry", clean.Names.Last());
        Assert.Contains(RemovedIds.UninstallEntry, done.Removed);

        var stuck = new Recorder<IUninstallSystem>();
        // A refused shortcut removal fails the run. The later steps still run (DeleteProgramTree
        // is recorded), but the uninstall entry stays.
        stuck.Answers["DeleteShortcut"] = _ => RemoveResult.Refusal("the Start menu shortcut");
        var failed = new UninstallPlan(stuck.Proxy, NullLog.Instance).Run(Uninstall());
        Assert.Equal(1, failed.ExitCode);
        Assert.True(failed.KeptUninstallEntry);
        Assert.Equal("the Start menu shortcut", failed.FailedThing);
        Assert.DoesNotContain("DeleteUninstallEntry", stuck.Names);
        Assert.Contains("DeleteProgramTree", stuck.Names);
    }

    /// <summary>Records every call of T and answers what a willing machine would: success, nothing found.</summary>
    private sealed class Recorder<T> : RealProxy where T : class
    {
        /// <summary>
        /// Calls is kept in call order. Answers is keyed by method name alone, so overloads of one
        /// name share an answer.
        /// </summary>
        public readonly List<(string Name, object[] Args)> Calls = new();
        public readonly Dictionary<string, Func<object[], object?>> Answers = new();
        public readonly T Proxy;

        /// <summary>
        /// The transparent proxy implements T and routes every call through Invoke.
        /// </summary>
        public Recorder() : base(typeof(T)) => Proxy = (T)GetTransparentProxy();

        public IEnumerable<string> Names => Calls.Select(c => c.Name);
        public List<object[]> Args(string name) => Calls.Where(c => c.Name == name).Select(c => c.Args).ToList();

        /// <summary>
        /// Records the call before answering, so calls that fail or are unanswered are still
        /// counted. The ReturnMessage carries no out arguments.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            Calls.Add((method.Name, call.Args));
            var answer = Answers.TryGetValue(method.Name, out var f) ? f(call.Args) : Default(method.ReturnType);
            return new ReturnMessage(answer, null, 0, call.LogicalCallContext, call);
        }

        /// <summary>
        /// OpResult and RemoveResult map to their success values. IDisposable gets a MemoryStream.
        /// IReadOnlyList&lt;X&gt; gets an empty X[], which implements it. Other value types get
        /// their default, e.g. false for a bool. Strings, other reference types and void get null.
        /// </summary>
        private static object? Default(Type type) =>
            type == typeof(OpResult) ? OpResult.Success
            : type == typeof(RemoveResult) ? RemoveResult.Gone
            : type == typeof(IDisposable) ? new MemoryStream()
            : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>) ? Array.CreateInstance(type.GetGenericArguments()[0], 0)
            : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type)
            : null;
    }
}
