// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), whose renderer
// cannot run here: a plain control that paints its background colour and hosts the stand-in
// CoreWebView2 (see Core.cs).
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Task? _init;
    private Uri? _source;
    private Color _background = Color.White;

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => _background;
        set { _background = value; Invalidate(); }
    }

    /// <summary>Setting the address navigates, first creating the CoreWebView2 when there is none.</summary>
    public Uri? Source
    {
        get => CoreWebView2 is { } core ? new Uri(core.Source) : _source;
        set
        {
            _source = value;
            if (value is null) return;
            if (CoreWebView2 is { } core) core.Navigate(value.AbsoluteUri);
            else _ = EnsureCoreWebView2Async();
        }
    }

    public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    /// <summary>Creates the CoreWebView2 once (later calls wait for the same one) and raises CoreWebView2InitializationCompleted.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => _init ??= InitAsync(environment);

    public Task<string> ExecuteScriptAsync(string script) =>
        CoreWebView2?.ExecuteScriptAsync(script) ?? throw new InvalidOperationException("CoreWebView2 is not initialized yet.");

    private async Task InitAsync(CoreWebView2Environment? environment)
    {
        environment ??= await CoreWebView2Environment.CreateAsync();
        var core = new CoreWebView2(this, environment);
        core.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        core.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, e);
        CoreWebView2 = core;
        CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
        if (_source is not null) core.Navigate(_source.AbsoluteUri);
    }

    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(_background);
}
