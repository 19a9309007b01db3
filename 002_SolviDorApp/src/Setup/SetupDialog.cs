using System.Windows.Forms;
using SolviDor.App.Native;

namespace SolviDor.App.Setup;

// Native task dialog shown when the window cannot be created because the WebView2 runtime is
// missing: one button opens the download page, the other closes setup.
internal static class SetupDialog
{
    public const string Instruction = "SolviDor can't be installed yet.";
    public const string Content = "Setup needs the Microsoft Edge WebView2 Runtime to show its window, and this PC doesn't have it. Install it from Microsoft, then run the SolviDor setup again.";
    public const string OpenDownloadPage = "Open the download page";
    public const string CloseSetup = "Close setup";

    public static void ShowMissingRuntime(SetupSession session, Action<Action> onShown)
    {
        // Both buttons close the dialog, so the returned button alone decides whether the download
        // page opens.
        TaskDialogButton download = new(OpenDownloadPage, true, true);
        TaskDialogButton close = new(CloseSetup, true, true);
        TaskDialogPage page = new()
        {
            Caption = "SolviDor Setup",
            Heading = Instruction,
            Text = Content,
            Icon = TaskDialogIcon.None,
            AllowCancel = true,
            Buttons = { download, close },
            DefaultButton = download,
        };
        // The caller receives an action that presses Close, so it can dismiss the dialog from
        // outside.
        if (onShown != null)
            page.Created += (_, _) => onShown(() => close.PerformClick());

        if (ShowInFront(page) == download)
            session.OpenRuntimeDownloadPage();
    }

    /// <summary>Shows a task dialog in front of other windows and returns the button pressed.</summary>
    internal static TaskDialogButton ShowInFront(TaskDialogPage page)
    {
        // an invisible topmost owner brings the dialog to the foreground.
        using Form owner = new()
        {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterScreen,
            Size = new Size(1, 1),
            Opacity = 0d,
            TopMost = true,
        };
        // The owner is shown and forced to the foreground first, so the modal dialog opens in
        // front of other windows.
        owner.Show();
        Shell32.ForceForeground(owner.Handle);
        return TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner);
    }
}
