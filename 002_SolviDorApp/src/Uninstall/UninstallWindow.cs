using System.Drawing;
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.Core.State;

namespace SolviDor.App.Uninstall;

// The uninstall window: a fixed dialog with one title, centred in the work area, that grows to fit its
// page and that the user cannot close while a removal runs.
internal sealed class UninstallWindow : WebWindow
{
    public const string Title = "Remove SolviDor";

    private readonly Func<bool> _isBusy;
    private readonly PixelRect _workArea;
    private readonly double _scale;

    public UninstallWindow(WindowServices services, PixelRect workArea, double scale, Func<bool> isBusy)
        : base("uninstall", services, "uninstall.html")
    {
        _isBusy = isBusy;
        _workArea = workArea;
        _scale = scale;

        Text = Title;

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;

        SizeAndCenter(480, 380, workArea, scale);
    }

    protected override string InitialFocusScript =>
        "(function(){var f=document.querySelector('[data-focus-start]');if(f){f.focus({preventScroll:true});return;}"
        + "var h=document.querySelector('h1');if(h){h.focus({preventScroll:true});}})()";

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        ApplyFrame();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only the user's own close is blocked while busy; a close from code still goes through.
        if (_isBusy != null && _isBusy() && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    // The page's height is measured once it has laid out, and the window grows to it, within the work
    // area. It never shrinks.
    public async Task RefitAsync()
    {
        // The page is given time to lay out before its height is measured.
        await Task.Delay(120);

        if (IsDisposed)
        {
            return;
        }

        var raw = await RunScriptAsync("Math.ceil(document.documentElement.scrollHeight)");

        if (raw is null || !int.TryParse(raw, out var height))
        {
            return;
        }

        var chrome = Height - ClientSize.Height;
        // The window is kept 32 scaled pixels short of the work area, and room is at least 1 so it
        // never goes to zero or below.
        var room = Math.Max(1, _workArea.Height - (int)Math.Round(32 * _scale) - chrome);
        // At 1.5 scale and 100% text, a 400 pixel page asks for 600 client pixels.
        var wanted = Math.Min((int)Math.Round(height * _scale * SystemTextScale.Current()), room);

        if (wanted <= ClientSize.Height)
        {
            return;
        }

        ClientSize = new Size(ClientSize.Width, wanted);

        // Same horizontal place, centred vertically and kept on the screen.
        var y = _workArea.Top + (_workArea.Height - Height) / 2;

        // The window's top is never placed above the work area, even when the window is as tall as
        // the work area.
        Location = new Point(Location.X, Math.Max(_workArea.Top, y));
    }
}
