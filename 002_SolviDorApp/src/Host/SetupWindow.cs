using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using SolviDor.App.Setup;
using SolviDor.Core.State;

namespace SolviDor.App.Host;

/// <summary>
/// The setup window: a fixed dialog over setup.html. It shows the view SetupRun gives it and
/// passes the page's choices to <see cref="Actions"/>. While an install runs, the user cannot close it.
/// </summary>
internal sealed class SetupWindow : WebWindow
{
    public const string Title = "SolviDor Setup";

    private SetupView? _view;
    private bool _fromHost;

    public SetupWindow(WindowServices services, PixelRect workArea, double scale)
        : base("setup", services, "setup.html")
    {
        Text = Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;
        SizeAndCenter(520, 400, workArea, scale);
    }

    /// <summary>What the page's buttons do; set by SetupRun before the page can call.</summary>
    public ISetupActions? Actions { get; set; }

    /// <summary>The state the window shows, or null before the first one.</summary>
    public string? StateName => _view?.State;

    /// <summary>True while an install is running: from copying until the app has started.</summary>
    public bool IsRunning => StateName is "installing" or "starting";

    protected override string? InitialFocusScript =>
        "(function(){var f=document.querySelector('[data-focus-start]')||document.querySelector('button');if(f){f.focus({preventScroll:true});}})()";

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyFrame();
    }

    /// <summary>Shows one view: {"type":"setup","setup":{...},"gates":{"install":b}}.</summary>
    public void ShowState(SetupView view)
    {
        _view = view;
        Post("setup", Json(view));
    }

    /// <summary>The page's visible text, or null when it cannot be read.</summary>
    public Task<string?> ReadPageAsync() => RunScriptForTextAsync("document.body ? document.body.innerText : ''");

    /// <summary>Closes the window from setup's own code, which is allowed while an install runs.</summary>
    public void CloseFromHost()
    {
        if (IsDisposed) return;
        _fromHost = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_fromHost && IsRunning && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        base.OnFormClosing(e);
    }

    private static string Json(SetupView view)
    {
        var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("type", "setup");
            w.WriteStartObject("setup");
            Value(w, "state", view.State);
            Value(w, "installed_version", view.InstalledVersion);
            Value(w, "version", view.Version);
            Value(w, "path", view.Path);
            Value(w, "drive", view.Drive);
            Value(w, "free_bytes", FreeBytes(view.Drive));
            Value(w, "step", view.Step);
            Value(w, "step_name", view.StepName);
            Value(w, "failed_step", view.FailedStep);
            Value(w, "reason", view.Reason);
            Value(w, "upgrade", view.Upgrade);
            w.WriteEndObject();
            w.WriteStartObject("gates");
            Value(w, "install", view.GateInstall);
            w.WriteEndObject();
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static void Value(Utf8JsonWriter w, string name, object? value)
    {
        switch (value)
        {
            case null: w.WriteNull(name); break;
            case bool b: w.WriteBoolean(name, b); break;
            case int i: w.WriteNumber(name, i); break;
            case long l: w.WriteNumber(name, l); break;
            default: w.WriteString(name, value.ToString()); break;
        }
    }

    private static long? FreeBytes(string? drive)
    {
        try
        {
            return string.IsNullOrEmpty(drive) ? null : new DriveInfo(drive).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
