using SolviDor.Core.Api;

namespace SolviDor.App.Studio;

/// <summary>A local cloud-storage folder (OneDrive, Dropbox, Google Drive, iCloud Drive...) the Studio can index or mirror.</summary>
internal sealed class ConnectedStorageSource
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string RootPath { get; set; } = "";
    public bool IndexEnabled { get; set; }
    public bool VisibleInsideSolviDor { get; set; }
    public int IndexedPassages { get; set; }
}

/// <summary>
/// The token source of the test-only move harness against a loopback API base: the engine's own
/// stored device token (set when the Studio starts), so the harness signs in as the test identity.
/// </summary>
internal sealed class LoopbackTestAuth : ITokenSource
{
    /// <summary>Where the token comes from; the Studio sets it to the engine's token source.</summary>
    public static ITokenSource? Tokens { get; set; }

    public string Current() => Tokens?.Current() ?? "";
}
