namespace SolviDor.Core.SignIn;

/// <summary>
/// The outcome of reading a stored credential. Three outcomes, deliberately
/// not collapsed: a read that merely failed must never be allowed to overwrite
/// a valid credential that could not be read this time.
/// </summary>
public sealed class ReadResult
{
    public ReadOutcome Outcome { get; }
    /// <summary>The UTF-8 value, present only when Found.</summary>
    public string? Value { get; }
    /// <summary>A Win32 error code; 0 when Found.</summary>
    public int Code { get; }

    private ReadResult(ReadOutcome outcome, string? value, int code)
    {
        Outcome = outcome;
        Value = value;
        Code = code;
    }

    public static ReadResult Found(string value) =>
        new(ReadOutcome.Found, value, 0);

    /// <summary>
    /// 1168 is used as the code for a missing credential.
    /// </summary>
    public static ReadResult NotFound() =>
        new(ReadOutcome.NotFound, null, 1168);

    /// <summary>
    /// The code is kept so the caller can log why the store could not be read.
    /// </summary>
    public static ReadResult Unreachable(int code) =>
        new(ReadOutcome.Unreachable, null, code);
}
