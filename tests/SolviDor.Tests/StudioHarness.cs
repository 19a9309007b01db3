using System.Text.Json;
using SolviDor.App.Credentials;
using SolviDor.App.Engine;
using SolviDor.App.Host;
using SolviDor.App.Studio;
using SolviDor.Core;
using Xunit;

namespace SolviDor.Tests;

/// <summary>
/// The Studio as the host creates it: a signed-in engine host over the stand-in server, the host's
/// context on a UI thread, StudioService started by it, and its window opened the way the
/// control file's "studio" line opens it. Commands go in as the page sends them and the state
/// patches the service posts to the page are read back. Needs the test run's display.
/// </summary>
internal sealed class StudioHarness : IDisposable
{
    public readonly TestServer Server = new();
    public readonly ProgramRun Run = new();
    public readonly EngineHost Engine;
    public readonly StudioService Studio = new();
    private readonly Control _ui;
    private readonly Thread _uiThread;
    private StudioWindow? _window;

    /// <summary>The host programs' stand-ins (stubs/bin) go first on PATH, as the start command puts them.</summary>
    static StudioHarness()
    {
        var bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/bin"));
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
    }

    public StudioHarness(bool paid = true)
    {
        if (paid) Server.SetPlan();
        Run.SignIn(Server.NewToken());
        // The test identity pointed at the stand-in server, as --api-base points it.
        var identity = Run.Identity.WithApiBase(Server.BaseUrl);
        Engine = new EngineHost(identity, new CredentialStore(identity), null, NullLog.Instance);
        Control? ui = null;
        using var ready = new ManualResetEventSlim();
        _uiThread = new Thread(() =>
        {
            ui = new Control();
            _ = ui.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();
        ready.Wait();
        _ui = ui!;
        var context = new HostServiceContext
        {
            Identity = identity,
            Engine = Engine,
            Services = new WindowServices { Identity = Run.Identity, UiFolder = UiFiles.Extract(Run.Identity) },
            Ui = _ui,
        };
        OnUi(() => Studio.Start(context));
        context.Services.Environment = Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Run.Identity.DataFolder).Result;
        OnUi(() => AppHost.StudioOpenHook!("dashboard"));
        Assert.True(Eventually(() => (_window = (StudioWindow?)AppHost.ControlOnlyWindows.Select(w => w()).LastOrDefault(w => w is StudioWindow)) is { PageReady: true }
            || _window?.View.CoreWebView2 is not null), "the Studio window did not open");
    }

    /// <summary>Every message the service posted to the page, oldest first.</summary>
    public IReadOnlyList<string> Posted => _window?.View.CoreWebView2?.PostedMessages ?? [];

    /// <summary>Sends a command as the page does.</summary>
    public void Send(string cmd, object? payload = null) =>
        OnUi(() => _window!.View.CoreWebView2!.RaiseWebMessage(JsonSerializer.Serialize(new { type = "cmd", cmd, payload = payload ?? new { } })));

    /// <summary>Waits for a posted message that holds every one of the texts.</summary>
    public string WaitForPost(params string[] texts)
    {
        string? found = null;
        Assert.True(Eventually(() => (found = Posted.LastOrDefault(m => texts.All(m.Contains))) is not null),
            "no posted message held " + string.Join(", ", texts) + "; last: " + Posted.LastOrDefault());
        return found!;
    }

    public static bool Eventually(Func<bool> condition, int seconds = 30)
    {
        for (var i = 0; i < seconds * 5; i++)
        {
            try { if (condition()) return true; } catch (IOException) { }
            Thread.Sleep(200);
        }
        return false;
    }

    private void OnUi(Action action) => _ui.Invoke(action);

    public void Dispose()
    {
        try { OnUi(() => Studio.Stop()); } catch (Exception) { }
        AppHost.ControlOnlyWindows.Clear();
        Engine.Dispose();
        _ui.BeginInvoke(new Action(Application.ExitThread));
        Run.Dispose();
        Server.Dispose();
    }
}
