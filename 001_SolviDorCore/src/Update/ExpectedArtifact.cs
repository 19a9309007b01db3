namespace SolviDor.Core.Update;

/// What a downloaded installer must match before it may run.
public sealed class ExpectedArtifact
{
    public string Version { get; set; }

    public long Size { get; set; }

    public string Sha256 { get; set; }

    public string Signature { get; set; }
}
