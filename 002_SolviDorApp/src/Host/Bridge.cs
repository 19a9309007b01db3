using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolviDor.Core;

namespace SolviDor.App.Host;

// A message the page sends straight to the host.
//
// The attribute names the message and which screen may send it. Registration refuses a message
// outside the closed list, so misspelling one fails where the host starts instead of silently
// never arriving.
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
internal sealed class BridgeHandlerAttribute : Attribute
{
    public BridgeHandlerAttribute(string name, string? kind = null)
    {
        Name = name;
        Kind = kind;
    }

    public string Name { get; }

    // The screen that may send it; null for a message every screen may send.
    public string? Kind { get; }
}

// One message with its fields filled in.
internal sealed class BridgeCall
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public WebWindow Window { get; set; } = null!;

    // The fields a message may carry - a setting, a choice, a detail.
    public bool? Enabled { get; set; }
    public string? Choice { get; set; }
    public string? Detail { get; set; }
}

// The one way a screen reaches the host: a message with a name on a fixed list and the fields that
// belong to that name. Messages from any other origin are refused.
internal sealed class Bridge
{
    public const string VirtualHost = "app.solvidor.invalid";
    public const string Origin = "https://" + VirtualHost + "/";

    public static readonly string[] WindowKinds = ["flyout", "settings", "signin", "setup", "update", "uninstall"];

    // Where the closed list is embedded.
    public const string ListResource = "ui/assets/bridge-messages.json";

    private readonly HashSet<string> _names;
    private readonly ILog _log;
    // Every message without a kind binds to every screen; one with a kind only to that screen.
    private readonly Dictionary<string, Action<BridgeCall>> _byKind = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Action<BridgeCall>> _everyWindow = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _unhandled = new(StringComparer.Ordinal);

    public Bridge(ILog log, params object[] handlerObjects)
    {
        _log = log ?? NullLog.Instance;
        // The closed list is read from the embedded resource, not from the screen code.
        _names = new HashSet<string>(LoadClosedList(), StringComparer.Ordinal);
        foreach (var handlerObject in handlerObjects) AddHandlers(handlerObject);
    }

    public static IReadOnlyList<string> LoadClosedList()
    {
        using var stream = typeof(Bridge).Assembly.GetManifestResourceStream(ListResource)
            ?? throw new InvalidOperationException("the embedded message list " + ListResource + " is missing");
        using var document = JsonDocument.Parse(stream);
        // Registration and Receive both check against this list, so a name missing from the
        // resource can neither be bound nor received.
        return document.RootElement.EnumerateArray().Select(e => e.GetString()!).ToList();
    }

