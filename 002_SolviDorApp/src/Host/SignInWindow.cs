using SolviDor.Core.State;

namespace SolviDor.App.Host;

/// <summary>The sign-in window: a fixed dialog that follows the sign-in flow and the first-run sheet.</summary>
internal sealed class SignInWindow : WebWindow
{
    public const string Title = "Sign in to SolviDor";

    public SignInWindow(WindowServices services, PixelRect workArea, double scale)
        : base("signin", services, "signin.html")
    {
        Text = Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;
        SizeAndCenter(440, 520, workArea, scale);
        FormClosed += (_, _) => UserClosed?.Invoke();
    }

    /// <summary>Raised once the window has closed, by the user or by the host.</summary>
    public event Action? UserClosed;

    /// <summary>When set, the page's first button takes the focus once the page is ready; otherwise its heading does.</summary>
    public bool FocusesFirstButton { get; set; }

    protected override string? InitialFocusScript => FocusesFirstButton
        ? "(function(){var b=document.querySelector('section:not([hidden]) button, button');if(b){b.focus({preventScroll:true});}})()"
        : "(function(){var h=document.querySelector('h1');if(h){h.focus({preventScroll:true});}})()";

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyFrame();
    }

    /// <summary>The title follows the page's own title (the step it shows); the fixed title when it has none.</summary>
    public async Task RefreshTitleAsync()
    {
        // The page updates its title after it has handled the message.
        await Task.Delay(100);
        var title = await RunScriptForTextAsync("document.title");
        if (!IsDisposed) Text = string.IsNullOrWhiteSpace(title) ? Title : title!.Trim();
    }
}
