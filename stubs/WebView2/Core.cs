// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2.Core), which cannot run here. It
// renders nothing and reports itself available. It keeps the message channel: what the host posts
// is recorded in CoreWebView2.PostedMessages, and CoreWebView2.RaiseWebMessage delivers a
// page-to-host message (the host's control-file verbs use it). ExecuteScriptAsync answers "null";
// CapturePreviewAsync writes the control as drawn by WinForms.
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny = 0, Allow = 1, DenyCors = 2 }
public enum CoreWebView2CapturePreviewImageFormat { Png = 0, Jpeg = 1 }
public enum CoreWebView2WebErrorStatus { Unknown = 0, HostNameNotResolved = 13, ConnectionAborted = 9 }

public sealed class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null, string? language = null)
{
    public string? AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
    public string? Language { get; set; } = language;
}

public sealed class CoreWebView2Environment
{
    private const string Version = "1.0.0.0";
    private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }
    public string BrowserVersionString => Version;
    public string UserDataFolder { get; }

    /// <summary>Always available here: the version of this stand-in.</summary>
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => Version;

    /// <summary>Creates the user data folder (by default beside the program, as WebView2 does).</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var folder = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "app") + ".WebView2");
        Directory.CreateDirectory(folder);
        return Task.FromResult(new CoreWebView2Environment(Path.GetFullPath(folder)));
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsScriptEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }

    /// <summary>The message when the page posted a string; otherwise refused, as WebView2 does.</summary>
    public string TryGetWebMessageAsString()
    {
        using var doc = JsonDocument.Parse(WebMessageAsJson);
        return doc.RootElement.ValueKind == JsonValueKind.String
            ? doc.RootElement.GetString()!
            : throw new ArgumentException("The web message is not a string.");
    }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool ok)
    {
        NavigationId = id; IsSuccess = ok; HttpStatusCode = ok ? 200 : 404;
    }
    public ulong NavigationId { get; }
    public bool IsSuccess { get; }
    public int HttpStatusCode { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus => IsSuccess ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.HostNameNotResolved;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool IsUserInitiated { get; internal set; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2InitializationCompletedEventArgs(Exception? error = null) : EventArgs
{
    public bool IsSuccess => InitializationException is null;
    public Exception? InitializationException { get; } = error;
}

public sealed class CoreWebView2
{
    private readonly Control _view;
    private readonly List<string> _posted = new();
    private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private ulong _navigations;
    private int _scripts;

    internal CoreWebView2(Control view, CoreWebView2Environment environment) { _view = view; Environment = environment; }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle => "";

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    // No page runs here, so none asks for a new window.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }

    /// <summary>Every message the host posted, each as JSON (a posted string is JSON-quoted), oldest first.</summary>
    public IReadOnlyList<string> PostedMessages { get { lock (_posted) return _posted.ToArray(); } }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        using (JsonDocument.Parse(webMessageAsJson)) { }   // WebView2 refuses what is not JSON
        lock (_posted) _posted.Add(webMessageAsJson);
    }

    public void PostWebMessageAsString(string webMessageAsString)
    {
        lock (_posted) _posted.Add(JsonSerializer.Serialize(webMessageAsString));
    }

    /// <summary>Delivers a message from the page (as chrome.webview.postMessage would) on the control's thread.</summary>
    public void RaiseWebMessage(string json)
    {
        using (JsonDocument.Parse(json)) { }
        OnUi(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json)));
    }

    /// <summary>No script runs here: every script answers "null".</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        Task.FromResult((++_scripts).ToString());

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        _hosts[hostName] = Path.GetFullPath(folderPath);

    public void ClearVirtualHostNameToFolderMapping(string hostName) => _hosts.Remove(hostName);

    /// <summary>
    /// Nothing loads; the navigation succeeds when its file is there (a mapped virtual host's
    /// folder or a file: URI), and for any other address. NavigationCompleted follows on the UI thread.
    /// </summary>
    public void Navigate(string uri)
    {
        var target = new Uri(uri);
        var ok = target.IsFile ? File.Exists(target.LocalPath)
            : _hosts.TryGetValue(target.Host, out var folder)
                ? File.Exists(Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/')))
                : true;
        Source = target.AbsoluteUri;
        var id = ++_navigations;
        Later(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, ok)));
    }

    public void NavigateToString(string htmlContent)
    {
        Source = "about:blank";
        var id = ++_navigations;
        Later(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, true)));
    }

    /// <summary>Writes the control as WinForms draws it (nothing is rendered in it) as a PNG or JPEG.</summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        OnUi(() =>
        {
            using var shot = new System.Drawing.Bitmap(Math.Max(1, _view.Width), Math.Max(1, _view.Height));
            _view.DrawToBitmap(shot, new System.Drawing.Rectangle(0, 0, shot.Width, shot.Height));
            shot.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
        });
        return Task.CompletedTask;
    }

    private void OnUi(Action action)
    {
        if (_view.IsHandleCreated && _view.InvokeRequired) _view.Invoke(action);
        else action();
    }

    private void Later(Action action)
    {
        if (_view.IsHandleCreated) _view.BeginInvoke(action);
        else Task.Run(action);
    }
}
