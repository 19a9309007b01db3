using System;

namespace SolviDor.Core.Engine;

/// <summary>
/// A piece of queued work, identified by its key.
/// </summary>
internal sealed class WorkItem
{
    public WorkKind Kind;
    public string Key;

    /// <summary>
    /// Sequence number assigned with the item; its ordering use lies in the queue.
    /// </summary>
    public long Seq;

    /// <summary>Full local path.</summary>
    public string LocalPath;

    /// <summary>Full vault path.</summary>
    public string VaultPath;

    /// <summary>For moves: where the item used to be.</summary>
    public string OldVault;

    /// <summary>For moves: the old local path.</summary>
    public string OldLocal;

    /// <summary>
    /// Earliest time the item may run; a retry can push it later.
    /// </summary>
    public DateTime DueUtc;
    public int Attempts;

    public bool ForceConvert;

    /// <summary>An upload that must not overwrite a file the drive already holds.</summary>
    public bool CreateOnly;

    /// <summary>
    /// Set when the item changed again while queued.
    /// </summary>
    public bool Dirty;

    public bool AttentionRaised;
}
