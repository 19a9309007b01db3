/*
 * Starts and stops the routines, connected sources and multi-account services, plus the background
 * timers that keep their state in the studio UI current. Secondary-account secrets are stored as
 * generic Windows credential entries named from the identity's credential target, and
 * MultiAccountManager reaches them through the three callbacks passed at construction. Outside
 * test identities, one timer refreshes drive volumes and prunes vanished storage advisor items,
 * and another applies expired routines and watch folders. Dropped files are filtered, merged with
 * any open stage list and staged on a background task, and the result or error is pushed as a
 * parity patch.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.App.Native;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService
{
    private void StartParityServices()
    {
        // Routines keep their files under studio and connected sources under connected, both
        // inside the data folder.
        string studioDir = Path.Combine(_context.Identity.DataFolder, "studio");
        string connectedDir = Path.Combine(_context.Identity.DataFolder, "connected");
        _routines = new RoutinesManager(studioDir, _platform.SyncRootPath, _context.Identity.DriveFolderName);
        _connectedSources = new ConnectedSourcesManager(connectedDir, _platform.SyncRootPath, _context.Identity.DriveFolderName);
        _multiAccounts = new MultiAccountManager(
            _context.Identity.DataFolder,
            _platform.SyncRootPath,
            _context.Identity.ApiBase,
            SaveSecondaryEntry,
            ReadSecondaryEntry,
            DeleteSecondaryEntry);

        // Order matters here: _multiAccounts must exist before MaterializeSecondaryAccountFolders
        // calls LoadAccounts on it.
        LoadUiPrefs();
        MaterializeSecondaryAccountFolders();
        StartRoutinesCloudsServices();

        if (!_context.Identity.IsTest)
        {
            // Drive volumes refresh every 3.5 seconds. Routines first run after 30 seconds and
            // then every minute.
            _liveVolumeTimer = new System.Threading.Timer(_ => OnLiveVolumeTick(), null, 3500, 3500);
            _routinesBgTimer = new System.Threading.Timer(_ => OnRoutinesTimerTick(), null, 30000, 60000);
            // The shadow index rebuild runs off the calling thread with its errors discarded, so
            // startup does not wait for it.
            _ = Task.Run(() =>
            {
                try { _connectedSources.RebuildShadowIndex(_platform.GetDrives()); } catch { }
            });
        }
    }

    private void StopParityServices()
    {
        if (_liveVolumeTimer != null)
        {
            try { _liveVolumeTimer.Dispose(); } catch { }
            _liveVolumeTimer = null;
        }
        if (_routinesBgTimer != null)
        {
            try { _routinesBgTimer.Dispose(); } catch { }
            _routinesBgTimer = null;
        }
    }

    /// <summary>
    /// A missing, blank or malformed file leaves _hideAskAiBar unchanged. A parsed file without a
    /// boolean hide_ask_ai_bar sets it to false.
    /// </summary>
    private void LoadUiPrefs()
    {
        string? json = _platform.ReadJsonState("ui-prefs.json");
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            _hideAskAiBar = GetBool(doc.RootElement, "hide_ask_ai_bar", false);
        }
        catch
        {
        }
    }

    private void SaveUiPrefs()
    {
        // The body holds only hide_ask_ai_bar, the same key LoadUiPrefs reads back.
        string body = BuildJsonBody(w =>
        {
            w.WriteBoolean("hide_ask_ai_bar", _hideAskAiBar);
        });
        _platform.WriteJsonState("ui-prefs.json", body);
    }

    /// <summary>
    /// Creates a directory under the sync root for each secondary account that has a folder name;
    /// existing directories are left as they are. Any error, including one from LoadAccounts, ends
    /// the loop and is ignored.
    /// </summary>
    private void MaterializeSecondaryAccountFolders()
    {
        if (_context.Identity.IsTest)
        {
            return;
        }
        try
        {
            foreach (SecondarySolviDorAccount acct in _multiAccounts.LoadAccounts())
            {
                if (!string.IsNullOrWhiteSpace(acct.ResolvedFolderName) && !string.IsNullOrWhiteSpace(_platform.SyncRootPath))
                {
                    Directory.CreateDirectory(Path.Combine(_platform.SyncRootPath!, acct.ResolvedFolderName));
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stores the primary value under '&lt;target&gt;:acct:&lt;id&gt;' and an optional secondary
    /// value under '&lt;target&gt;:r2:&lt;id&gt;'. Both writes run before the results are combined.
    /// An empty secondary counts as success, while a null or empty primary makes the call return
    /// false.
    /// </summary>
    private bool SaveSecondaryEntry(string accountId, string primaryVal, string secondaryVal)
    {
        string prefix = _context.Identity.CredentialTarget;
        bool a = WriteGenericEntry(prefix + ":acct:" + accountId, accountId, primaryVal ?? "");
        bool b = string.IsNullOrEmpty(secondaryVal) || WriteGenericEntry(prefix + ":r2:" + accountId, accountId, secondaryVal);
        return a && b;
    }

    /// <summary>
    /// Only the acct entry is read back here.
    /// </summary>
    private string? ReadSecondaryEntry(string accountId)
    {
        return ReadGenericEntry(_context.Identity.CredentialTarget + ":acct:" + accountId);
    }

    /// <summary>
    /// Deletes both entries and ignores the results, so a missing entry does not stop the other
    /// delete.
    /// </summary>
    private void DeleteSecondaryEntry(string accountId)
    {
        string prefix = _context.Identity.CredentialTarget;
        Advapi32.CredDeleteW(prefix + ":acct:" + accountId, 1, 0);
        Advapi32.CredDeleteW(prefix + ":r2:" + accountId, 1, 0);
    }

    /// <summary>
    /// Refuses empty values and values over 2560 UTF-8 bytes, returning false without touching the
    /// store. Otherwise the bytes are copied into an unmanaged buffer for the CREDENTIAL struct,
    /// and the buffer is freed in finally whether or not the write succeeds.
    /// </summary>
    private static bool WriteGenericEntry(string targetName, string userLabel, string rawValue)
    {
        if (string.IsNullOrEmpty(rawValue))
        {
            return false;
        }
        var blob = Encoding.UTF8.GetBytes(rawValue);
        if (blob.Length > 2560)
        {
            return false;
        }
        IntPtr ptr = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, ptr, blob.Length);
            var cred = new Advapi32.CREDENTIAL
            {
                Type = 1,
                TargetName = targetName,
                UserName = userLabel ?? "SolviDor",
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = ptr,
                Persist = 2
            };
            return Advapi32.CredWriteW(ref cred, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Returns null when the read fails or the stored blob is empty. The buffer from CredReadW is
    /// released with CredFree in finally, after the blob has been copied out.
    /// </summary>
    private static string? ReadGenericEntry(string targetName)
    {
        if (!Advapi32.CredReadW(targetName, 1, 0, out IntPtr credPtr) || credPtr == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var cred = Marshal.PtrToStructure<Advapi32.CREDENTIAL>(credPtr);
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0)
            {
                return null;
            }
            var blob = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, blob, 0, blob.Length);
            return Encoding.UTF8.GetString(blob);
        }
        finally
        {
            Advapi32.CredFree(credPtr);
        }
    }

    /// <summary>
    /// Does nothing once stopping has begun, or while the window is missing, disposed or hidden.
    /// </summary>
    private void OnLiveVolumeTick()
    {
        if (_stop.IsCancellationRequested || _window == null || _window.IsDisposed || !_window.Visible)
        {
            return;
        }
        try
        {
            bool pruned = false;
            StorageAdvisorReport? existing = _lastAdvisor;
            // Drops items whose file no longer exists and recomputes the totals from what remains.
            // For example, items of 10, 20 and 30 bytes with the 20-byte file deleted leave
            // TotalCandidates 2 and ReclaimableBytes 40, and ColdBytes counts only the cold items
            // among those two.
            if (existing != null && existing.Items != null && existing.Items.Count > 0 && !_advisorScanning)
            {
                List<AdvisorCandidateItem> stillThere = existing.Items
                    .Where(i => !string.IsNullOrEmpty(i.FullPath) && File.Exists(i.FullPath))
                    .ToList();
                if (stillThere.Count != existing.Items.Count)
                {
                    // The shared report object is edited in place rather than replaced.
                    existing.Items = stillThere;
                    existing.TotalCandidates = stillThere.Count;
                    existing.ReclaimableBytes = stillThere.Sum(x => x.SizeBytes);
                    existing.ColdBytes = stillThere.Where(x => x.IsCold).Sum(x => x.SizeBytes);
                    pruned = true;
                }
            }
            // Drives are sent on every tick, but advisor data only when something was pruned. All
            // exceptions are swallowed.
            PushStudioPatch(w =>
            {
                w.WritePropertyName("drives");
                WriteDrives(w, _platform.GetDrives());
                if (pruned)
                {
                    w.WritePropertyName("advisor");
                    WriteAdvisor(w, _lastAdvisor);
                    w.WritePropertyName("advisorByFolder");
                    WriteAdvisorByFolder(w, _lastAdvisor);
                }
            });
        }
        catch
        {
        }
    }

    private void OnRoutinesTimerTick()
    {
        if (_stop.IsCancellationRequested || _routines == null)
        {
            return;
        }
        try
        {
            // Both checks run on every tick, but a parity patch is pushed only when either one
            // reports a nonzero count.
            int expired = _routines.EvaluateExpiredDetonations(DateTime.UtcNow, RecycleOrDeleteLocalPath);
            int watched = EvaluateWatchFoldersTick();
            if (expired + watched > 0)
            {
                PushStudioPatch(w => WriteParityState(w));
            }
        }
        catch
        {
        }
    }

    private void HandleUniversalDrop(IReadOnlyList<string> rawPaths, bool appendIfOpen)
    {
        // If every dropped item is already inside the sync root, nothing is left to stage, so the
        // user gets a notice instead of a modal.
        List<string> safe = UniversalDropGuard.SanitizeDroppedPaths(rawPaths, _platform.SyncRootPath);
        if (safe.Count == 0)
        {
            lock (_parityLock)
            {
                _parityNotice = "Items already inside your SolviDor folder are already stored in SolviDor.";
            }
            PushStudioPatch(w => WriteParityState(w));
            return;
        }
        List<string> combined;
        lock (_parityLock)
        {
            // With the modal open and appendIfOpen set, new paths follow the staged ones and
            // duplicates are dropped ignoring case; for example, open [A, B] plus a drop of [b, C]
            // gives [A, B, C]. Otherwise the drop replaces the list.
            if (_stageModalOpen && appendIfOpen && _openStagedPaths.Count > 0)
            {
                combined = _openStagedPaths.Concat(safe).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            else
            {
                combined = safe;
            }
            _openStagedPaths = combined;
            _stageModalOpen = true;
        }
        // The flyout is notified before staging starts, while the modal is already marked open.
        NotifyFlyoutTransferState();
        // Staging runs off the calling thread. A failure closes the modal and sets a notice.
        // Success stores the request in _pendingStageModal and pushes open_stage with the staged
        // details.
        _ = Task.Run(() =>
        {
            StagedTransferRequest staged;
            try
            {
                staged = _moveEngine.Stage(
                    combined,
                    "Archive",
                    null,
                    false,
                    true,
                    true,
                    true,
                    true,
                    null);
            }
            catch
            {
                lock (_parityLock)
                {
                    _stageModalOpen = false;
                    _parityNotice = "The dropped items could not be prepared for transfer.";
                }
                NotifyFlyoutTransferState();
                PushStudioPatch(w => WriteParityState(w));
                return;
            }
            lock (_parityLock)
            {
                _pendingStageModal = staged;
            }
            PushStudioPatch(w =>
            {
                w.WriteBoolean("open_stage", true);
                w.WritePropertyName("staged");
                WriteStaged(w, staged);
                WriteParityState(w);
            });
        });
    }
}
