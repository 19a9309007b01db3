/*
 * Gives UninstallPlan its folders and options; each DataSubfolders name is joined under
 * DataFolder, and QuitSeconds bounds the wait for the running app.
 */
namespace SolviDor.Core.Uninstall;

/// What to remove and how.
public sealed class UninstallRequest
{
    public string InstallFolder;
    public string DataFolder;
    public string SyncRootFolder;
    public string SignInTarget;
    public string TempFolder;
    public bool Silent;
    public bool Confirmed;
    public string[] DataSubfolders = { "ui", "webview2", "logs" };
    public string RunningAppName = "SolviDor";
    public int QuitSeconds = 10;
}
