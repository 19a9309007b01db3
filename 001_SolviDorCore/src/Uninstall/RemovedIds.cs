/*
 * Gives the fixed ids that UninstallPlan records in UninstallResult.Removed for each step;
 * DataSubfolder prefixes a folder name, so "logs" becomes "data_logs". ExtractionFolder is the one
 * id AnythingRemoved ignores.
 */
namespace SolviDor.Core.Uninstall;

/// Names of the parts an uninstall removes.
public static class RemovedIds
{
    public const string SyncRoot = "sync_root";
    public const string NavigationPane = "navigation_pane";
    public const string SyncRootKey = "sync_root_key";
    public const string RunValue = "run_value";
    public const string Shortcut = "shortcut";
    public const string ProgramFiles = "program_files";
    public const string ExtractionFolder = "extraction_folder";
    public const string SignIn = "sign_in";
    public const string UninstallEntry = "uninstall_entry";

    public static string DataSubfolder(string name) => "data_" + name;
}
