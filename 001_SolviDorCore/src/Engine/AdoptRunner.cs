/*
 * Works through the engine's pending adopt candidates, which are plain local files at paths that
 * also hold a known drive file. For each one it rechecks that the file still applies, reads its
 * length and write time, and asks AdoptPlanner for a decision. It then either turns the file in
 * place into an in-sync placeholder, or moves it to a conflict name, writes a placeholder for the
 * drive version at the old path and queues the moved copy for upload. Settled or
 * no-longer-applicable candidates are removed. Read or platform failures mark the path blocked and
 * raise a notice once per key.
 */
using System;
using System.Linq;
using SolviDor.Core.Api;
using SolviDor.Core.Platform;

namespace SolviDor.Core.Engine;

internal sealed class AdoptRunner
{
    private readonly EngineContext _ctx;
    private readonly UploadQueue _queue;
    private readonly PlaceholderWriter _writer;

    public AdoptRunner(EngineContext ctx, UploadQueue queue, PlaceholderWriter writer)
    {
        _ctx = ctx;
        _queue = queue;
        _writer = writer;
    }

    public void RunAll()
    {
        int converted = 0;
        int conflicts = 0;
        int left = 0;

        // Ordinal ordering makes the processing order repeatable. The loop stops as soon as the
        // platform is reported down, and the remaining candidates stay in the set.
        foreach (string vault in _ctx.AdoptCandidates.OrderBy(v => v, StringComparer.Ordinal))
        {
            if (_ctx.PlatformDown)
            {
                break;
            }

            AdoptDecision decision = AdoptOne(vault);
            if (decision == AdoptDecision.ConvertToPlaceholder)
            {
                converted++;
            }
            else if (decision == AdoptDecision.KeepAsConflictCopy)
            {
                conflicts++;
            }
            else
            {
                // Counts every other outcome, including failed attempts and candidates that were
                // dropped.
                left++;
            }
        }

        // The summary is logged only when at least one candidate was examined.
        if (converted + conflicts + left > 0)
        {
            _ctx.Log.Info("adopt: " + converted + " became placeholders, " + conflicts + " kept as separate copies, " + left + " left as they were");
        }
    }

    private AdoptDecision AdoptOne(string vault)
    {
        string? local = _ctx.LocalOf(vault);
        // A candidate is dropped without further action when it no longer maps locally, has no
        // known entry, is known as a folder, or has no local file.
        if (local is null || !_ctx.Known.TryGet(vault, out var known) || known.IsFolder || !_ctx.Fs.FileExists(local))
        {
            _ctx.RemoveAdoptCandidate(vault);
            return AdoptDecision.Nothing;
        }

        // A file that is already a placeholder in any state is dropped too, so only plain files
        // are adopted.
        if (_ctx.Platform.GetState(local) != PlaceholderState.NotPlaceholder)
        {
            _ctx.RemoveAdoptCandidate(vault);
            return AdoptDecision.Nothing;
        }

        // The cloud side is built from the known entry's recorded size and write time. No drive
        // query is made here.
        VaultEntry cloud = new() { Path = vault, Size = known.Size, ModifiedUtc = known.ModifiedUtc };

        LocalFileFacts facts;
        try
        {
            // The two flags are fixed because the checks above already established them, so Plan
            // reaches the length and time comparison.
            facts = new LocalFileFacts
            {
                InsideDriveFolder = true,
                IsPlaceholder = false,
                Length = _ctx.Fs.GetLength(local),
                ModifiedUtc = _ctx.Fs.GetLastWriteUtc(local),
            };
        }
        catch (Exception error) when (error is System.IO.IOException || error is UnauthorizedAccessException)
        {
            // The candidate is not removed here. Leave only marks the path blocked and raises the
            // notice.
            Leave(vault, "adopt-read", "A file in your SolviDor folder could not be read, so it was left as it is.");
            return AdoptDecision.Nothing;
        }

        AdoptDecision decision = AdoptPlanner.Plan(cloud, facts, _ctx.Clock.UtcNow);
        switch (decision)
        {
            case AdoptDecision.ConvertToPlaceholder:
                if (!Convert(vault, local, cloud, facts))
                {
                    return AdoptDecision.Nothing;
                }
                return decision;
            case AdoptDecision.KeepAsConflictCopy:
                if (!KeepCopy(vault, local, cloud))
                {
                    return AdoptDecision.Nothing;
                }
                return decision;
            // Any other decision leaves the file and the candidate as they are.
            default:
                return AdoptDecision.Nothing;
        }
    }

