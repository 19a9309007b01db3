namespace SolviDor.Core.Platform;

/// <summary>
/// Where a local item's content stands.
/// </summary>
public enum PlaceholderState
{
    /// <summary>Just a normal file with no cloud-files marker on it.</summary>
    NotPlaceholder,

    /// <summary>Known to the cloud; content lives there.</summary>
    PlaceholderOnline,

    /// <summary>Locally present and matching what is in the cloud.</summary>
    PlaceholderHydratedInSync,

    /// <summary>Locally present but changed since it was downloaded.</summary>
    PlaceholderHydratedModified
}

/// <summary>
/// The outcome of a platform call kept apart from its reason, so the UI can tell unavailable from
/// refused.
/// </summary>
public enum PlatformStatus { Ok, Unavailable, Refused, Failed }

/// <summary>The cloud files stack calling us back. Raised on its thread.</summary>
public interface IHydrationHandler
{
    /// <summary>
    /// Called on the cloud files stack's own thread, so it must return without blocking it.
    /// </summary>
    void OnFetchData(HydrationRequest request);
    void OnCancel(HydrationRequest request);
}
