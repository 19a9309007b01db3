using SolviDor.App.Uninstall;

namespace SolviDor.App.Setup;

// A throwaway folder under TEMP for setup's window: the embedded pages written out and the
// WebView2 browser data, both removed when setup ends.
internal sealed class TempUi
{
    public const string FolderPrefix = "zd-setup-";

    private TempUi(string folder)
    {
        Folder = folder;
        UiFolder = UninstallUi.Extract(System.IO.Path.Combine(folder, "ui"));
        WebViewData = System.IO.Path.Combine(folder, "webview2");
        Directory.CreateDirectory(WebViewData);
    }

    public string Folder { get; }
    public string UiFolder { get; }
    public string WebViewData { get; }

    public static TempUi Create() =>
        new(System.IO.Path.Combine(System.IO.Path.GetTempPath(), FolderPrefix + Guid.NewGuid().ToString("N")));

    // Best effort: the browser may let go of its files a moment after the window is gone, so a
    // few tries are made.
    public void Remove()
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(200);
            }
        }
    }
}