    private void Leave(string vault, string key, string reason)
    {
        _ctx.NoteAdoptBlocked(vault);
        _ctx.RaiseOnce(key, reason);
    }

    /// <summary>
    /// Converts the file in place, using the encoded vault path as its identity, and marks it in
    /// sync. When the local length differs from the cloud size (in practice the empty-file case),
    /// it also updates the placeholder to the cloud size and time with contentChanged set. It
    /// returns false and keeps the candidate on any failure that stops the conversion.
    /// </summary>
    private bool Convert(string vault, string local, VaultEntry cloud, LocalFileFacts facts)
    {
        PlatformResult create = _ctx.Platform.Convert(local, VaultPathMapper.EncodeIdentity(vault));
        if (!create.IsOk)
        {
            // An unavailable platform is reported to the engine instead of blocking the path, so
            // the candidate stays for a later run.
            if (create.Status == PlatformStatus.Unavailable)
            {
                _ctx.ReportPlatform(create);
            }
            else
            {
                Leave(vault, "adopt-convert", "A file in your SolviDor folder could not be matched to your drive, so it was left as it is.");
            }
            return false;
        }

        PlatformResult sync = _ctx.Platform.SetInSync(local);
        // Only Unavailable aborts here. Any other failure skips the fill step, which needs
        // sync.IsOk, and the candidate is still removed as converted.
        if (sync.Status == PlatformStatus.Unavailable)
        {
            _ctx.ReportPlatform(sync);
            return false;
        }

        if (sync.IsOk && facts.Length != cloud.Size)
        {
            PlatformResult fill = _ctx.Platform.UpdatePlaceholder(
                local,
                new PlaceholderEntry
                {
                    Name = VaultPathMapper.NameOf(vault),
                    IsDirectory = false,
                    Size = cloud.Size,
                    ModifiedUtc = cloud.ModifiedUtc ?? _ctx.Clock.UtcNow,
                    Identity = VaultPathMapper.EncodeIdentity(vault),
                },
                contentChanged: true);

            if (fill.Status == PlatformStatus.Unavailable)
            {
                _ctx.ReportPlatform(fill);
                return false;
            }
            // A failed fill raises a notice, but the conversion still counts as done.
            if (!fill.IsOk)
            {
                _ctx.RaiseOnce("adopt-update", "An empty file in your SolviDor folder could not be filled from your drive.");
            }
        }

        _ctx.RemoveAdoptCandidate(vault);
        return true;
    }

    /// <summary>
    /// Moves the local file to a free conflict name and writes a placeholder for the drive version
    /// at the original path. It then queues the moved file as a create-only upload to its new vault
    /// path, with forceConvert set.
    /// </summary>
    private bool KeepCopy(string vault, string local, VaultEntry cloud)
    {
        string? vaultPath = AdoptPlanner.ConflictNameFor(_ctx, vault);
        string? target = vaultPath is null ? null : _ctx.LocalOf(vaultPath);
        if (target is null)
        {
            Leave(vault, "adopt-copy", "A file in your SolviDor folder differs from the one in your drive and could not be kept as a copy, so it was left as it is.");
            return false;
        }

        // The expected move is registered before the move and withdrawn if the move throws, so
        // each registration is matched by a move or a cancellation.
        _ctx.ExpectMove(local, target);
        try
        {
            _ctx.Fs.MoveFile(local, target);
        }
        catch (Exception error) when (error is System.IO.IOException || error is UnauthorizedAccessException)
        {
            _ctx.CancelExpectedMove(local, target);
            Leave(vault, "adopt-copy", "A file in your SolviDor folder differs from the one in your drive and could not be kept as a copy, so it was left as it is.");
            return false;
        }

        // vaultPath is non-null here because target could only be derived from it.
        _ctx.TryClaim(vaultPath!);
        // The original path is free after the move, so a placeholder for the known drive entry is
        // written there.
        _writer.Apply(new[] { cloud }, null);
        _queue.EnqueueUpload(target, vaultPath!, forceConvert: true, createOnly: true);

        _ctx.RemoveAdoptCandidate(vault);
        _ctx.RaiseOnce("adopt-conflict", "Some files in your SolviDor folder differed from your drive. Your copies were kept as separate files.");
        return true;
    }
}
