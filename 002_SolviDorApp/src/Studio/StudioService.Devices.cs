/*
 * Handles the user's actions on connected storage: pairing direct HTTP servers and SMB shares,
 * disconnecting nodes, adding, renaming, removing and opening cloud drive folders, renaming this
 * PC, and running remote node actions. Each handler follows the same order: mutate the shared
 * lists and status strings under their lock, persist while that lock is still held, then push a UI
 * patch outside the lock. Direct nodes, cloud drives, pairing status and node feedback share
 * _rcLock, while the parity and workspace notices each have their own lock and usually receive the
 * same message. Access keys for direct servers live in the Windows credential store under the
 * target CredentialTarget + ":dnode:" + node id, which pairing writes, remote actions read and
 * disconnect deletes. When the identity is a test one, network calls, credential writes and file
 * system changes are skipped.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using SolviDor.App.Host;
using SolviDor.App.Native;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// The SMB branch saves the share without contacting it, while the HTTP branch checks the URL
    /// and key and probes the server before saving anything. Every failure stores a message in
    /// _pairingError, pushes the parity state and returns early, so no partial node is ever added.
    /// </summary>
    private async Task ConnectDirectServerAsync(System.Text.Json.JsonElement payload)
    {
        // A missing kind defaults to "direct" and is lowercased, so " SMB " counts as smb, and
        // every other value takes the HTTP path.
        var serverKind = (GetStr(payload, "server_kind") ?? "direct").Trim().ToLowerInvariant();
        var rawName = (GetStr(payload, "server_name") ?? "").Trim();
        if (serverKind == "smb")
        {
            var sharePath = RoutinesCloudsParityLogic.ValidateSmbSharePath(GetStr(payload, "smb_path") ?? "");
            if (sharePath is null)
            {
                lock (_rcLock)
                    _pairingError = "Enter a valid SMB / NAS share path like \\\\HomeNAS\\Media.";
                PushStudioPatch(w => WriteParityState(w));
                return;
            }

            // This yields the fallback label when no name is given: \\HomeNAS\Media has its
            // leading backslashes trimmed, is split to HomeNAS and Media, and HomeNAS is used.
            var hostSeg = sharePath.TrimStart('\\').Split('\\').FirstOrDefault() ?? "NAS Server";
            // The id is a hash of the validated share path, so connecting the same path again
            // gives the same id.
            var smbNode = new DirectServerNodeConfig
            {
                Id = "smb_" + StudioParityLogic.ShortHash(sharePath),
                Name = RoutinesCloudsParityLogic.NormalizeNodeLabel(rawName, hostSeg),
                ServerKind = "smb",
                BaseUrl = "",
                SmbSharePath = sharePath,
                AddedAtUtc = DateTime.UtcNow.ToString("o"),
            };
            lock (_rcLock)
            {
                // Removing before adding makes this an upsert: reconnecting an existing id
                // replaces its entry, which moves to the end of the list, instead of adding a
                // duplicate.
                _directNodes.RemoveAll(n => string.Equals(n.Id, smbNode.Id, StringComparison.OrdinalIgnoreCase));
                _directNodes.Add(smbNode);
                // This is called while _rcLock is still held, so the persisted list cannot
                // interleave with another mutation of _directNodes.
                SaveDirectNodesUnlocked();
                _pairingError = "";
                _nodeActionFeedback = "Connected NAS share " + smbNode.Name + " (" + smbNode.SmbSharePath + ").";
            }

            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        var rawUrl = GetStr(payload, "server_url") ?? "";
        var accessKey = (GetStr(payload, "access_key") ?? "").Trim();
        var validUrl = RoutinesCloudsParityLogic.ValidateDirectServerUrl(rawUrl);
        if (validUrl is null)
        {
            lock (_rcLock)
                _pairingError = "Enter an https:// address (plain http:// is only allowed for 127.0.0.1 or localhost).";
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        if (string.IsNullOrEmpty(accessKey))
        {
            lock (_rcLock)
                _pairingError = "Enter the access key shown by zd node serve.";
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        // Busy is published before the network probe so the UI can show progress, and each later
        // return path below clears it again.
        lock (_rcLock)
        {
            _pairingBusy = true;
            _pairingError = "";
        }

        PushStudioPatch(w => WriteParityState(w));

        // The URL host becomes the label when the user gives no name.
        var hostFallback = validUrl.Host ?? "My Server";
        if (!_context.Identity.IsTest)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, validUrl.AbsoluteUri.TrimEnd('/') + "/status");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessKey);
                // The request is cancelled by the service stop token, and any exception,
                // cancellation included, falls to the catch below as an unreachable server.
                using var resp = await DirectNodeHttp.SendAsync(req, _stop.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    lock (_rcLock)
                    {
                        _pairingBusy = false;
                        // A 401 gets its own message about the key, while any other failing status
                        // reports its number, e.g. "Server returned HTTP 503."
                        _pairingError = resp.StatusCode == HttpStatusCode.Unauthorized
                            ? "Server rejected the access key (401)."
                            : "Server returned HTTP " + (int)resp.StatusCode + ".";
                    }

                    PushStudioPatch(w => WriteParityState(w));
                    return;
                }
            }
            catch
            {
                lock (_rcLock)
                {
                    _pairingBusy = false;
                    _pairingError = "Could not reach that server address.";
                }

                PushStudioPatch(w => WriteParityState(w));
                return;
            }
        }

        // The id hashes AbsoluteUri as validated, including any trailing slash, but BaseUrl is
        // stored without one, and later requests append to BaseUrl.
        var cfg = new DirectServerNodeConfig
        {
            Id = "dn_" + StudioParityLogic.ShortHash(validUrl.AbsoluteUri),
            Name = RoutinesCloudsParityLogic.NormalizeNodeLabel(rawName, hostFallback),
            ServerKind = "direct",
            BaseUrl = validUrl.AbsoluteUri.TrimEnd('/'),
            SmbSharePath = "",
            AddedAtUtc = DateTime.UtcNow.ToString("o"),
        };
        if (!_context.Identity.IsTest)
        {
            // The access key is stored only in the credential store, keyed by node id, never in
            // the saved node config.
            WriteGenericEntry(_context.Identity.CredentialTarget + ":dnode:" + cfg.Id, cfg.Id, accessKey);
        }

        lock (_rcLock)
        {
            _pairingBusy = false;
            _directNodes.RemoveAll(n => string.Equals(n.Id, cfg.Id, StringComparison.OrdinalIgnoreCase));
            _directNodes.Add(cfg);
            SaveDirectNodesUnlocked();
            _pairingError = "";
            _nodeActionFeedback = "Connected server " + cfg.Name + ".";
        }

        PushStudioPatch(w => WriteParityState(w));
    }

    /// <summary>
    /// Nodes held locally (direct and SMB) are removed from the local list and their stored key is
    /// deleted. Any other id is treated as a node paired through the Studio API and is deleted
    /// there, followed by a refresh.
    /// </summary>
    private async Task DisconnectManagedNodeAsync(string nodeId, string kind)
    {
        if (string.IsNullOrWhiteSpace(nodeId))
            return;

        bool isDirect;
        // A node counts as local if its id is in the list or the caller's kind says direct or smb.
        // In the second case the removal below may find nothing, but the credential deletion is
        // still attempted.
        lock (_rcLock)
            isDirect = _directNodes.Any(n => string.Equals(n.Id, nodeId, StringComparison.OrdinalIgnoreCase))
                       || string.Equals(kind, "direct", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(kind, "smb", StringComparison.OrdinalIgnoreCase);

        if (isDirect)
        {
            lock (_rcLock)
            {
                _directNodes.RemoveAll(n => string.Equals(n.Id, nodeId, StringComparison.OrdinalIgnoreCase));
                SaveDirectNodesUnlocked();
                _nodeActionFeedback = "Disconnected server.";
            }

            if (!_context.Identity.IsTest)
                Advapi32.CredDeleteW(_context.Identity.CredentialTarget + ":dnode:" + nodeId, Advapi32.CRED_TYPE_GENERIC, 0);
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        // The id is escaped so characters such as '/' stay inside a single path segment.
        var res = await _context.Engine.StudioApi
            .SendStudioJsonAsync(
                "DELETE",
                "v1/nodes/" + Uri.EscapeDataString(nodeId),
                null,
                _stop.Token)
            .ConfigureAwait(false);
        // The feedback is set before the refresh is awaited, whether or not the delete succeeded.
        lock (_rcLock)
            _nodeActionFeedback = res.IsOk ? "Disconnected paired node." : "Could not disconnect node.";
        await RefreshNodesAndDuplicatesQuietAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Dedicated mode changes nothing locally and only opens a checkout page for the chosen tier.
    /// Any other mode adds a free partition drive after validating it against the existing drives.
    /// </summary>
    private void AddCloudDriveFromPayload(System.Text.Json.JsonElement payload)
    {
        var provisioningMode = (GetStr(payload, "provisioning_mode") ?? "partition")
            .Trim().ToLowerInvariant();
        if (provisioningMode == "dedicated")
        {
            var tbCount = GetInt(payload, "dedicated_tb", 1);
            // A missing value defaults to 1 and maps to addon-1tb, 2 maps to addon-2tb, and any
            // other count such as 0 or 3 maps to pro-max.
            var tier = tbCount switch
            {
                2 => "addon-2tb",
                1 => "addon-1tb",
                _ => "pro-max",
            };
            OpenSafeHttpsUrl("https://api.cloudvault.example/v1/billing/checkout?tier=" + tier);
            const string billingNotice =
                "Opened your SolviDor account page in the browser to add storage.";
            // The same notice goes to both parity and workspace state, each under its own lock,
            // and the patch then writes both views.
            lock (_parityLock)
                _parityNotice = billingNotice;
            lock (_workspaceLock)
                _workspaceNotice = billingNotice;
            PushStudioPatch(w =>
            {
                WriteParityState(w);
                WriteWorkspaceState(w);
            });
            return;
        }

        var name = GetStr(payload, "name") ?? "";
        // Quota defaults to 250 GB, and new drives here are always added as partition drives on
        // the free plan label.
        var quota = GetDouble(payload, "quota_gb", 250d);
        CloudDriveMutationResult add;
        lock (_rcLock)
        {
            add = RoutinesCloudsParityLogic.ValidateNewCloudDrive(
                _cloudDrives, name, quota, "partition", "Free (Included)", DateTime.UtcNow);
            // Validation and insertion happen under one lock, so two concurrent adds cannot both
            // pass validation against the same list.
            if (add.Ok && add.Drive is not null)
            {
                _cloudDrives.Add(add.Drive);
                SaveCloudDrivesUnlocked();
            }
        }

        if (!add.Ok)
        {
            var notice = add.Error ?? "Could not add drive.";
            lock (_parityLock)
                _parityNotice = notice;
            lock (_workspaceLock)
                _workspaceNotice = notice;
            PushStudioPatch(w =>
            {
                WriteParityState(w);
                WriteWorkspaceState(w);
            });
            return;
        }

        // The drive's folder under the sync root is made on a best-effort basis. If creation
        // fails, the error is swallowed and the drive entry is still kept.
        if (!_context.Identity.IsTest && !string.IsNullOrWhiteSpace(_platform.SyncRootPath))
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(_platform.SyncRootPath, add.Drive!.Name));
            }
            catch
            {
            }
        }

        var notice2 = "Added SolviDor cloud drive \"" + add.Drive!.Name + "\".";
        lock (_parityLock)
            _parityNotice = notice2;
        lock (_workspaceLock)
            _workspaceNotice = notice2;
        PushStudioPatch(w =>
        {
            WriteParityState(w);
            WriteWorkspaceState(w);
        });
    }

    private void RenameCloudDriveFromPayload(string driveId, string newName)
    {
        var oldName = "";
        CloudDriveMutationResult rename;
        lock (_rcLock)
        {
            // The old name is captured before the rename call so the existing folder can be
            // located afterwards.
            var oldDrive = _cloudDrives.FirstOrDefault(d =>
                string.Equals(d.Id, driveId, StringComparison.OrdinalIgnoreCase));
            if (oldDrive is not null)
                oldName = oldDrive.Name;
            rename = RoutinesCloudsParityLogic.RenameCloudDrive(_cloudDrives, driveId, newName);
            if (rename.Ok)
                SaveCloudDrivesUnlocked();
        }

        if (!rename.Ok)
        {
            var nr = rename.Error ?? "Could not rename drive.";
            lock (_parityLock)
                _parityNotice = nr;
            lock (_workspaceLock)
                _workspaceNotice = nr;
            PushStudioPatch(w =>
            {
                WriteParityState(w);
                WriteWorkspaceState(w);
            });
            return;
        }

        if (!_context.Identity.IsTest
            && !string.IsNullOrWhiteSpace(_platform.SyncRootPath)
            && !string.IsNullOrWhiteSpace(oldName))
        {
            try
            {
                var oldPath = Path.Combine(_platform.SyncRootPath, oldName);
                var newPath = Path.Combine(_platform.SyncRootPath, rename.Drive!.Name);
                // The folder is moved only when the old one exists and the new name is free.
                // Otherwise the new folder is just ensured, so when both names already exist, both
                // folders stay as they are.
                if (Directory.Exists(oldPath) && !Directory.Exists(newPath))
                {
                    Directory.Move(oldPath, newPath);
                }
                else
                {
                    Directory.CreateDirectory(newPath);
                }
            }
            catch
            {
            }
        }

        var renamedNotice = "Renamed drive to \"" + rename.Drive!.Name + "\".";
        lock (_parityLock)
            _parityNotice = renamedNotice;
        lock (_workspaceLock)
            _workspaceNotice = renamedNotice;
        PushStudioPatch(w =>
        {
            WriteParityState(w);
            WriteWorkspaceState(w);
        });
    }

    /// <summary>
    /// Only the list entry and its saved copy are removed. No folder under the sync root is
    /// deleted, which matches the notice shown.
    /// </summary>
    private void RemoveCloudDriveFromPayload(string driveId)
    {
        CloudDriveMutationResult rm;
        lock (_rcLock)
        {
            rm = RoutinesCloudsParityLogic.RemoveCloudDrive(_cloudDrives, driveId);
            if (rm.Ok)
                SaveCloudDrivesUnlocked();
        }

        if (!rm.Ok)
        {
            var nr = rm.Error ?? "Could not remove drive.";
            lock (_parityLock)
                _parityNotice = nr;
            lock (_workspaceLock)
                _workspaceNotice = nr;
            PushStudioPatch(w =>
            {
                WriteParityState(w);
                WriteWorkspaceState(w);
            });
            return;
        }

        var removedNotice = "Removed \"" + rm.Drive!.Name + "\" from SolviDor on this PC (cloud files stay untouched).";
        lock (_parityLock)
            _parityNotice = removedNotice;
        lock (_workspaceLock)
            _workspaceNotice = removedNotice;
        PushStudioPatch(w =>
        {
            WriteParityState(w);
            WriteWorkspaceState(w);
        });
    }

    /// <summary>
    /// This does nothing in test mode, with no sync root, or for an unknown drive id.
    /// </summary>
    private void OpenCloudDriveInExplorer(string driveId)
    {
        if (_context.Identity.IsTest || string.IsNullOrWhiteSpace(_platform.SyncRootPath))
            return;

        CloudDriveItem? drive;
        lock (_rcLock)
        {
            drive = _cloudDrives.FirstOrDefault(d =>
                string.Equals(d.Id, driveId, StringComparison.OrdinalIgnoreCase));
        }

        if (drive is null)
            return;

        try
        {
            var path = Path.Combine(_platform.SyncRootPath, drive.Name);
            // The folder is created first, so Explorer always opens an existing path even if it
            // was never made or was deleted.
            Directory.CreateDirectory(path);
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            // ArgumentList passes the path as a single argument, so drive names containing spaces
            // need no quoting.
            psi.ArgumentList.Add(path);
            using (Process.Start(psi))
            {
                // fire-and-forget
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Empty or whitespace input resets the name, and SaveCanonicalDeviceDisplayName returns the
    /// name actually in effect, which is what the messages and the patch use. Local preferences are
    /// saved and the UI is patched before the server sync starts.
    /// </summary>
    private void RenameCurrentDevice(string rawDisplayName)
    {
        var trimmed = (rawDisplayName ?? "").Trim();
        var effective = SaveCanonicalDeviceDisplayName(trimmed);
        var notice = string.IsNullOrEmpty(trimmed)
            ? "Reset device name to " + effective + "."
            : "Renamed this PC to " + effective + ".";
        lock (_rcLock)
            _nodeActionFeedback = notice;
        lock (_workspaceLock)
            _workspaceNotice = "Device display name saved as " + effective + ".";
        SaveWorkspacePrefs();
        PushStudioPatch(w =>
        {
            w.WriteString("machineName", effective);
            WriteWorkspaceState(w);
            WriteParityState(w);
        });
        // The sync is not awaited: it starts background work and returns at once.
        SyncThisPcNameToServerAsync(effective);
    }

    private void SyncThisPcNameToServerAsync(string effectiveName)
    {
        if (_context.Identity.IsTest)
            return;

        // When the task finishes, both notices are overwritten with the server outcome, replacing
        // the local "saved as" message.
        _ = Task.Run(async () =>
        {
            // The PATCH body always names the node "local-workspace" together with the effective
            // display name.
            var payload = System.Text.Json.JsonSerializer.Serialize(
                new { node_id = "local-workspace", display_name = effectiveName });
            var res = await _context.Engine.StudioApi
                .SendStudioJsonAsync("PATCH", RoutinesCloudsParityLogic.ThisPcNamePath, payload, _stop.Token)
                .ConfigureAwait(false);
            var notice = res.IsOk
                ? "This PC label updated on SolviDor."
                : "PC label saved locally. Server sync: " + (res.Error ?? "unavailable");
            lock (_rcLock)
                _nodeActionFeedback = notice;
            lock (_workspaceLock)
                _workspaceNotice = notice;
            PushStudioPatch(w =>
            {
                WriteWorkspaceState(w);
                WriteParityState(w);
            });
        });
    }

    /// <summary>
    /// Input is checked first, and the action then takes one of three paths: an SMB reachability
    /// check, an HTTP call to a direct server using its stored key, or a command queued for a
    /// paired node through the Studio API.
    /// </summary>
    private async Task RunNodeRemoteActionAsync(string nodeId, string action)
    {
        if (string.IsNullOrWhiteSpace(nodeId) || !RoutinesCloudsParityLogic.IsAllowedNodeAction(action))
        {
            lock (_rcLock)
                _nodeActionFeedback = "Unsupported node action.";
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        DirectServerNodeConfig? direct;
        lock (_rcLock)
            direct = _directNodes.FirstOrDefault(n => string.Equals(n.Id, nodeId, StringComparison.OrdinalIgnoreCase));

        if (direct is not null)
        {
            if (string.Equals(direct.ServerKind, "smb", StringComparison.OrdinalIgnoreCase))
            {
                // For SMB, the action itself is ignored and only directory existence is tested. In
                // test mode this is always false, which gives the neutral "check finished"
                // message.
                var smbReachable = !_context.Identity.IsTest
                                   && !string.IsNullOrWhiteSpace(direct.SmbSharePath)
                                   && Directory.Exists(direct.SmbSharePath);
                lock (_rcLock)
                    _nodeActionFeedback = smbReachable
                        ? direct.Name + " (" + direct.SmbSharePath + ") is reachable."
                        : direct.Name + " check finished.";
                PushStudioPatch(w => WriteParityState(w));
                return;
            }

            // The key is read using the same credential target format that pairing wrote.
            var accessKey = ReadGenericEntry(
                _context.Identity.CredentialTarget + ":dnode:" + direct.Id);
            if (string.IsNullOrEmpty(accessKey))
            {
                lock (_rcLock)
                    _nodeActionFeedback = "Direct server access key missing from Credential Manager.";
                PushStudioPatch(w => WriteParityState(w));
                return;
            }

            try
            {
                var path = string.Equals(action, "status_refresh", StringComparison.OrdinalIgnoreCase)
                    ? direct.BaseUrl.TrimEnd('/') + "/status"
                    : direct.BaseUrl.TrimEnd('/') + "/commands";
                using var req = new HttpRequestMessage(
                    string.Equals(action, "status_refresh", StringComparison.OrdinalIgnoreCase)
                        ? HttpMethod.Get
                        : HttpMethod.Post,
                    path);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessKey);
                if (req.Method == HttpMethod.Post)
                {
                    // The body sent to the direct server is just {"command_type": action}, with no
                    // payload object.
                    var body = BuildJsonBody(w => w.WriteString("command_type", action));
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                using var resp = await DirectNodeHttp.SendAsync(req, _stop.Token).ConfigureAwait(false);
                // A successful doctor reports a completed health check, any other successful
                // action reports "online", and a failure includes the HTTP status number.
                lock (_rcLock)
                    _nodeActionFeedback = resp.IsSuccessStatusCode
                        ? direct.Name + ": " + (action == "doctor"
                            ? "health check completed."
                            : "online.")
                        : "Could not reach " + direct.Name + " (HTTP " + (int)resp.StatusCode + ").";
            }
            catch
            {
                lock (_rcLock)
                    _nodeActionFeedback = "Could not reach " + direct.Name + ".";
            }

            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        // Paired nodes receive the action with an empty payload object, e.g.
        // {"command_type":"doctor","payload":{}}.
        var commandBody = BuildJsonBody(w =>
        {
            w.WriteString("command_type", action);
            w.WriteStartObject("payload");
            w.WriteEndObject();
        });
        var res = await _context.Engine.StudioApi
            .SendStudioJsonAsync(
                "POST",
                "v1/nodes/" + Uri.EscapeDataString(nodeId) + "/commands",
                commandBody,
                _stop.Token)
            .ConfigureAwait(false);
        // Success here only means the command was queued or the status checked, not that the node
        // has run it. The node list is refreshed afterwards either way.
        lock (_rcLock)
            _nodeActionFeedback = res.IsOk
                ? (action == "doctor" ? "Queued health check on node." : "Node status checked.")
                : "Could not queue command on node.";
        await RefreshNodesAndDuplicatesQuietAsync().ConfigureAwait(false);
    }
}