    // Every method of the object carrying the attribute; any other method is not reachable.
    public void AddHandlers(object target)
    {
        foreach (var method in target.GetType().GetMethods(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            var attribute = method.GetCustomAttribute<BridgeHandlerAttribute>();
            if (attribute is null) continue;
            // CreateDelegate throws here when the signature is not void(BridgeCall), so a wrong
            // handler fails at startup.
            Register(attribute, (Action<BridgeCall>)Delegate.CreateDelegate(typeof(Action<BridgeCall>), target, method));
        }
    }

    private void Register(BridgeHandlerAttribute attribute, Action<BridgeCall> handler)
    {
        if (!_names.Contains(attribute.Name))
            throw new InvalidOperationException("the handler name " + attribute.Name + " is not in the closed list");
        if (attribute.Kind is null)
        {
            if (_everyWindow.ContainsKey(attribute.Name))
                throw new InvalidOperationException("the name " + attribute.Name + " is registered twice for every window");
            // A name must be bound either for every window or per kind, never both, so lookup
            // never has two candidates.
            if (WindowKinds.Any(kind => _byKind.ContainsKey(kind + "/" + attribute.Name)))
                throw new InvalidOperationException("the name " + attribute.Name + " is registered for every window and for a kind");
            _everyWindow[attribute.Name] = handler;
            return;
        }
        if (Array.IndexOf(WindowKinds, attribute.Kind) < 0)
            throw new InvalidOperationException("the kind " + attribute.Kind + " is not a window kind");
        if (_everyWindow.ContainsKey(attribute.Name))
            throw new InvalidOperationException("the name " + attribute.Name + " is registered for every window and for a kind");
        // Keys are kind, slash, name, e.g. "signin/try_again", matching the lookup in Receive.
        var key = attribute.Kind + "/" + attribute.Name;
        if (_byKind.ContainsKey(key))
            throw new InvalidOperationException("the name " + attribute.Name + " is registered twice for the kind " + attribute.Kind);
        _byKind[key] = handler;
    }

    public bool HasHandler(string kind, string name) => _byKind.ContainsKey(kind + "/" + name) || _everyWindow.ContainsKey(name);
    public bool IsKnownName(string name) => name is not null && _names.Contains(name);

    public IReadOnlyDictionary<string, int> Unhandled { get { lock (_unhandled) return new Dictionary<string, int>(_unhandled); } }

    private static readonly string[] SetupChoices = ["same", "other", "older"];
    private static readonly Regex DetailShape = new("^[a-z0-9_-]{1,40}$", RegexOptions.CultureInvariant);

    public BridgeOutcome Receive(string kind, WebWindow window, string source, string json)
    {
        // The prefix includes the trailing slash, so a host such as app.solvidor.invalid.example
        // does not pass.
        if (source is null || !source.StartsWith(Origin, StringComparison.Ordinal))
            return BridgeOutcome.RefusedSource;

        string name;
        var call = new BridgeCall { Kind = kind, Window = window };
        try
        {
            // A null body parses as empty text, which throws a JsonException and is refused as
            // malformed.
            using var document = JsonDocument.Parse(json ?? "");
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return BridgeOutcome.RefusedMalformed;
            if (!root.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
                return BridgeOutcome.RefusedMalformed;
            name = typeElement.GetString()!;
            if (!_names.Contains(name)) return BridgeOutcome.RefusedName;
            // A field the name does not ask for is refused, not ignored.
            call.Name = name;
            // Each field is accepted only for its one message name and only with a valid value;
            // anything else, including a valid field sent with the wrong name, refuses the whole
            // message.
            foreach (var property in root.EnumerateObject())
            {
                if (property.Name == "type") continue;
                if (name == "set_startup" && property.Name == "enabled" &&
                    property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                { call.Enabled = property.Value.GetBoolean(); continue; }
                if (name == "setup_install" && property.Name == "choice" &&
                    property.Value.ValueKind == JsonValueKind.String &&
                    Array.IndexOf(SetupChoices, property.Value.GetString()) >= 0)
                { call.Choice = property.Value.GetString(); continue; }
                // Detail is limited to 1-40 lowercase letters, digits, underscores or hyphens, so
                // free text never reaches the log.
                if (name == "report" && property.Name == "detail" &&
                    property.Value.ValueKind == JsonValueKind.String &&
                    DetailShape.IsMatch(property.Value.GetString()!))
                { call.Detail = property.Value.GetString(); continue; }
                return BridgeOutcome.RefusedField;
            }
            // set_startup is the only message with a required field; choice and detail may be
            // absent and stay null.
            if (name == "set_startup" && call.Enabled is null) return BridgeOutcome.RefusedField;
        }
        catch (JsonException)
        {
            return BridgeOutcome.RefusedMalformed;
        }

        Action<BridgeCall>? handler;
        // A screen-specific handler wins over an every-window one; registration keeps both from
        // existing for one name.
        if (!_byKind.TryGetValue(kind + "/" + name, out handler) && !_everyWindow.TryGetValue(name, out handler))
        {
            // Counted instead of answered, so a wrong name is found without flooding the log.
            int seen;
            // The lock guards the count because messages from several windows may arrive
            // concurrently; the snapshot in Unhandled takes the same lock.
            lock (_unhandled) { _unhandled.TryGetValue(name, out seen); _unhandled[name] = ++seen; }
            // True only when seen is a power of two, so the log line appears on the 1st, 2nd, 4th,
            // 8th... time a name goes unhandled.
            if ((seen & (seen - 1)) == 0)
                _log.Info("bridge: no handler for '" + name + "' in a " + kind + " window (seen " + seen + ")");
            return BridgeOutcome.NoHandler;
        }

        // A failing handler is logged by exception type only and still reports Handled, since the
        // message itself was accepted.
        try { handler(call); }
        catch (Exception ex)
        {
            _log.Warn("bridge: the handler of '" + name + "' failed (" + ex.GetType().Name + ")");
        }
        return BridgeOutcome.Handled;
    }
}

// What the page's messages do: each handler passes the message on to the host.
internal sealed class BridgeHandlers
{
    private readonly AppHost _host;
    public BridgeHandlers(AppHost host) => _host = host;

    // ready: sent once a page has loaded.
    [BridgeHandler("ready")]
    internal void Ready(BridgeCall call) => _host.OnPageReady(call.Window);

    [BridgeHandler("open_folder")] internal void OpenFolder(BridgeCall call) => _host.OpenFolder();
    [BridgeHandler("open_logs")] internal void OpenLogs(BridgeCall call) => _host.OpenLogs();
    [BridgeHandler("open_web_app")] internal void OpenWebApp(BridgeCall call) => _host.OpenWebApp();
    [BridgeHandler("open_plan")] internal void OpenPlan(BridgeCall call) => _host.OpenPlan();
    [BridgeHandler("open_settings")] internal void OpenSettings(BridgeCall call) => _host.ShowSettings();
    [BridgeHandler("open_uninstall")] internal void OpenUninstall(BridgeCall call) => _host.LaunchUninstall();
    [BridgeHandler("open_studio")] internal void OpenStudio(BridgeCall call) => _host.OpenStudioSection(null);
    [BridgeHandler("open_activity")] internal void OpenActivity(BridgeCall call) => _host.OpenStudioSection("activity");
    [BridgeHandler("move_files")] internal void MoveFiles(BridgeCall call) => _host.OpenStudioSection("dashboard");
    [BridgeHandler("copy_files")] internal void CopyFiles(BridgeCall call) => _host.OpenStudioSection("dashboard");
    [BridgeHandler("quit_app")] internal void QuitApp(BridgeCall call) => _host.QuitWithConfirm();
    [BridgeHandler("open_review")] internal void OpenReview(BridgeCall call) => _host.OpenReviewStaged();
    [BridgeHandler("stop_transfer")] internal void StopTransfer(BridgeCall call) => _host.StopStudioTransfer();
    [BridgeHandler("resume_transfer")] internal void ResumeTransfer(BridgeCall call) => _host.ResumeStudioTransfer();
    [BridgeHandler("open_clouds")] internal void OpenClouds(BridgeCall call) => _host.OpenStudioSection("nodes");
    [BridgeHandler("open_advisor")] internal void OpenAdvisor(BridgeCall call) => _host.OpenStudioSection("advisor");
    [BridgeHandler("install_cli")] internal void InstallCli(BridgeCall call) => _host.InstallCliAndSkill();

    [BridgeHandler("close_window")]
    internal void CloseWindow(BridgeCall call) => _host.CloseWindow(call.Window);

    [BridgeHandler("pause")]
    internal void Pause(BridgeCall call) => _host.Pause();

    [BridgeHandler("resume")]
    internal void Resume(BridgeCall call) => _host.Resume();
    [BridgeHandler("restart_app")] internal void RestartApp(BridgeCall call) => _host.RestartEngine();

    [BridgeHandler("set_startup")]
    internal void SetStartup(BridgeCall call)
    {
        // Receive refuses set_startup without enabled, so this guard only matters if the handler
        // is called some other way.
        if (call.Enabled is { } enabled) _host.SetStartup(enabled);
    }

    [BridgeHandler("sign_in")] internal void SignIn(BridgeCall call) => _host.StartSignIn();
    // try_again means a different thing on each screen: on the sign-in screen it begins a sign-in,
    // on the flyout and the settings window it restarts the engine.
    [BridgeHandler("try_again", "signin")] internal void TryAgainSignIn(BridgeCall call) => _host.StartSignIn();
    [BridgeHandler("try_again", "flyout")] internal void TryAgainFlyout(BridgeCall call) => _host.RestartEngine();
    [BridgeHandler("try_again", "settings")] internal void TryAgainSettings(BridgeCall call) => _host.RestartEngine();
    [BridgeHandler("reopen_browser")] internal void ReopenBrowser(BridgeCall call) => _host.ReopenBrowser();
    [BridgeHandler("cancel_sign_in")] internal void CancelSignIn(BridgeCall call) => _host.CancelSignIn();
    [BridgeHandler("copy_address")] internal void CopyAddress(BridgeCall call) => _host.CopyAddress();
    [BridgeHandler("check_plan")] internal void CheckPlan(BridgeCall call) => _host.CheckPlan();
    [BridgeHandler("keep_signin")] internal void KeepSignIn(BridgeCall call) => _host.KeepSignIn();

    // The window asks first; nothing is decided here.
    [BridgeHandler("sign_out")] internal void SignOut(BridgeCall call) { }

    [BridgeHandler("confirm_sign_out")]
    internal void ConfirmSignOut(BridgeCall call) => _host.ConfirmSignOut(call.Window);
}
