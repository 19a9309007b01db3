namespace SolviDor.Core.SignIn;

/// <summary>The outcome of writing the one credential.</summary>
public sealed class WriteResult
{
    public bool Ok { get; }
    /// <summary>A Win32 error code when not Ok; else 0.</summary>
    public int Code { get; }

    /// <summary>
    /// Callers pass 0 as the code when ok is true.
    /// </summary>
    public WriteResult(bool ok, int code)
    {
        Ok = ok;
        Code = code;
    }
}
