using SolviDor.Core.State;

namespace SolviDor.App.Host;

/// <summary>The settings window: a normal, resizable window centred in the work area.</summary>
internal sealed class SettingsWindow : WebWindow
{
    public const string Title = "SolviDor settings";

    public SettingsWindow(WindowServices services, PixelRect workArea, double scale)
        : base("settings", services, "settings.html")
    {
        Text = Title;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = true;
        MaximizeBox = true;
        ShowInTaskbar = true;
        SizeAndCenter(560, 640, workArea, scale);
    }

    /// <summary>
    /// Focuses the element marked data-focus-start, else the first h1; preventScroll keeps the page
    /// from jumping.
    /// </summary>
    protected override string? InitialFocusScript =>
        "(function(){var f=document.querySelector('[data-focus-start]')||document.querySelector('h1');if(f){f.focus({preventScroll:true});}})()";

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call, so it works on a window whose handle exists.
        ApplyFrame();
    }
}
