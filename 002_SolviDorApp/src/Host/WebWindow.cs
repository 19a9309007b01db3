using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SolviDor.App.Native;
using SolviDor.Core;
using SolviDor.Core.State;

namespace SolviDor.App.Host;

/// <summary>What every web window shares: who runs, where the pages are, the bridge and the WebView2 environment.</summary>
internal sealed class WindowServices
{
    public AppIdentity Identity { get; set; } = null!;
    public ILog Log { get; set; } = NullLog.Instance;
    public Bridge? Bridge { get; set; }
    public string UiFolder { get; set; } = "";
    public CoreWebView2Environment? Environment { get; set; }
}

/// <summary>
/// A form that hosts one page of the UI folder in WebView2. The folder is served as
/// https://app.solvidor.invalid/; the page's messages go to the bridge with this window's kind,
/// and the host's messages go to the page as JSON.
/// </summary>
internal class WebWindow : Form
{
    private readonly WindowServices _services;
    private readonly string _page;
    private readonly List<string> _waiting = new();
    private double _scale;
    private Task? _init;

    protected WebWindow(string kind, WindowServices services, string page)
    {
        Kind = kind;
        _services = services;
        _page = page.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? page : page + ".html";
        Text = "SolviDor";
        BackColor = Color.FromArgb(10, 10, 10);
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        View = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(View);
    }

    public string Kind { get; }

    protected WindowServices Services => _services;

    protected internal WebView2 View { get; }

    /// <summary>True once the page has said "ready"; set by the host through <see cref="MarkReady"/>.</summary>
    public bool PageReady { get; private set; }

    /// <summary>The device pixels per css pixel this window was laid out for.</summary>
    public double DpiScale
    {
        get
        {
            if (_scale > 0) return _scale;
            using var g = CreateGraphics();
            return g.DpiX > 0 ? g.DpiX / 96.0 : 1.0;
        }
    }

    /// <summary>A script run once the page is ready, to put the focus on its first control. None by default.</summary>
    protected virtual string? InitialFocusScript => null;

    public void MarkReady()
    {
        PageReady = true;
        if (InitialFocusScript is { } script && Visible) _ = RunScriptAsync(script);
    }

    /// <summary>
    /// Creates the WebView2 control over the shared environment, maps the virtual host to the UI
    /// folder and navigates to the page. Runs once; later calls wait for the same start.
    /// </summary>
    public Task InitializeAsync() => _init ??= StartAsync();

    private async Task StartAsync()
    {
        if (NativeDialogs.WebViewRuntimeMissing())
            throw new InvalidOperationException("the WebView2 runtime is missing");
        _ = Handle;
        await View.EnsureCoreWebView2Async(_services.Environment);
        var core = View.CoreWebView2!;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.SetVirtualHostNameToFolderMapping(Bridge.VirtualHost, _services.UiFolder, CoreWebView2HostResourceAccessKind.Deny);
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += (_, e) => OnWebMessage(e.Source, e.WebMessageAsJson);
        core.NavigationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) _services.Log.Warn($"window: the {Kind} page did not load ({e.WebErrorStatus})");
        };
        core.Navigate(Bridge.Origin + _page);
        string[] waiting;
        lock (_waiting) { waiting = _waiting.ToArray(); _waiting.Clear(); }
        foreach (var message in waiting) core.PostWebMessageAsJson(message);
    }

    private void OnWebMessage(string source, string json)
    {
        if (_services.Bridge is null) return;
        _ = _services.Bridge.Receive(Kind, this, source, json);
    }

    /// <summary>
    /// Sends one message to the page. A message that carries no "type" is wrapped as
    /// {"type": type, type: message}. Before the control exists, messages wait for it.
    /// </summary>
    public void Post(string type, string json)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(() => Post(type, json))); } catch (InvalidOperationException) { }
            return;
        }

        string message;
        try
        {
            using var document = JsonDocument.Parse(json);
            message = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("type", out _)
                ? json
                : "{\"type\":" + JsonSerializer.Serialize(type) + "," + JsonSerializer.Serialize(type) + ":" + json + "}";
        }
        catch (JsonException)
        {
            _services.Log.Warn($"window: a {type} message for the {Kind} page was not JSON");
            return;
        }

        if (View.CoreWebView2 is { } core) core.PostWebMessageAsJson(message);
        else lock (_waiting) _waiting.Add(message);
    }

    /// <summary>Runs a script in the page and returns its JSON answer, or null when there is no page.</summary>
    public async Task<string?> RunScriptAsync(string script)
    {
        if (IsDisposed || View.CoreWebView2 is null) return null;
        try
        {
            return await View.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            _services.Log.Warn($"window: a script in the {Kind} page failed ({ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>A script's answer read as a string: the JSON string's text, or null for anything else.</summary>
    protected async Task<string?> RunScriptForTextAsync(string script)
    {
        var raw = await RunScriptAsync(script);
        if (raw is null) return null;
        try
        {
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.ValueKind == JsonValueKind.String ? document.RootElement.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Sizes the client area to css px times the scale and centres the window in the work area.</summary>
    protected void SizeAndCenter(int width, int height, PixelRect workArea, double scale)
    {
        _scale = scale > 0 ? scale : 1.0;
        ClientSize = new Size((int)Math.Round(width * _scale), (int)Math.Round(height * _scale));
        var x = workArea.Left + (workArea.Width - Width) / 2;
        var y = workArea.Top + (workArea.Height - Height) / 2;
        Location = new Point(Math.Max(workArea.Left, x), Math.Max(workArea.Top, y));
    }

    /// <summary>Sets the scale a window placed by other means was laid out for.</summary>
    protected void SetScale(double scale) => _scale = scale > 0 ? scale : 1.0;

    /// <summary>The dark caption, border and rounded corners; returns how many DWM accepted.</summary>
    protected int ApplyFrame() => Dwm.ApplyDarkFrame(Handle);

    /// <summary>The window's visible frame on screen: DWM's frame bounds, else the window's bounds.</summary>
    public bool TryGetFrame(out Rectangle frame)
    {
        if (IsHandleCreated && Dwm.TryGetFrameBounds(Handle, out var rect) && rect.Width > 0 && rect.Height > 0)
        {
            frame = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            return true;
        }

        frame = Bounds;
        return false;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (PageReady && InitialFocusScript is { } script) _ = RunScriptAsync(script);
    }
}
