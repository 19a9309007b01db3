/*
 * Handles the account and settings commands sent from the Studio UI: managed license keys, plan
 * checks, storage and transfer settings, temporary cache clearing, the AI engine preference, CLI
 * shim installation and the drive display name. TryDispatchAccountSettingsCommand routes each
 * command name to a handler. Handlers change shared fields only while holding _acctSetLock, then
 * call PushAccountSettingsPatch or PushStudioPatch so the UI sees the new state. Slow work runs
 * through Task.Run or fire-and-forget tasks, and server calls go through _context.Engine.StudioApi
 * with the _stop token. Storage settings are loaded in StartAccountSettingsServices and saved to
 * storage-settings.json after each change. OnEngineStateChangedAccountSettings publishes or
 * withdraws CLI auth as the engine's connection state moves.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using SolviDor.App.Cli;
using SolviDor.App.Host;
using SolviDor.App.Media;
using SolviDor.App.Setup;
using SolviDor.Core.Api;
using SolviDor.Core.State;
using SolviDor.Core.Studio;
using Registry = Microsoft.Win32.Registry;

namespace SolviDor.App.Studio;

/// <summary>
/// The first-party Studio UI host: it owns the move engine and the storage advisor engine.
/// </summary>
[HostService]
internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Set while the license list request is in flight. It is read and written under _acctSetLock
    /// and cleared whether the request succeeds or fails.
    /// </summary>
    private bool _licenseKeysLoading;
    /// <summary>
    /// True from the start of a generate request until its reply is handled, so the UI can show
    /// that a key is being issued.
    /// </summary>
    private bool _licenseKeysIssuing;
    private bool _upgradeChecking;
    private bool _settingsFeedbackIsError;
    /// <summary>
    /// Re-entrancy guard for ClearTempCacheAsync. A second call made while this is true returns
    /// without touching the cache.
    /// </summary>
    private bool _clearingTempCache;
    private bool _installingCliTools;
    private long _tempCacheBytes;
    /// <summary>
    /// Re-entrancy guard for InstallOrRepairCliAndSkillsAsync, taken and released under
    /// _acctSetLock.
    /// </summary>
    private bool _cliToolsInstalled;
    private bool _cliAuthReady;
    /// <summary>
    /// Makes CLI auth publish once per connected session. It is set on the first "connected"
    /// snapshot and reset on any signed-out state, so the next connection publishes again.
    /// </summary>
    private bool _cliPublishAttempted;
    private BrainConversationStore? _brainConvStore;
    private bool _corporaLoading;
    private bool _corporaSaving;
    private bool _corporaEmbedding;
    private bool _mediaLinksLoading;
    private string? _mediaLinksJson;
    private int _unlinkedMediaCount;
    private string? _mediaSuggestionsJson;
    private string? _lastEmbedResultJson;
    private bool _brainReindexing;
    private bool _brainClassifying;
    private bool _brainSavingRule;
    private bool? _brainLastClassifyUsedLLM;
    private bool _runItBackRunning;
    private bool _brainUserOverrodeWeb;
    private bool _brainDeepResearch;
    private bool _brainChatRunning;
    private bool _brainChatGrounding;
    private long _brainChatGeneration;
    private CancellationTokenSource? _brainChatCts;
    private bool _brainGraphLoading;
    private string? _brainGraphJson;
    private long _brainGraphSeq;
    private bool _aiStreaming;
    private bool _aiGroundingBrain;
    private bool _aiSuppressAutoSelectThread;
    private AiChatPreferences? _aiPrefs;
    private string? _aiActiveTargetThreadId;
    private string? _aiActiveTargetMessageId;
    private List<AiConversationThread>? _aiLiveThreads;
    private StagedTransferRequest? _lastStaged;

    /// <summary>
    /// Option flags for the Windows shell file dialog (FOS_* values for IFileDialog::SetOptions).
    /// SigdnFileSysPath asks IShellItem::GetDisplayName for a file-system path.
    /// </summary>
    private const uint FosPickFolders = 0x00000020;
    private const uint FosForceFileSystem = 0x00000040;
    private const uint FosAllowMultiSelect = 0x00000200;
    private const uint FosPathMustExist = 0x00000800;
    private const uint FosFileMustExist = 0x00001000;
    private const uint SigdnFileSysPath = 0x80058000;

    /// <summary>
    /// Declared non-null with null!, so every member that reads it depends on it being assigned
    /// before the member runs.
    /// </summary>
    private HostServiceContext _context = null!;
    private WindowsStudioPlatform _platform = null!;
    private MoveEngine? _moveEngine;
    private StorageAdvisorEngine? _advisor;
    private BackupManager? _backups;
    private DuplicateCoordinator? _duplicates;
    private AiConversationStore? _conversations;
    private StudioLocalBridgeServer _mcpServer = null!;
    private StudioWindow? _window;
    private CancellationTokenSource? _aiCts;
    private string? _activeThreadId;
    private long _aiRunGeneration;
    private bool _vaultLoaded;
    private StorageAdvisorReport? _lastAdvisor;
    private bool _advisorScanning;
    private DuplicateScanSummary? _lastDuplicates;
    private bool _dupScanning;
    private int _dupPct;
    private MoveProgressTelemetry? _liveTransfer;
    private StagedTransferRequest? _pendingStageModal;
    private string? _registeredNodeId;
    private bool _brainLoading;
    private string? _brainOverviewJson;
    private string? _brainClassifyJson;
    private string? _brainBrainsJson;
    private bool _brainPlanRequired;
    private string? _brainQueryResultJson;
    private bool _brainCreatedAllowWrite;
    private string? _brainAdvisorRulesJson;
    private string? _brainTestResultJson;
    private WindowsLocalOcrWorker? _localOcr;
    private WindowsLocalTranscribeWorker? _localTranscribe;
    private System.Threading.Timer? _mediaPowerTimer;
    private string? _localMediaNote;
    private RoutinesManager? _routines;
    private MultiAccountManager? _multiAccounts;
    private ConnectedSourcesManager? _connectedSources;
    private System.Threading.Timer? _liveVolumeTimer;
    private System.Threading.Timer? _routinesBgTimer;
    private FullCheckupReport? _lastCheckup;
    private bool _checkupRunning;
    private bool _smartCareRunning;
    private SmartCareRunReport? _smartCareLog;
    private SpaceLensSnapshot? _spaceLens;
    private bool _spaceLensScanning;
    private bool _stageModalOpen;
    private bool _hideAskAiBar;
    private string? _cloudProvidersJson;
    private string? _cloudConnectionsJson;
    private string? _cloudItemsJson;
    private string? _cloudScanJson;
    private string? _cloudOpenDocJson;
    private bool _cloudBusy;

    /// <summary>
    /// Operation code and FOF_* flags for SHFileOperationW. FOF_ALLOWUNDO sends deleted items to
    /// the Recycle Bin instead of removing them permanently.
    /// </summary>
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    private string? _reviewQueueFile;
    private string? _cloudDrivesFile;
    private string? _directNodesFile;
    private string? _devicePrefsFile;
    private WingetUpdateReport? _wingetReport;
    private bool _wingetChecking;
    private bool _devicePrefsLoaded;
    private bool _migratedLegacyDeviceName;
    private string? _lastPairingCodeJson;
    private bool _pairingBusy;
    private RemoteTransferTelemetry? _remoteTransfer;
    private bool _queuePumpRunning;
    private bool _searchIndexing;
    private WorkspaceSearchResult? _lastWorkspaceSearch;
    private bool _advisorCloudScanning;
    private CloudAdvisorReport? _lastCloudAdvisor;

    /// <summary>
    /// Unicode import of the shell file operation API. The W entry point takes
    /// double-null-terminated wide path lists and returns zero on success.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Loads the saved storage settings, stores them together with the CLI bin directory under the
    /// lock, and hands them to the engine. Refreshing the local probes and the first UI patch then
    /// run on the thread pool so startup does not wait for them.
    /// </summary>
    private void StartAccountSettingsServices()
    {
        var settings = AccountSettingsParityLogic.ParseStorageSettings(_platform.ReadJsonState("storage-settings.json"));
        lock (_acctSetLock)
        {
            _storageSettings = settings;
            _cliInstallDir = ResolveCliBinDirectory();
        }

        // Called after the lock is released, so the engine call never runs while _acctSetLock is
        // held.
        _context.Engine.UpdateStorageSettings(settings);
        _ = Task.Run(() =>
        {
            RefreshLocalSettingsProbes();
            PushAccountSettingsPatch();
        });
    }

    /// <summary>
    /// Decides under the lock whether CLI auth should be published or withdrawn, then does that
    /// work outside the lock on the thread pool. States other than the four named ones change
    /// nothing.
    /// </summary>
    private void OnEngineStateChangedAccountSettings(StateSnapshot snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        bool shouldPublish = false;
        bool shouldWithdraw = false;
        lock (_acctSetLock)
        {
            // Example: two "connected" snapshots in a row give shouldPublish true and then false.
            // A "needs_sign_in" snapshot between them resets the flag, so the following
            // "connected" publishes again.
            if (snapshot.State == "connected")
            {
                shouldPublish = !_cliPublishAttempted;
                _cliPublishAttempted = true;
            }
            else if (snapshot.State == "not_signed_in"
                || snapshot.State == "no_plan"
                || snapshot.State == "needs_sign_in")
            {
                // Resetting here lets the next sign-in republish, and the withdraw below removes
                // the credentials the CLI was using.
                _cliPublishAttempted = false;
                shouldWithdraw = true;
            }
        }

        if (shouldPublish)
        {
            // Runs off the caller's thread because publishing is asynchronous work that the
            // state-change callback should not wait on.
            _ = Task.Run(PublishCliAuthAsync);
        }
        else if (shouldWithdraw)
        {
            _ = Task.Run(() =>
            {
                // Withdraw comes first so the patch pushed next already reflects the removed auth.
                WithdrawCliAuth();
                PushAccountSettingsPatch();
            });
        }
    }

    /// <summary>
    /// Returns true when the command name belongs to account settings, even when its async handler
    /// is still running. The discarded tasks are not awaited. Returning false lets the caller try
    /// other command groups.
    /// </summary>
    private bool TryDispatchAccountSettingsCommand(string cmd, JsonElement payload)
    {
        switch (cmd)
        {
            case "license_list_keys":
                _ = LoadManagedLicenseKeysAsync(keepOnFailure: false);
                return true;
            case "license_generate_key":
                // A missing tier defaults to "pro" and a missing client email to an empty string,
                // both before the body is built.
                _ = GenerateManagedLicenseKeyAsync(
                    GetStr(payload, "tier") ?? "pro",
                    GetStr(payload, "client_email") ?? "");
                return true;
            case "license_copy_key":
                // copy_newly_issued defaults to false, so without it the key is looked up by
                // key_id.
                CopyManagedLicenseKey(
                    GetStr(payload, "key_id"),
                    GetBool(payload, "copy_newly_issued", false));
                return true;
            case "license_revoke_key":
                _ = RevokeManagedLicenseKeyAsync(GetStr(payload, "key_id"));
                return true;
            case "license_dismiss_new_key":
                // Clears the just-issued key banner. The key stays in the managed list, so it can
                // still be copied by its id.
                lock (_acctSetLock)
                {
                    _newlyIssuedLicenseKey = "";
                    _newlyIssuedLicenseEmail = "";
                    _newlyIssuedLicenseTier = "";
                }
                PushAccountSettingsPatch();
                return true;
            case "open_upgrade_checkout":
                // A missing tier defaults to "studio", and the billing value is passed through as
                // empty when absent.
                LaunchUpgradeCheckout(GetStr(payload, "tier") ?? "studio", GetStr(payload, "billing") ?? "");
                return true;
            case "check_plan_now":
                _ = CheckPlanNowAsync();
                return true;
            case "update_storage_settings":
                UpdateStorageSettings(payload);
                return true;
            case "clear_temp_cache":
                _ = ClearTempCacheAsync();
                return true;
            case "set_ai_engine_pref":
                // A missing engine value falls back to "claude". Normalization in
                // SetAiEnginePreference decides what gets stored.
                SetAiEnginePreference(GetStr(payload, "engine") ?? "claude");
                return true;
            case "install_cli_and_skills":
                _ = InstallOrRepairCliAndSkillsAsync();
                return true;
            case "open_setup_guide":
                OpenSafeHttpsUrl("https://setup-guide.example/docs");
                return true;
            case "rename_drive_display_name":
                RenameDriveDisplayName(GetStr(payload, "display_name") ?? "");
                return true;
            case "pin_explorer_quick_access":
                PinExplorerQuickAccess();
                return true;
            case "refresh_quick_actions":
                RefreshExplorerQuickActions();
                return true;
            case "refresh_cli_auth":
                // Unlike the state-change path, this ignores _cliPublishAttempted and always
                // publishes.
                _ = Task.Run(PublishCliAuthAsync);
                return true;
            case "launch_studio_uninstall":
                LaunchWindowsUninstaller();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Runs in two phases: mark loading and push, then await the GET and record the result.
    /// keepOnFailure true keeps the previous list when the reload fails, which is how
    /// GenerateManagedLicenseKeyAsync calls it. False empties the list so stale keys are not shown.
    /// </summary>
    private async Task LoadManagedLicenseKeysAsync(bool keepOnFailure)
    {
        lock (_acctSetLock)
        {
            _licenseKeysLoading = true;
            _licenseKeysError = "";
        }
        PushAccountSettingsPatch();

        // ConfigureAwait(false) means everything after this line runs on a pool thread. That is
        // why state changes take the lock and clipboard access goes through RunOnUi.
        var result = await _context.Engine.StudioApi
            .SendStudioJsonAsync("GET", "v1/license/list", null, _stop.Token)
            .ConfigureAwait(false);

        lock (_acctSetLock)
        {
            _licenseKeysLoading = false;
            // An OK reply with an empty or whitespace body counts as a failure and goes to the
            // error branch.
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
            {
                _managedLicenseKeys = AccountSettingsParityLogic.ParseLicenseListJson(result.Value);
                _licenseKeysError = "";
            }
            else
            {
                if (!keepOnFailure)
                {
                    _managedLicenseKeys = new List<ManagedLicenseKeyItem>();
                }
                // The error text comes from the API outcome. An OK reply with an empty body falls
                // to the generic message in DescribeLicenseOutcome.
                _licenseKeysError = DescribeLicenseOutcome(result.Outcome);
            }
        }

        PushAccountSettingsPatch();
    }

    /// <summary>
    /// Issues a new client key. On success it records the key for the banner, copies it to the
    /// clipboard and reloads the list. Any failure leaves its reason in _licenseKeysFeedback.
    /// </summary>
    private async Task GenerateManagedLicenseKeyAsync(string tier, string clientEmail)
    {
        lock (_acctSetLock)
        {
            _licenseKeysIssuing = true;
            _licenseKeysFeedback = "";
            _licenseKeysError = "";
        }
        PushAccountSettingsPatch();

        var body = AccountSettingsParityLogic.BuildLicenseGenerateBody(tier, clientEmail);
        var result = await _context.Engine.StudioApi
            .SendStudioJsonAsync("POST", "v1/license/generate", body, _stop.Token)
            .ConfigureAwait(false);

        var shouldReload = false;
        string? copiedKey = null;
        lock (_acctSetLock)
        {
            _licenseKeysIssuing = false;
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
            {
                // The reply can parse but still report failure. Parse errors then reach the user
                // through parsed.Error.
                var parsed = AccountSettingsParityLogic.ParseLicenseGenerateJson(result.Value);
                if (parsed.Ok && !string.IsNullOrWhiteSpace(parsed.LicenseKey))
                {
                    _newlyIssuedLicenseKey = parsed.LicenseKey;
                    _newlyIssuedLicenseEmail = parsed.CustomerEmail;
                    _newlyIssuedLicenseTier = parsed.TierName;
                    // This message is set even when the clipboard write is skipped in test
                    // identity or fails silently in CopyTextToClipboardUi.
                    _licenseKeysFeedback = "New key generated and copied to the clipboard.";
                    copiedKey = parsed.LicenseKey;
                    shouldReload = true;
                }
                else
                {
                    _licenseKeysFeedback = parsed.Error;
                }
            }
            else
            {
                _licenseKeysFeedback = DescribeLicenseOutcome(result.Outcome);
            }
        }

        // The clipboard copy happens after the lock is released, so no UI-thread work is queued
        // while _acctSetLock is held.
        if (!string.IsNullOrEmpty(copiedKey))
        {
            CopyTextToClipboardUi(copiedKey);
        }

        PushAccountSettingsPatch();
        if (shouldReload)
        {
            // Reloads only after a successful issue, keeping the old list if the reload fails so
            // the new key's banner still has context.
            await LoadManagedLicenseKeysAsync(keepOnFailure: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Prefers the just-issued key when asked to and one is still held. Otherwise it looks up keyId
    /// in the cached list. Example: copyNewlyIssued is true but the banner was dismissed, so
    /// _newlyIssuedLicenseKey is empty and the keyId lookup is used.
    /// </summary>
    private void CopyManagedLicenseKey(string? keyId, bool copyNewlyIssued)
    {
        string? value = null;
        lock (_acctSetLock)
        {
            if (copyNewlyIssued && !string.IsNullOrEmpty(_newlyIssuedLicenseKey))
            {
                value = _newlyIssuedLicenseKey;
            }
            else if (!string.IsNullOrEmpty(keyId))
            {
                // The match is exact and case-sensitive (ordinal), and the first matching item
                // wins.
                var item = _managedLicenseKeys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));
                if (item is not null)
                {
                    value = item.LicenseKey;
                }
            }

            // The feedback is decided inside the lock so it matches the value found in the same
            // snapshot of the list.
            _licenseKeysFeedback = string.IsNullOrEmpty(value)
                ? "Could not find that key."
                : "Key copied to clipboard.";
        }

        if (!string.IsNullOrEmpty(value))
        {
            CopyTextToClipboardUi(value);
        }

        PushAccountSettingsPatch();
    }

    /// <summary>
    /// Revokes a key found in the cached list by id. An unknown id or an item with a blank key
    /// returns without any request or feedback. After the POST it reports the result using the
    /// masked key and reloads the list, clearing it if that reload fails.
    /// </summary>
    private async Task RevokeManagedLicenseKeyAsync(string? keyId)
    {
        ManagedLicenseKeyItem? target;
        lock (_acctSetLock)
        {
            // The lookup is ordinal. A null keyId matches only an item whose KeyId is also null.
            target = _managedLicenseKeys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));
        }
        if (target is null || string.IsNullOrWhiteSpace(target.LicenseKey))
        {
            return;
        }

        var body = AccountSettingsParityLogic.BuildLicenseRevokeBody(target.LicenseKey);
        var result = await _context.Engine.StudioApi
            .SendStudioJsonAsync("POST", "v1/license/revoke", body, _stop.Token)
            .ConfigureAwait(false);

        lock (_acctSetLock)
        {
            // The full key is never put into feedback text; only MaskedKey is shown.
            _licenseKeysFeedback = result.IsOk
                ? "Key " + target.MaskedKey + " revoked."
                : "The server did not revoke key " + target.MaskedKey + ".";
        }

        PushAccountSettingsPatch();
        await LoadManagedLicenseKeysAsync(keepOnFailure: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips test identities and empty text, then marshals to the UI thread, since WinForms
    /// clipboard access needs an STA thread.
    /// </summary>
    private void CopyTextToClipboardUi(string text)
    {
        if (_context.Identity.IsTest || string.IsNullOrEmpty(text))
        {
            return;
        }
        _context.RunOnUi(() =>
        {
            try
            {
                System.Windows.Forms.Clipboard.SetText(text);
            }
            catch (Exception)
            {
                // Ignore clipboard contention; feedback copy still tells the user.
            }
        });
    }

    /// <summary>
    /// Maps API outcomes to user messages. Any outcome not listed, including one that comes with an
    /// OK status but an empty body, gets the generic unreachable message.
    /// </summary>
    private static string DescribeLicenseOutcome(ApiOutcome outcome) => outcome switch
    {
        ApiOutcome.NotAuthenticated => "Sign in again to manage license keys.",
        ApiOutcome.Forbidden => "Client license keys require Agency admin access.",
        ApiOutcome.Disabled => "Your account does not have permission to manage license keys.",
        ApiOutcome.Offline => "Connection offline. Try again.",
        _ => "Could not reach the license key service right now.",
    };

    /// <summary>
    /// The checkout address is built from the configured API base plus tier and billing, and
    /// OpenSafeHttpsUrl decides whether to open it.
    /// </summary>
    private void LaunchUpgradeCheckout(string tier, string billing)
    {
        var url = AccountSettingsParityLogic.BuildCheckoutUrl(_context.Identity.ApiBase, tier, billing);
        OpenSafeHttpsUrl(url);
    }

    /// <summary>
    /// Asks the server for the current plan. On a paid plan it restarts the engine and
    /// force-reloads the vault. Otherwise it explains why no plan was found.
    /// </summary>
    private async Task CheckPlanNowAsync()
    {
        lock (_acctSetLock)
        {
            _upgradeChecking = true;
            _upgradeCheckFeedback = "";
        }
        PushAccountSettingsPatch();

        var result = await _context.Engine.StudioApi
            .SendStudioJsonAsync("GET", "v1/me/usage", null, _stop.Token)
            .ConfigureAwait(false);

        bool paid = false;
        string planLabel = "";
        if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
        {
            try
            {
                using var doc = JsonDocument.Parse(result.Value);
                var root = doc.RootElement;
                // Trimming and lower-casing make the check tolerant of case. Example: " Trialing "
                // becomes "trialing" and counts as paid. Any other status, such as "canceled",
                // does not.
                var planStatus = (GetStr(root, "plan_status") ?? "").Trim().ToLowerInvariant();
                planLabel = (GetStr(root, "plan_name") ?? "").Trim();
                paid = planStatus is "active" or "trialing";
            }
            catch (JsonException)
            {
                // Fall through to the generic feedback below.
            }
        }

        // When parsing fails or the request fails, paid stays false, so the result is the sign-in
        // message for NotAuthenticated and the no-plan message otherwise.
        lock (_acctSetLock)
        {
            _upgradeChecking = false;
            if (paid)
            {
                _upgradeCheckFeedback = string.IsNullOrEmpty(planLabel)
                    ? "Active plan detected. Refreshing your drive."
                    : "Active plan detected (" + planLabel + "). Refreshing your drive.";
            }
            else if (result.Outcome == ApiOutcome.NotAuthenticated)
            {
                _upgradeCheckFeedback = "Please sign in first, then check your plan again.";
            }
            else
            {
                _upgradeCheckFeedback = "No active plan on this account yet. If you just paid, wait a minute and try again.";
            }
        }

        PushAccountSettingsPatch();
        if (paid)
        {
            // The restart is queued on the thread pool and the vault reload is started with force
            // after the feedback has been pushed.
            _ = Task.Run(() => _context.Engine.Restart());
            EnsureVaultLoadedAsync(force: true);
        }
    }

    /// <summary>
    /// Merges a partial payload into the current settings. Each key that is absent keeps its
    /// current value through the defaults passed to GetInt and GetStr. Example: {"max_cache_gb":
    /// 20} changes only MaxCacheGb, and then the whole object is normalized.
    /// </summary>
    private void UpdateStorageSettings(JsonElement payload)
    {
        StudioStorageSettings merged;
        lock (_acctSetLock)
        {
            bool stream = _storageSettings.StreamGuardActive;
            if (payload.ValueKind == JsonValueKind.Object)
            {
                // "stream_guard_active" takes priority over the alias "stream_guard_3m". If
                // neither is present, the current value is kept.
                if (payload.TryGetProperty("stream_guard_active", out _))
                {
                    stream = GetBool(payload, "stream_guard_active", stream);
                }
                else if (payload.TryGetProperty("stream_guard_3m", out _))
                {
                    stream = GetBool(payload, "stream_guard_3m", stream);
                }
            }

            merged = new StudioStorageSettings
            {
                MinFreeSpaceGb = GetInt(payload, "min_free_space_gb", _storageSettings.MinFreeSpaceGb),
                MaxCacheGb = GetInt(payload, "max_cache_gb", _storageSettings.MaxCacheGb),
                BandwidthLimit = GetStr(payload, "bandwidth_limit") ?? _storageSettings.BandwidthLimit,
                StreamGuardActive = stream,
                AiEnginePref = GetStr(payload, "ai_engine_pref") ?? _storageSettings.AiEnginePref,
                DriveDisplayName = GetStr(payload, "drive_display_name") ?? _storageSettings.DriveDisplayName,
            };
            // Normalizing before both storing and persisting keeps memory, file and engine on the
            // same clamped values.
            merged = AccountSettingsParityLogic.NormalizeStorageSettings(merged);
            _storageSettings = merged;
            _settingsFeedback = "Saved storage and transfer settings.";
            _settingsFeedbackIsError = false;
        }

        // Persisting and the engine update use the local merged copy outside the lock, so a
        // concurrent change cannot swap values mid-write.
        _platform.WriteJsonState("storage-settings.json", AccountSettingsParityLogic.SerializeStorageSettings(merged));
        _context.Engine.UpdateStorageSettings(merged);
        // The UI's aiPrefs engine value is rewritten in CLI terms so the Ask AI controls match the
        // stored preference.
        var askCli = AccountSettingsParityLogic.MapEnginePrefToAskCli(merged.AiEnginePref);
        PushStudioPatch(w =>
        {
            WriteAccountSettingsState(w);
            w.WriteStartObject("aiPrefs");
            w.WriteString("engine", askCli);
            w.WriteEndObject();
        });
    }

    /// <summary>
    /// Refuses while the engine reports pending uploads, though a null snapshot lets the clear go
    /// ahead. It then deletes every file it can under DataFolder/cache and reports how many files
    /// and bytes were removed.
    /// </summary>
    private async Task ClearTempCacheAsync()
    {
        var snap = _context.Engine.Snapshot();
        if (snap is not null && snap.PendingChanges > 0)
        {
            lock (_acctSetLock)
            {
                _settingsFeedback = "Files are still uploading. Clear the cache after uploads finish.";
                _settingsFeedbackIsError = true;
            }
            PushAccountSettingsPatch();
            return;
        }

        lock (_acctSetLock)
        {
            // A concurrent call returns here without pushing a patch, leaving the first run's
            // feedback in place.
            if (_clearingTempCache)
            {
                return;
            }
            _clearingTempCache = true;
            _settingsFeedback = "";
            _settingsFeedbackIsError = false;
        }
        PushAccountSettingsPatch();

        // These are written inside the pool-thread lambda and read after the await, which orders
        // the writes before the reads.
        int removedCount = 0;
        long bytesFreed = 0;
        await Task.Run(() =>
        {
            var cacheFolder = Path.Combine(_context.Identity.DataFolder, "cache");
            if (Directory.Exists(cacheFolder))
            {
                foreach (var file in EnumerateFilesSafe(cacheFolder))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // The length is captured before deletion. A file that vanished between
                        // enumeration and this point counts as zero bytes.
                        var length = info.Exists ? info.Length : 0L;
                        // Only files that delete without throwing are counted, so locked files are
                        // skipped without any sign in the totals.
                        File.Delete(file);
                        removedCount++;
                        bytesFreed += length;
                    }
                    catch (Exception)
                    {
                        // A file can be held open briefly by the sync engine or another process.
                    }
                }
            }

            RefreshLocalSettingsProbes();
        }).ConfigureAwait(false);

        lock (_acctSetLock)
        {
            _clearingTempCache = false;
            if (removedCount == 0)
            {
                _settingsFeedback = "There were no temporary cache files to remove.";
            }
            else
            {
                // Example: 1 removed file reads "Removed 1 temporary cache file (…)". 3 removed
                // files read "Removed 3 temporary cache files (…)", with the size from
                // FormatCompactBytes.
                var fileWord = removedCount == 1 ? "1 temporary cache file" : removedCount + " temporary cache files";
                _settingsFeedback = "Removed " + fileWord + " (" + FormatCompactBytes(bytesFreed) + ") from this PC.";
            }
            _settingsFeedbackIsError = false;
        }
        PushAccountSettingsPatch();
    }

    /// <summary>
    /// Copies the current settings, replacing only the engine preference, and normalizes the
    /// result. It persists the file and pushes UI state but leaves the settings feedback text
    /// unchanged.
    /// </summary>
    private void SetAiEnginePreference(string rawEngine)
    {
        StudioStorageSettings merged;
        lock (_acctSetLock)
        {
            merged = AccountSettingsParityLogic.NormalizeStorageSettings(new StudioStorageSettings
            {
                MinFreeSpaceGb = _storageSettings.MinFreeSpaceGb,
                MaxCacheGb = _storageSettings.MaxCacheGb,
                BandwidthLimit = _storageSettings.BandwidthLimit,
                StreamGuardActive = _storageSettings.StreamGuardActive,
                AiEnginePref = rawEngine,
                DriveDisplayName = _storageSettings.DriveDisplayName,
            });
            _storageSettings = merged;
        }

        _platform.WriteJsonState("storage-settings.json", AccountSettingsParityLogic.SerializeStorageSettings(merged));
        var askCli = AccountSettingsParityLogic.MapEnginePrefToAskCli(merged.AiEnginePref);
        PushStudioPatch(w =>
        {
            WriteAccountSettingsState(w);
            w.WriteStartObject("aiPrefs");
            w.WriteString("engine", askCli);
            w.WriteEndObject();
        });
    }

    private string ResolveCliBinDirectory()
    {
        // The bin directory depends on the running identity, so test and normal identities can
        // resolve to different locations.
        return WindowsCliInstaller.ResolveBinDirectory(_context.Identity);
    }

    /// <summary>
    /// Installs or repairs the CLI shims on the thread pool. The installer gets a callback that
    /// syncs the agent workspace with the bundled files and the local bridge endpoint and key.
    /// Concurrent calls are refused through _installingCliTools.
    /// </summary>
    private async Task InstallOrRepairCliAndSkillsAsync()
    {
        lock (_acctSetLock)
        {
            if (_installingCliTools)
            {
                return;
            }
            _installingCliTools = true;
            _settingsFeedback = "";
            _settingsFeedbackIsError = false;
        }
        PushAccountSettingsPatch();

        var ok = false;
        await Task.Run(() =>
        {
            var result = WindowsCliInstaller.Install(
                _context.Identity,
                () => _platform.SyncAgentWorkspace(AgentWorkspaceLogic.BuildBundledFiles(), _mcpServer.Endpoint, _mcpServer.BridgeKey),
                _context.Log);
            ok = result.Ok;
            RefreshLocalSettingsProbes();
        }).ConfigureAwait(false);

        // CLI auth is republished whether the install succeeded or not.
        await PublishCliAuthAsync().ConfigureAwait(false);

        lock (_acctSetLock)
        {
            _installingCliTools = false;
            _settingsFeedback = ok
                ? "Installed the zd, solvidor, and solvidor-mcp shims and updated agent skills."
                : "Could not install the zd command-line shims. Open the setup guide to check permissions.";
            _settingsFeedbackIsError = !ok;
        }

        PushAccountSettingsPatch();
    }

    /// <summary>
    /// Sanitizes the name, stores and persists it, then writes it as the Explorer display name of
    /// the sync root. Feedback reports success even when the registry write is skipped or fails.
    /// </summary>
    private void RenameDriveDisplayName(string rawName)
    {
        var clean = AccountSettingsParityLogic.SanitizeDriveDisplayName(rawName);
        StudioStorageSettings merged;
        lock (_acctSetLock)
        {
            merged = AccountSettingsParityLogic.NormalizeStorageSettings(new StudioStorageSettings
            {
                MinFreeSpaceGb = _storageSettings.MinFreeSpaceGb,
                MaxCacheGb = _storageSettings.MaxCacheGb,
                BandwidthLimit = _storageSettings.BandwidthLimit,
                StreamGuardActive = _storageSettings.StreamGuardActive,
                AiEnginePref = _storageSettings.AiEnginePref,
                DriveDisplayName = clean,
            });
            _storageSettings = merged;
        }

        _platform.WriteJsonState("storage-settings.json", AccountSettingsParityLogic.SerializeStorageSettings(merged));

        if (!_context.Identity.IsTest)
        {
            try
            {
                // The sync root id includes the current user's SID, so the key path is built per
                // user.
                var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
                var path = @"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\" + _context.Identity.SyncRootId(sid);
                RegistryOps.WriteExistingCurrentUserValue(path, "DisplayNameResource", clean, false);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the user-facing feedback below is still
                // set.
                _context.Log.Warn("studio: drive display name update skipped (" + ex.GetType().Name + ")");
            }
        }

        lock (_acctSetLock)
        {
            _settingsFeedback = "File Explorer display name set to \"" + clean + "\". Your files were not renamed.";
            _settingsFeedbackIsError = false;
        }
        PushAccountSettingsPatch();
    }
}
