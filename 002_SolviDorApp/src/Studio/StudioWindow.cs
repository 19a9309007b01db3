using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using SolviDor.App.Host;
using SolviDor.Core.State;

namespace SolviDor.App.Studio;

/// <summary>
/// The Studio window: studio.html in a normal, resizable window. It keeps the page's messages
/// from the bridge (the Studio is not one of its window kinds) and hands them to the service:
/// {"type":"ready"} raises <see cref="Ready"/>, {"type":"cmd","cmd":NAME,"payload":{...}} goes to
/// the command handler, and files dropped on the window go to the drop handler.
/// </summary>
internal sealed class StudioWindow : WebWindow
{
    private readonly Action<string, JsonElement> _onCommand;
    private readonly Action<IReadOnlyList<string>, bool> _onDrop;
    private bool _hooked;

    public StudioWindow(WindowServices services, PixelRect workArea, double scale,
        Action<string, JsonElement> onCommand, Action<IReadOnlyList<string>, bool> onDrop)
        : base("studio", WithoutBridge(services), "studio.html")
    {
        _onCommand = onCommand;
        _onDrop = onDrop;
        Text = "SolviDor Studio";
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = true;
        MaximizeBox = true;
        ShowInTaskbar = true;
        var width = Math.Min(1280, (int)(workArea.Width / Math.Max(0.5, scale)) - 40);
        var height = Math.Min(860, (int)(workArea.Height / Math.Max(0.5, scale)) - 40);
        SizeAndCenter(Math.Max(640, width), Math.Max(480, height), workArea, scale);
        MinimumSize = new Size((int)Math.Round(640 * DpiScale), (int)Math.Round(480 * DpiScale));
        AllowDrop = true;
    }

    /// <summary>Raised each time the page says it has loaded.</summary>
    public event Action? Ready;

    /// <summary>When set, closing disposes the window; otherwise the user's close only hides it.</summary>
    public bool AllowCloseDispose { get; set; }

    private static WindowServices WithoutBridge(WindowServices s) =>
        new() { Identity = s.Identity, Log = s.Log, UiFolder = s.UiFolder, Environment = s.Environment, Bridge = null };

    /// <summary>Creates the WebView2 control and loads the page; the Studio's own message handler is attached once.</summary>
    public async Task EnsureStudioReadyAsync()
    {
        await InitializeAsync();
        if (_hooked || View.CoreWebView2 is not { } core) return;
        _hooked = true;
        core.WebMessageReceived += (_, e) => OnPageMessage(e.Source, e.WebMessageAsJson);
    }

    private void OnPageMessage(string source, string json)
    {
        if (source is null || !source.StartsWith(Bridge.Origin, StringComparison.Ordinal)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var t)) return;
            switch (t.GetString())
            {
                case "ready":
                    MarkReady();
                    Ready?.Invoke();
                    break;
                case "cmd" when root.TryGetProperty("cmd", out var c) && c.ValueKind == JsonValueKind.String:
                    var payload = root.TryGetProperty("payload", out var p) ? p.Clone() : JsonDocument.Parse("{}").RootElement.Clone();
                    _onCommand(c.GetString()!, payload);
                    break;
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>Writes the page as it is shown to a PNG file (test identities use it for screenshots).</summary>
    public async Task CaptureWebViewPngAsync(string path)
    {
        if (View.CoreWebView2 is not { } core || string.IsNullOrWhiteSpace(path)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var file = File.Create(path);
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
        }
        catch (Exception ex)
        {
            Services.Log.Warn("studio: capture failed (" + ex.GetType().Name + ")");
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyFrame();
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths) _onDrop(paths, true);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user's close hides the Studio so its state survives; the service disposes it when it stops.
        if (e.CloseReason == CloseReason.UserClosing && !AllowCloseDispose)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnFormClosing(e);
    }
}
