namespace SolviDor.Core.Setup;

/// <summary>
/// Text the caller owns, so the runner stays pure path building.
/// </summary>
public interface IRestoreText
{
    /// <summary>
    /// Builds the restore note from the three backup paths the runner hands over.
    /// </summary>
    string RestoreFile(string taskName, string taskXmlPath, string keyRegPath);
    IReadOnlyList<string> LogLines(string taskName, string taskXmlPath, string keyRegPath);
    string RunValueLogLine(string runRegPath);
}

/// <summary>
/// The caller owns window and icon work; the runner owns nothing but identity
/// and detail. Kept separate so a headless run reports the same step ids.
/// </summary>
public interface ISetupObserver
{
    /// <summary>
    /// Receives the same step ids whether a window is shown or not.
    /// </summary>
    void StepStarted(int index, string stepId);
    void Starting();
    void Finished(SetupResult result);
}
