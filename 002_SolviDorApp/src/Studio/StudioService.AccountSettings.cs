/*
 * Handles the Studio's account-settings actions: pinning the sync folder to File Explorer Quick
 * Access, registering right-click verbs under HKCU, publishing CLI credentials to Windows
 * Credential Manager and ~/.config/solvidor, launching the uninstaller, and probing cache size and
 * CLI status. All of this shares state guarded by _acctSetLock. Most actions set _settingsFeedback
 * and _settingsFeedbackIsError under that lock and then call PushAccountSettingsPatch, which
 * serializes a locked snapshot through WriteAccountSettingsState. When the identity is a test
 * identity, system side effects are skipped. The same partial also loads and stops brain v2 chat
 * state and routes "brain_*" commands, most of them onto the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using SolviDor.App.Cli;
using SolviDor.App.Host;
using SolviDor.App.Native;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;
using System.Threading.Tasks;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : SolviDor.App.Host.IHostService
{
    private void PinExplorerQuickAccess()
    {
        // The drive name is copied out under the lock so the message can be built later without
        // holding it.
        string driveName;
        lock (_acctSetLock)
            driveName = _storageSettings.DriveDisplayName;

        // Test mode reports the same wording as the unpinned case and returns before creating the
        // folder or touching the shell.
        if (_context!.Identity.IsTest)
        {
            lock (_acctSetLock)
            {
                _settingsFeedback = "Asked File Explorer to pin " + driveName + " to Quick Access.";
                _settingsFeedbackIsError = false;
            }
            PushAccountSettingsPatch();
            return;
        }

        var pinned = false;
        var syncRoot = _context.Identity.SyncRootFolder;
        try
        {
            // Makes sure the sync root exists so shell.NameSpace has a folder to resolve; this is
            // a no-op when it is already there.
            Directory.CreateDirectory(syncRoot);

            // Shell verb on a system folder. Shell COM must run on a single-
            // threaded apartment, so it executes on a dedicated STA thread.
            var pinThread = new Thread(() =>
            {
                // Any failure inside the thread is swallowed and leaves pinned false; an unhandled
                // exception on a plain Thread would otherwise end the process.
                try
                {
                    // If the Shell.Application ProgID is not registered, the thread returns
                    // without pinning.
                    var shellType = Type.GetTypeFromProgID("Shell.Application");
                    if (shellType is null)
                        return;
                    dynamic shell = Activator.CreateInstance(shellType);
                    dynamic folder = shell.NameSpace(syncRoot);
                    if (folder is null)
                        return;
                    folder.Self.InvokeVerb("pintohome"); // "Pin to Quick access"
                    pinned = true;
                }
                catch (Exception)
                {
                }
            });
            pinThread.SetApartmentState(ApartmentState.STA);
            pinThread.Start();
            // Waits at most 4000 ms. On timeout the method carries on and reads pinned as it
            // stands at that moment, which gives the softer "Asked…" message.
            pinThread.Join(4000);
        }
        catch (Exception ex)
        {
            // Covers failures in CreateDirectory or in starting the thread. Only the exception
            // type name is logged.
            _context.Log.Warn("studio: quick access pin failed (" + ex.GetType().Name + ")");
        }

        lock (_acctSetLock)
        {
            // The feedback is never marked as an error. An unconfirmed pin still reads as a
            // request that was sent to Explorer.
            _settingsFeedback = pinned
                ? "Pinned " + driveName + " to File Explorer Quick Access."
                : "Asked File Explorer to pin " + driveName + " to Quick Access.";
            _settingsFeedbackIsError = false;
        }
        PushAccountSettingsPatch();
    }

    /// <summary>
    /// Registers three per-user verbs: "Move" for any file (*), "Move" for directories, and "Open"
    /// on the directory background (the empty area of a folder window). In test mode registration
    /// is skipped, but the success message is still reported.
    /// </summary>
    private void RefreshExplorerQuickActions()
    {
        if (!_context!.Identity.IsTest)
        {
            try
            {
                var exePath = ResolveInstalledExePath();
                // The Move command comes from LaunchCommandParser. The Open command only quotes
                // the exe path so that spaces in the install folder survive.
                var moveCmd = LaunchCommandParser.BuildExplorerMoveCommand(exePath);
                var openCmd = $"\"{exePath}\"";

                // The verb key name SolviDorMove is reused under both the file and directory
                // roots, so the same label appears for files and for folders.
                RegisterShellMenuVerb(@"Software\Classes\*\shell\SolviDorMove",
                    "Move to SolviDor & Free Space", moveCmd, exePath);
                RegisterShellMenuVerb(@"Software\Classes\Directory\shell\SolviDorMove",
                    "Move to SolviDor & Free Space", moveCmd, exePath);
                RegisterShellMenuVerb(@"Software\Classes\Directory\Background\shell\SolviDorOpen",
                    "Open SolviDor Studio", openCmd, exePath);
            }
            catch (Exception ex)
            {
                // Any exception reports an error and returns early, so the success message below
                // is only reached when registration threw nothing.
                _context.Log.Warn("studio: quick actions registration failed (" + ex.GetType().Name + ")");
                lock (_acctSetLock)
                {
                    _settingsFeedback = "Could not update File Explorer right-click actions.";
                    _settingsFeedbackIsError = true;
                }
                PushAccountSettingsPatch();
                return;
            }
        }

        // Reached in test mode and after registration that threw no exception.
        lock (_acctSetLock)
        {
            _settingsFeedback = "Refreshed File Explorer right-click actions.";
            _settingsFeedbackIsError = false;
        }
        PushAccountSettingsPatch();
    }

    /// <summary>
    /// Writes a per-user Explorer shell verb under HKCU.
    /// </summary>
    private static void RegisterShellMenuVerb(string subKeyPath, string menuLabel, string verbCommand, string iconPath)
    {
        // The key's default value ("") holds the menu label. If that write fails, no icon or
        // command is written under the key.
        if (!Setup.RegistryOps.WriteCurrentUserValue(subKeyPath, "", menuLabel, false))
            return;
        // The icon is optional and its write result is ignored.
        if (!string.IsNullOrEmpty(iconPath))
            Setup.RegistryOps.WriteCurrentUserValue(subKeyPath, "Icon", iconPath, false);
        // The default value of the "command" subkey is the command line Explorer runs for the
        // verb. Its write result is ignored.
        Setup.RegistryOps.WriteCurrentUserValue(subKeyPath + @"\command", "", verbCommand, false);
    }

    /// <summary>
    /// Fetches the CLI credentials from the account API and stores them for the
    /// <c>solvidor</c> CLI. Test mode no-ops.
    /// </summary>
    private async Task PublishCliAuthAsync()
    {
        if (_context!.Identity.IsTest)
            return;

        try
        {
            // Passing _stop.Token lets shutdown cancel the request; the cancellation surfaces as
            // an exception caught below. A non-OK or blank response returns silently and leaves
            // all state as it was.
            var response = await _context.Engine.StudioApi.SendStudioJsonAsync(
                    "GET", "v1/me/credentials", null, _stop.Token)
                .ConfigureAwait(false);
            if (!response.IsOk || string.IsNullOrWhiteSpace(response.Value))
                return;

            // A null descriptor also returns silently, before any credential or file is written.
            var descriptor = AccountSettingsParityLogic.ParseCliVaultDescriptor(response.Value);
            if (descriptor is null)
                return;

            // Stored secret for the CLI.
            var stored = false;
            // The secret is only stored when it passes IsValidCliStorageValue. Otherwise stored
            // stays false and _cliAuthReady ends up false, even if the device session is copied
            // below.
            if (AccountSettingsParityLogic.IsValidCliStorageValue(descriptor.StorageKeyValue))
            {
                stored = WriteCliWinEntry(
                    _context.Identity.CredentialTarget + "/cli/s3_secret",
                    _context.Identity.ProviderName,
                    descriptor.StorageKeyValue);
            }

            // Device session, copied for the CLI when present.
            var deviceCred = ReadCliWinEntry(_context.Identity.CredentialTarget);
            if (!string.IsNullOrEmpty(deviceCred))
            {
                WriteCliWinEntry(
                    _context.Identity.CredentialTarget + "/cli/device_auth",
                    _context.Identity.ProviderName,
                    deviceCred);
            }

            // Vault metadata and config header for the CLI.
            var solviDorDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "solvidor");
            Directory.CreateDirectory(solviDorDir);

            var metaPath = Path.Combine(solviDorDir, "solvidor-vault.json");
            var metaJson = AccountSettingsParityLogic.BuildCliVaultMetadataJson(descriptor);
            // new UTF8Encoding(false) writes without a byte-order mark and overwrites any existing
            // file.
            File.WriteAllText(metaPath, metaJson, new UTF8Encoding(false));

            var confPath = Path.Combine(solviDorDir, "vault.conf");
            var headerBlock = AccountSettingsParityLogic.BuildCliVaultConfHeader(descriptor);
            // vault.conf is only written when the header is non-empty; otherwise an earlier
            // vault.conf is left untouched.
            if (!string.IsNullOrEmpty(headerBlock))
                File.WriteAllText(confPath, headerBlock, new UTF8Encoding(false));

            // Only the secret write decides readiness; the device copy and the file writes do not.
            // An exception after earlier writes leaves those writes in place and skips this
            // update.
            lock (_acctSetLock)
                _cliAuthReady = stored;
            PushAccountSettingsPatch();
        }
        catch (Exception ex)
        {
            _context.Log.Warn("studio: cli auth sync skipped (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>Revokes the stored CLI credentials.</summary>
    private void WithdrawCliAuth()
    {
        // Test mode returns without touching credentials or _cliAuthReady.
        if (_context!.Identity.IsTest)
            return;

        try
        {
            var target = _context.Identity.CredentialTarget + "/cli/s3_secret";
            var deviceTarget = _context.Identity.CredentialTarget + "/cli/device_auth";
            // Type 1 is a generic credential. The return values are ignored, so a credential that
            // is already absent is not treated as a failure.
            Advapi32.CredDeleteW(target, 1, 0);
            Advapi32.CredDeleteW(deviceTarget, 1, 0);
        }
        catch (Exception)
        {
        }

        // Cleared whether or not the deletes succeeded. This method pushes no patch itself, and it
        // leaves the vault files and the main credential in place.
        lock (_acctSetLock)
            _cliAuthReady = false;
    }

    /// <summary>
    /// Writes a UTF-8 secret (≤2560 bytes) into a Windows generic credential
    /// (CRED_TYPE_GENERIC, CRED_PERSIST_LOCAL_MACHINE) keyed by targetName.
    /// Wiped immediately after the write.
    /// </summary>
    private static bool WriteCliWinEntry(string targetName, string? userLabel, string rawValue)
    {
        // A null or empty target or value returns false without touching Credential Manager.
        if (string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(rawValue))
            return false;
        var bytes = Encoding.UTF8.GetBytes(rawValue);
        // The limit is in UTF-8 bytes, not characters. For example, a 3000-character ASCII secret
        // is 3000 bytes and returns false with nothing written.
        if (bytes.Length == 0 || bytes.Length > 2560)
            return false;
        // The blob lives in unmanaged memory so its pointer can be handed to CredWriteW. The
        // finally block zeroes it byte by byte before freeing it, on success and on failure alike.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new Advapi32.CREDENTIAL
            {
                Flags = 0,
                Type = 1u,
                TargetName = targetName,
                UserName = userLabel ?? "SolviDor",
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = 2u,
            };
            // The result is CredWriteW's success flag. The finally block still wipes both buffers
            // after this value is produced.
            return Advapi32.CredWriteW(ref cred, 0);
        }
        finally
        {
            for (var i = 0; i < bytes.Length; i++)
                Marshal.WriteByte(blob, i, 0);
            Marshal.FreeHGlobal(blob);
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Reads a UTF-8 secret from a generic credential keyed by targetName.
    /// Returns null when missing or empty.
    /// </summary>
    private static string? ReadCliWinEntry(string targetName)
    {
        if (string.IsNullOrEmpty(targetName))
            return null;
        // CredReadW allocates the structure. A false return or a null pointer means no credential,
        // and nothing needs freeing.
        if (!Advapi32.CredReadW(targetName, 1u, 0u, out var credPtr) || credPtr == IntPtr.Zero)
            return null;
        try
        {
            var cred = Marshal.PtrToStructure<Advapi32.CREDENTIAL>(credPtr);
            // An entry with a null or zero-size blob counts as missing. CredFree in the finally
            // block still runs on this early return.
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0)
                return null;
            var buf = new byte[(int)cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, buf, 0, buf.Length);
            // The text is trimmed, so a whitespace-only secret also comes back as null.
            var text = Encoding.UTF8.GetString(buf).Trim();
            Array.Clear(buf, 0, buf.Length);
            return text.Length == 0 ? null : text;
        }
        finally
        {
            Advapi32.CredFree(credPtr);
        }
    }

    private void LaunchWindowsUninstaller()
    {
        // Test mode reports success without resolving or starting anything.
        if (_context!.Identity.IsTest)
        {
            lock (_acctSetLock)
            {
                _settingsFeedback = "Uninstall launcher verified (skipped under test mode).";
                _settingsFeedbackIsError = false;
            }
            PushAccountSettingsPatch();
            return;
        }

        var exePath = ResolveInstalledExePath();
        // ResolveInstalledExePath can return a path that does not exist, so existence is checked
        // here before starting the process.
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            lock (_acctSetLock)
            {
                _settingsFeedback = "The uninstaller could not be found. Open Windows Settings, Installed apps, and choose SolviDor.";
                _settingsFeedbackIsError = true;
            }
            PushAccountSettingsPatch();
            return;
        }

        try
        {
            // UseShellExecute false starts the exe directly. ArgumentList passes "--uninstall" as
            // a single argument without manual quoting.
            var psi = new ProcessStartInfo(exePath) { UseShellExecute = false };
            psi.ArgumentList.Add("--uninstall");
            // Disposing the Process only releases the handle; the uninstaller keeps running and is
            // not waited on. A successful start pushes no feedback.
            using var child = Process.Start(psi);
        }
        catch (Exception ex)
        {
            _context.Log.Warn("studio: uninstall launch failed (" + ex.GetType().Name + ")");
            lock (_acctSetLock)
            {
                _settingsFeedback = "Could not start the uninstaller. Open Windows Settings, Installed apps, and choose SolviDor.";
                _settingsFeedbackIsError = true;
            }
            PushAccountSettingsPatch();
        }
    }

    private string? ResolveInstalledExePath()
    {
        // The first choice is InstallFolder\current\ExecutableName. If it exists, it is returned
        // straight away.
        var candidate = Path.Combine(_context!.Identity.InstallFolder, "current", _context.Identity.ExecutableName);
        if (File.Exists(candidate))
            return candidate;
        var pm = Environment.ProcessPath;
        // Otherwise the running process's own path is used when it exists. If neither exists, the
        // missing candidate is returned, so callers must check File.Exists.
        return string.IsNullOrEmpty(pm) || !File.Exists(pm) ? candidate : pm;
    }

    private void RefreshLocalSettingsProbes()
    {
        // Sums the size of every file under DataFolder\cache, including subfolders. Files that
        // throw on FileInfo count as 0, and a failure outside the loop leaves whatever had been
        // summed so far.
        var cacheBytes = 0L;
        try
        {
            var cacheDir = Path.Combine(_context!.Identity.DataFolder, "cache");
            if (Directory.Exists(cacheDir))
            {
                foreach (var file in EnumerateFilesSafe(cacheDir))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        if (info.Exists)
                            cacheBytes += info.Length;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        var cliDir = ResolveCliBinDirectory();
        var cliInstalled = WindowsCliInstaller.AreShimsInstalled(_context!.Identity);
        var cliAuth = false;
        // In test mode no credential is read and cliAuth stays false.
        if (!_context!.Identity.IsTest)
        {
            try
            {
                // Device session, stored S3 secret, or the main credential.
                var deviceTarget = _context.Identity.CredentialTarget + "/cli/device_auth";
                var s3Target = _context.Identity.CredentialTarget + "/cli/s3_secret";
                // The || chain stops at the first entry found. The CLI counts as authenticated if
                // the device session, the S3 secret, or the main credential is present.
                cliAuth = ReadCliWinEntry(deviceTarget) != null
                    || ReadCliWinEntry(s3Target) != null
                    || ReadCliWinEntry(_context.Identity.CredentialTarget) != null;
            }
            catch (Exception)
            {
            }
        }

        // All four probe results are published under one lock, so WriteAccountSettingsState sees
        // them together. This method pushes no patch itself.
        lock (_acctSetLock)
        {
            _tempCacheBytes = cacheBytes;
            _cliInstallDir = cliDir;
            _cliToolsInstalled = cliInstalled;
            _cliAuthReady = cliAuth;
        }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion, yielding lazily. A
    /// directory that cannot be listed is skipped instead of ending the walk.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafe(string rootDir)
    {
        var stack = new Stack<string>();
        stack.Push(rootDir);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[]? files = null;
            try
            {
                files = Directory.GetFiles(dir);
            }
            catch (Exception)
            {
            }

            if (files != null)
            {
                // A directory's files are yielded before any of its subdirectories are visited.
                // The child pushed last is popped next.
                foreach (var file in files)
                    yield return file;
            }

            string[]? dirs = null;
            try
            {
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception)
            {
            }

            if (dirs == null)
                continue;
            foreach (var child in dirs)
                stack.Push(child);
        }
    }

    private static string FormatCompactBytes(long bytes)
    {
        // Zero or negative input yields "0 B".
        if (bytes <= 0)
            return "0 B";
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var unit = 0;
        // Divides by 1024 until the value drops below 1024 or the unit reaches TB. For example,
        // 1536 gives 1.5 and unit 1, so "1.5 KB"; 1023 stays "1023 B"; 2^50 bytes gives "1024 TB".
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024d;
            unit++;
        }

        // The "0.#" format keeps at most one decimal, and the invariant culture always uses a dot.
        // For example, 1048576 gives "1 MB".
        return unit == 0 ? bytes + " B" : size.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    private void PushAccountSettingsPatch()
    {
        // Hands WriteAccountSettingsState to PushStudioPatch as the callback that writes the patch
        // body.
        PushStudioPatch(w => WriteAccountSettingsState(w));
    }

    private void WriteAccountSettingsState(Utf8JsonWriter w)
    {
        StudioStorageSettings storage;
        List<ManagedLicenseKeyItem> licenseItems;
        bool keysLoading;
        bool keysIssuing;
        string keysError;
        string keysFeedback;
        string newKey;
        string newEmail;
        string newTier;
        bool upgChecking;
        string upgFeedback;
        string feedback;
        bool fbIsError;
        bool cacheClearing;
        long tempCacheBytes;
        bool cliBusy;
        bool cliInstalled;
        bool cliAuthReady;
        string installDir;

        // Every field is copied into locals under the lock, and the JSON is written after it is
        // released. The patch is therefore one consistent snapshot, and serialization never holds
        // _acctSetLock.
        lock (_acctSetLock)
        {
            storage = AccountSettingsParityLogic.NormalizeStorageSettings(_storageSettings);
            // ToList copies the keys, so later changes to _managedLicenseKeys cannot disturb the
            // loop below.
            licenseItems = _managedLicenseKeys.ToList();
            keysLoading = _licenseKeysLoading;
            keysIssuing = _licenseKeysIssuing;
            // Null strings become "", so every string property in the patch is a JSON string
            // rather than null.
            keysError = _licenseKeysError ?? "";
            keysFeedback = _licenseKeysFeedback ?? "";
            newKey = _newlyIssuedLicenseKey ?? "";
            newEmail = _newlyIssuedLicenseEmail ?? "";
            newTier = _newlyIssuedLicenseTier ?? "";
            upgChecking = _upgradeChecking;
            upgFeedback = _upgradeCheckFeedback ?? "";
            feedback = _settingsFeedback ?? "";
            fbIsError = _settingsFeedbackIsError;
            cacheClearing = _clearingTempCache;
            cliBusy = _installingCliTools;
            tempCacheBytes = _tempCacheBytes;
            cliInstalled = _cliToolsInstalled;
            installDir = _cliInstallDir ?? "";
            cliAuthReady = _cliAuthReady;
        }

        // WriteStartObject with a name writes a property, so the writer must currently sit inside
        // an object. The result is accountSettings holding licenseKeys, upgrade, storage, ai, cli
        // and shell, plus the top-level feedback fields.
        w.WriteStartObject("accountSettings");

        w.WriteStartObject("licenseKeys");
        w.WriteBoolean("loading", keysLoading);
        w.WriteBoolean("issuing", keysIssuing);
        w.WriteString("error", keysError);
        w.WriteString("feedback", keysFeedback);
        w.WriteString("newly_issued_key", newKey);
        w.WriteString("newly_issued_email", newEmail);
        w.WriteString("newly_issued_tier", newTier);
        w.WriteStartArray("items");
        foreach (var k in licenseItems)
        {
            w.WriteStartObject();
            w.WriteString("key_id", k.KeyId ?? "");
            w.WriteString("masked_key", k.MaskedKey ?? "");
            // A missing tier, tier name or status falls back to "pro", "Pro" and "active".
            w.WriteString("tier", k.Tier ?? "pro");
            w.WriteString("tier_name", k.TierName ?? "Pro");
            w.WriteString("status", k.Status ?? "active");
            w.WriteString("customer_email", k.CustomerEmail ?? "");
            w.WriteNumber("quota_tb", k.QuotaTb);
            w.WriteString("created_at", k.CreatedAt ?? "");
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();

        w.WriteStartObject("upgrade");
        w.WriteBoolean("checking", upgChecking);
        w.WriteString("feedback", upgFeedback);
        w.WriteEndObject();

        w.WriteStartObject("storage");
        w.WriteNumber("min_free_space_gb", storage.MinFreeSpaceGb);
        w.WriteNumber("max_cache_gb", storage.MaxCacheGb);
        w.WriteString("bandwidth_limit", storage.BandwidthLimit);
        w.WriteBoolean("stream_guard_active", storage.StreamGuardActive);
        // temp_cache_bytes comes from the last cache probe, not from the storage settings.
        w.WriteNumber("temp_cache_bytes", tempCacheBytes);
        w.WriteBoolean("clearing_cache", cacheClearing);
        w.WriteEndObject();

        w.WriteStartObject("ai");
        w.WriteString("engine_pref", storage.AiEnginePref);
        // ask_cli_engine is derived from engine_pref through MapEnginePrefToAskCli, so the two are
        // always written as a pair.
        w.WriteString("ask_cli_engine", AccountSettingsParityLogic.MapEnginePrefToAskCli(storage.AiEnginePref));
        w.WriteEndObject();

        w.WriteStartObject("cli");
        w.WriteBoolean("installed", cliInstalled);
        w.WriteBoolean("installing", cliBusy);
        w.WriteBoolean("auth_ready", cliAuthReady);
        w.WriteString("install_dir", installDir);
        w.WriteEndObject();

        w.WriteStartObject("shell");
        w.WriteString("drive_display_name", storage.DriveDisplayName);
        w.WriteEndObject();

        w.WriteString("feedback", feedback);
        w.WriteBoolean("feedback_is_error", fbIsError);
        w.WriteEndObject();
    }

    private void StartBrainV2Services()
    {
        // Loads the saved conversations, and the first one in the list supplies the restored chat
        // configuration. An empty list leaves the defaults untouched.
        _brainConvStore = new BrainConversationStore(_platform!);
        var convs = _brainConvStore.Load();
        lock (_brainV2Lock)
        {
            _brainConversations = convs;
            if (convs.Count > 0)
            {
                var latest = convs[0];
                // Corpus ids are copied into a new list and only replace the current selection
                // when non-empty. Provider and model are likewise only taken when non-blank, while
                // the web fallback and deep-research flags are always taken.
                if (latest.SelectedCorpusIds is { Count: > 0 })
                    _brainSelectedCorpusIds = new List<string>(latest.SelectedCorpusIds);
                _brainWebFallback = latest.WebFallback;
                _brainDeepResearch = latest.DeepResearch;
                if (!string.IsNullOrWhiteSpace(latest.Provider))
                    _brainChatProvider = latest.Provider;
                if (!string.IsNullOrWhiteSpace(latest.ModelId))
                    _brainChatModelId = latest.ModelId;
            }
        }
    }

    private void StopBrainV2Services()
    {
        CancellationTokenSource? cts;
        // The token source is taken and nulled under the lock, so a second call finds nothing to
        // cancel. The cancel itself happens outside the lock.
        lock (_brainV2Lock)
        {
            cts = _brainChatCts;
            _brainChatCts = null;
        }

        if (cts is not null)
        {
            // An already-disposed source throws ObjectDisposedException on Cancel; that exception
            // is ignored here.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    private bool TryDispatchBrainCommand(string cmd, JsonElement payload)
    {
        // Graph commands are tried first, and the switch only sees commands that handler did not
        // claim.
        if (TryDispatchBrainGraphCommand(cmd, payload))
            return true;

        switch (cmd)
        {
            case "brain_reindex":
                // Long-running commands are started on the thread pool and not awaited. The method
                // returns true immediately, and the tasks' exceptions are not observed here.
                _ = Task.Run(() => TriggerBrainReindexAsync(payload));
                return true;
            case "brain_classify_preview":
                _ = Task.Run(() => ClassifyBrainAsync());
                return true;
            case "brain_apply_suggestions":
                _ = Task.Run(() => ApplyBrainSuggestionsAsync(payload));
                return true;
            case "brain_save_folder_rule":
                _ = Task.Run(() => SaveSingleFolderRuleAsync(payload));
                return true;
            case "brain_pick_vault_folder":
                // The pickers, open, stop, new, select, delete and config commands run on the
                // calling thread. A missing "target" defaults to "rule" for the folder picker and
                // "media" for the file picker.
                PickVaultFolderForBrain(GetStr(payload, "target") ?? "rule");
                return true;
            case "brain_pick_vault_file":
                PickVaultFileForBrain(GetStr(payload, "target") ?? "media");
                return true;
            case "brain_open_source":
                OpenVaultSourceInDefaultApp(GetStr(payload, "vault_path"));
                return true;
            case "brain_corpora_load":
                // Both include flags default to true when absent from the payload.
                _ = Task.Run(() => LoadBrainCorporaAsync(
                    GetBool(payload, "include_starters", true),
                    GetBool(payload, "include_media", true)));
                return true;
            case "brain_corpus_create":
                _ = Task.Run(() => CreateBrainCorpusAsync(payload));
                return true;
            case "brain_corpus_create_template":
                _ = Task.Run(() => CreateBrainCorpusFromTemplateAsync(payload));
                return true;
            case "brain_corpus_update":
                _ = Task.Run(() => UpdateBrainCorpusAsync(payload));
                return true;
            case "brain_corpus_delete":
                _ = Task.Run(() => DeleteBrainCorpusAsync(payload));
                return true;
            case "brain_corpus_embed":
                _ = Task.Run(() => EmbedBrainCorpusAsync(payload));
                return true;
            case "brain_media_links_load":
                _ = Task.Run(() => LoadBrainMediaLinksAsync(GetStr(payload, "corpus_id")));
                return true;
            case "brain_media_link_save":
                _ = Task.Run(() => SaveBrainMediaLinkAsync(payload));
                return true;
            case "brain_media_link_delete":
                _ = Task.Run(() => DeleteBrainMediaLinkAsync(payload));
                return true;
            case "brain_media_link_suggest":
                _ = Task.Run(() => SuggestBrainMediaLinksAsync(payload));
                return true;
            case "brain_media_link_approve":
                _ = Task.Run(() => ApproveBrainMediaLinksAsync(payload));
                return true;
            case "brain_import_runitback":
                _ = Task.Run(() => RunRunItBackImportAsync());
                return true;
            case "brain_chat_ask":
                _ = Task.Run(() => StartBrainChatV2Async(payload));
                return true;
            case "brain_chat_stop":
                StopBrainChatTurn();
                return true;
            case "brain_chat_new":
                StartNewBrainChatThread();
                return true;
            case "brain_chat_select":
                SelectBrainChatThread(GetStr(payload, "conversation_id"));
                return true;
            case "brain_chat_delete":
                DeleteBrainChatThread(GetStr(payload, "conversation_id"));
                return true;
            case "brain_chat_set_config":
                UpdateBrainChatConfig(payload);
                return true;
            case "brain_chat_ask_node":
                AskBrainAboutGraphNode(payload);
                return true;
            case "ask_set_brain_scope":
                UpdateAskBrainScope(payload);
                return true;
            default:
                // Any other command name returns false, meaning it was not handled here.
                return false;
        }
    }
}
