using SolviDor.App.Native;
using SolviDor.Core.State;

namespace SolviDor.App.Host;

/// <summary>
/// The panel that opens above the notification icon: borderless, on top, out of the taskbar,
/// placed by <see cref="FlyoutPlacement"/> and dismissed when it loses activation.
/// </summary>
internal sealed class FlyoutWindow : WebWindow
{
    /// <summary>The height the page is laid out at before it has been measured, in css px.</summary>
    private const double DefaultHeightDip = 480;

    private readonly Func<PlacementInput> _placement;
    private double _contentHeightDip = DefaultHeightDip;
    private int _dismissedAt = Environment.TickCount - 10_000;

    public FlyoutWindow(WindowServices services, Func<PlacementInput> placement)
        : base("flyout", services, "flyout.html")
    {
        _placement = placement;
        Text = "SolviDor";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        MaximizeBox = false;
        MinimizeBox = false;
    }

    /// <summary>Raised when the flyout hides; true asks for the focus to go back to the icon.</summary>
    public event Action<bool>? Dismissed;

    protected override string? InitialFocusScript =>
        "(function(){var f=document.querySelector('[data-focus-start]')||document.querySelector('button');if(f){f.focus({preventScroll:true});}})()";

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Dwm.RoundCorners(Handle);
        Dwm.NoBorderColour(Handle);
    }

    /// <summary>
    /// A click on the icon right after the flyout was dismissed is the same click that dismissed
    /// it (the flyout lost activation to the taskbar), so it must not open it again.
    /// </summary>
    public bool ToggleIsIgnored() => unchecked(Environment.TickCount - _dismissedAt) < FlyoutPlacement.ToggleGuardMilliseconds;

    /// <summary>Places the flyout at the icon and shows it; <paramref name="force"/> raises it from the background.</summary>
    public async Task ShowAtIconAsync(bool activate, bool force)
    {
        await InitializeAsync();
        Place();
        Show();
        if (activate) Activate();
        if (force) Shell32.ForceForeground(Handle);
        await RefitAsync();
    }

    public void Dismiss(bool returnFocus)
    {
        if (IsDisposed || !Visible) return;
        _dismissedAt = Environment.TickCount;
        Hide();
        Dismissed?.Invoke(returnFocus);
    }

    /// <summary>Measures the page and places the flyout again at that height.</summary>
    public async Task RefitAsync()
    {
        await Task.Delay(50);
        if (IsDisposed) return;
        var raw = await RunScriptAsync("Math.ceil(document.documentElement.scrollHeight)");
        if (raw is not null && double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height) && height > 0)
        {
            _contentHeightDip = height;
        }

        if (Visible) Place();
    }

    /// <summary>The focused element of the page, as "tag#id" or its text, for the tab-order check.</summary>
    public async Task<string?> ActiveElementAsync() =>
        await RunScriptForTextAsync("(function(){var a=document.activeElement;if(!a)return '(none)';return a.tagName.toLowerCase()+(a.id?'#'+a.id:'')+(a.textContent?' '+a.textContent.trim().slice(0,40):'');})()")
        ?? "(unknown)";

    private void Place()
    {
        var input = _placement();
        input.ContentHeightDip = _contentHeightDip;
        var result = FlyoutPlacement.Compute(input);
        SetScale(input.Scale);
        Bounds = new Rectangle(result.Window.Left, result.Window.Top, result.Window.Width, result.Window.Height);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        Dismiss(false);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user's own close only hides the flyout; the host disposes it when it quits.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Dismiss(false);
        }

        base.OnFormClosing(e);
    }
}
