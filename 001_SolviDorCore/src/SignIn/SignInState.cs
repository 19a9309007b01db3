namespace SolviDor.Core.SignIn;

/// <summary>Where a sign-in attempt stands, as the UI shows it.</summary>
public enum SignInState
{
    /// <summary>
    /// The UI shows each state, so a new one needs its own screen text.
    /// </summary>
    Ready,
    Waiting,
    BrowserFailed,
    Finishing,
    TimedOut,
    NotAccepted,
    NotFinished,
    CannotReach,
    TooMany,
    CannotStart,
    NoPlan,
    /// <summary>
    /// No plan on this account, and the previous sign-in was kept.
    /// </summary>
    NoPlanKeptOther,
    CannotSave,
    Done
}
