namespace SolviDor.Core.SignIn;

/// <summary>
/// Unreachable is not NotFound: the credential may exist, so a caller must not treat it as signed
/// out.
/// </summary>
public enum ReadOutcome { Found, NotFound, Unreachable }

/// <summary>
/// The device's locked secret store, which survives a reinstall and holds
/// nothing readable to anyone else on the device.
///
/// One credential store per device.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// One store per device holds a single value.
    /// </summary>
    ReadResult Read();
    WriteResult Write(string value);
    /// <summary>
    /// Removes the single saved value the store holds.
    /// </summary>
    bool Delete();
}
