using Microsoft.Web.WebView2.Core;
using SolviDor.App.Native;

namespace SolviDor.App.Host;

/// <summary>The few dialogs the host shows without a web page: task dialogs over an invisible topmost owner.</summary>
internal static class NativeDialogs
{
    public const string RuntimeDownloadPage = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// True when no WebView2 runtime is installed. A test run started with --test-no-webview
    /// (under --test-prefix) is told the runtime is missing.
    /// </summary>
    public static bool WebViewRuntimeMissing()
    {
        var args = Environment.GetCommandLineArgs();
        if (Switches.Has(args, "--test-no-webview") && Switches.Value(args, "--test-prefix") is not null) return true;
        try
        {
            return string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Tells the user that the WebView2 runtime is missing and offers its download page. The
    /// caller receives an action that closes the dialog from outside.
    /// </summary>
    public static void ShowMissingRuntime(Action<Action>? onShown)
    {
        TaskDialogButton download = new("Open the download page", true, true);
        TaskDialogButton close = new("Close", true, true);
        TaskDialogPage page = new()
        {
            Caption = "SolviDor",
            Heading = "SolviDor can't open its windows.",
            Text = "SolviDor needs the Microsoft Edge WebView2 Runtime, and this PC doesn't have it. Install it from Microsoft, then start SolviDor again.",
            Icon = TaskDialogIcon.None,
            AllowCancel = true,
            Buttons = { download, close },
            DefaultButton = download,
        };
        if (onShown is not null) page.Created += (_, _) => onShown(() => close.PerformClick());
        if (SolviDor.App.Setup.SetupDialog.ShowInFront(page) == download && Switches.Value(Environment.GetCommandLineArgs(), "--test-prefix") is null)
        {
            try
            {
                using var _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(RuntimeDownloadPage) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Asks whether to quit while changes are still waiting to leave this PC. True quits.</summary>
    public static bool ConfirmQuit(int pending)
    {
        TaskDialogButton quit = new("Quit anyway", true, true);
        TaskDialogButton stay = new("Keep SolviDor running", true, true);
        TaskDialogPage page = new()
        {
            Caption = "SolviDor",
            Heading = pending == 1 ? "1 change hasn't reached your drive yet." : $"{pending} changes haven't reached your drive yet.",
            Text = "If you quit now, they will go up the next time SolviDor runs.",
            Icon = TaskDialogIcon.None,
            AllowCancel = true,
            Buttons = { quit, stay },
            DefaultButton = stay,
        };
        return SolviDor.App.Setup.SetupDialog.ShowInFront(page) == quit;
    }
}
