namespace SolviDor.Core.Engine;

/// <summary>
/// What the listing decides about a pre-existing file in the placeholder folder.
///
/// Nothing pre-existing is uploaded before the listing says it is safe. If
/// the cloud had it and this copy was never synced from it, that copy could
/// still be newer, and taking it up would bury that copy as a conflict
/// copy: the same interruption this design exists to prevent.
/// </summary>
public enum AdoptDecision
{
    /// <summary>Onto a file the cloud already has: nothing to do here.</summary>
    Nothing,

    /// <summary>Same size as the cloud, now known as a stub.</summary>
    ConvertToPlaceholder,

    /// <summary>Real work with no stub from an identical listing: a conflict copy.</summary>
    KeepAsConflictCopy,

    /// <summary>The cloud has no such file: a normal new upload.</summary>
    UploadNew,

    /// <summary>Outside the Documents folder this device backs up.</summary>
    SkipOutsideFolder
}
