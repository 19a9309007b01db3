namespace SolviDor.App.Setup;

/// <summary>The ways a user can settle the two-build question.</summary>
public enum InstallChoice
{
    /// <summary>
    /// Same, Other and Older select which build Install acts on.
    /// </summary>
    Same,
    Other,
    Older,
}

/// <summary>The actions offered by the setup window.</summary>
internal interface ISetupActions
{
    /// <summary>
    /// Each action is triggered by the corresponding control in the setup window.
    /// </summary>
    void Install(InstallChoice choice);
    void Keep();
    void OpenApp();
    void TryAgain();
    void OpenLogs();
}

/// <summary>
/// Puts the two-build choice in front of the user.
/// </summary>
public interface ISetupPresenter
{
    /// <summary>
    /// Show <paramref name="session"/> to the user and return the result.
    /// </summary>
    int Present(SetupSession session);
}
