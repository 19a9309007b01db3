/*
 * Connects the studio to cloud storage accounts through the studio API and keeps the cached cloud
 * state that the UI shows. Each cloud action follows the same pattern. It sets a busy flag and
 * clears the error under _parityLock, then pushes a patch written by WriteParityState. It then
 * sends one request, stores the JSON reply or an error message under the lock, and pushes a second
 * patch. Sign-in opens a provider URL in the browser and polls the connection list until that
 * provider gains a connection. Item changes end by re-listing the current folder, which refreshes
 * the items, the breadcrumbs and the cached web links. Two static helpers collect installed
 * application names and flush the Windows DNS cache.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Api;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Builds one case-insensitive set from two sources: the top-level directory names in the
    /// program folders, and the DisplayName values in the uninstall registry keys. A folder named
    /// "Foo" and a registry name "FOO" therefore become a single entry. Sources that cannot be read
    /// are skipped, and an empty set is possible.
    /// </summary>
    private static HashSet<string> GetInstalledApplicationNames()
    {
        HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If two of these paths resolve to the same folder, its names are simply added again and
        // the set absorbs the duplicates.
        foreach (string programsFolder in new string[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
        })
        {
            // GetFolderPath can return an empty string when a special folder is not available on
            // the machine, so blank and missing paths are skipped.
            if (!string.IsNullOrEmpty(programsFolder) && Directory.Exists(programsFolder))
            {
                // The try covers the whole enumeration of one folder. An access error drops that
                // folder's remaining names but keeps those already added, and the other folders
                // are still scanned.
                try
                {
                    // Only immediate subdirectory names are taken; files and nested folders are
                    // ignored.
                    foreach (DirectoryInfo programDir in new DirectoryInfo(programsFolder).EnumerateDirectories())
                    {
                        set.Add(programDir.Name);
                    }
                }
                catch
                {
                }
            }
        }

        // The WOW6432Node path holds the entries of 32-bit applications on 64-bit Windows, so both
        // registry views are read.
        string[] uninstallPaths = new string[2]
        {
            "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
            "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
        };
        // Machine-wide and per-user hives are both read, giving four hive and path combinations.
        RegistryKey[] hives = new RegistryKey[2]
        {
            Registry.LocalMachine,
            Registry.CurrentUser
        };
        foreach (RegistryKey hive in hives)
        {
            foreach (string name in uninstallPaths)
            {
                try
                {
                    using RegistryKey rk = hive.OpenSubKey(name);
                    // OpenSubKey returns null when a key is absent; the WOW6432Node path under the
                    // current user is often missing. The loop then moves on to the next path.
                    if (rk == null)
                    {
                        continue;
                    }

                    string[] subKeyNames = rk.GetSubKeyNames();
                    foreach (string subKeyName in subKeyNames)
                    {
                        using RegistryKey entry = rk.OpenSubKey(subKeyName);
                        // The entry can be null if the subkey vanished after listing. Values that
                        // are not strings, and blank names, are not added.
                        if (entry?.GetValue("DisplayName") is string s && !string.IsNullOrWhiteSpace(s))
                        {
                            set.Add(s);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // The result may be empty if no folder or registry key could be read.
        return set;
    }

    /// <summary>
    /// Runs "ipconfig /flushdns" without a window and reports true only when the tool exits with
    /// code 0.
    /// </summary>
    private static bool FlushWindowsDnsCache()
    {
        try
        {
            // CreateNoWindow only takes effect when UseShellExecute is false.
            using (Process? process = Process.Start(new ProcessStartInfo("ipconfig.exe", "/flushdns")
                   {
                       CreateNoWindow = true,
                       UseShellExecute = false
                   }))
            {
                // Process.Start can return null instead of a process; that counts as a failure.
                if (process == null)
                {
                    return false;
                }

                // The wait is capped at 3 seconds and its result is not checked. If ipconfig is
                // still running, reading ExitCode throws, and the catch below turns that into
                // false.
                process.WaitForExit(3000);
                return process.ExitCode == 0;
            }
        }
        catch
        {
            // A missing executable, a start failure or a timed-out process all end here as false.
            return false;
        }
    }

    /// <summary>
    /// Fetches the provider list and then the connection list, one after the other. Each cached
    /// JSON string is replaced only by a successful, non-blank reply, so a failed request keeps the
    /// previous copy instead of blanking the UI. The patch is pushed even when both requests fail.
    /// </summary>
    private async Task RefreshCloudsAsync()
    {
        ApiResult<string> provRes = await _context!.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/clouds/providers", null, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        ApiResult<string> apiResult = await _context.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/clouds/connections", null, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        lock (this._parityLock)
        {
            if (provRes.IsOk && !string.IsNullOrWhiteSpace(provRes.Value))
            {
                this._cloudProvidersJson = provRes.Value;
            }

            if (apiResult.IsOk && !string.IsNullOrWhiteSpace(apiResult.Value))
            {
                this._cloudConnectionsJson = apiResult.Value;
            }
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
    }

    /// <summary>
    /// Runs a provider sign-in in several steps. It marks the provider as pending and asks the
    /// server for an auth URL. It opens that URL, then polls the connections for about 90 seconds
    /// until the provider's connection count rises. Every exit path clears the pending marker and
    /// pushes a patch.
    /// </summary>
    private async Task StartCloudOAuthAsync(string provider)
    {
        if (string.IsNullOrWhiteSpace(provider))
        {
            return;
        }

        // Normalises the input, so " Dropbox " becomes "dropbox". The same value is used in the
        // URL path, the messages and the connection matching.
        string cleanProv = provider.Trim().ToLowerInvariant();
        lock (this._parityLock)
        {
            // The pending marker is set and the old error is cleared before any request, so the UI
            // can show that sign-in is in progress straight away.
            this._cloudOauthPending = cleanProv;
            this._cloudError = "";
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
        // The request body is {"source":"cli"}.
        string jsonStart = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            w.WriteString("source", "cli");
        });
        ApiResult<string> apiResult = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/" + Uri.EscapeDataString(cleanProv) + "/oauth/start", jsonStart, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        if (!apiResult.IsOk || string.IsNullOrWhiteSpace(apiResult.Value))
        {
            lock (this._parityLock)
            {
                this._cloudOauthPending = "";
                this._cloudError = "Could not start " + cleanProv + " sign-in.";
            }

            PushStudioPatch(delegate(Utf8JsonWriter w)
            {
                this.WriteParityState(w);
            });
            return;
        }

        // This stays null if the reply is not valid JSON, and the check below then treats it like
        // a missing URL.
        string authUrl = null!;
        try
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(apiResult.Value);
            authUrl = GetStr(jsonDocument.RootElement, "auth_url");
        }
        catch
        {
        }

        if (string.IsNullOrWhiteSpace(authUrl) || !authUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            lock (this._parityLock)
            {
                this._cloudOauthPending = "";
                this._cloudError = "Cloud provider sign-in is not configured on the server yet.";
            }

            PushStudioPatch(delegate(Utf8JsonWriter w)
            {
                this.WriteParityState(w);
            });
            return;
        }

        // Success is detected as a rise over this baseline, taken from the cached connections
        // JSON. For example, one "dropbox" connection before and two after means the sign-in
        // finished.
        int beforeCount = CountConnectionsForProvider(this._cloudConnectionsJson, cleanProv);
        OpenSafeHttpsUrl(authUrl);
        // Makes up to 36 polls spaced 2.5 seconds apart, about 90 seconds in total. The loop also
        // stops once the service's stop token is cancelled.
        for (int i = 0; i < 36 && !_stop.IsCancellationRequested; i++)
        {
            await Task.Delay(2500, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
            ApiResult<string> connRes = await _context.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/clouds/connections", null, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
            // A failed or empty poll is retried, but it still uses up one of the 36 attempts.
            if (!connRes.IsOk || string.IsNullOrWhiteSpace(connRes.Value))
            {
                continue;
            }

            int afterCount = CountConnectionsForProvider(connRes.Value, cleanProv);
            lock (this._parityLock)
            {
                // Every successful poll refreshes the cached connections, even when the count has
                // not changed yet.
                this._cloudConnectionsJson = connRes.Value;
            }

            // Only a rise counts as success. An equal or lower count keeps polling.
            if (afterCount > beforeCount)
            {
                lock (this._parityLock)
                {
                    this._cloudOauthPending = "";
                    this._parityNotice = "Connected " + cleanProv + ".";
                }

                PushStudioPatch(delegate(Utf8JsonWriter w)
                {
                    this.WriteParityState(w);
                });
                return;
            }
        }

        // On timeout or stop, the pending marker is cleared without an error message. Any
        // connections cached while polling remain.
        lock (this._parityLock)
        {
            this._cloudOauthPending = "";
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
    }

    /// <summary>
    /// Expects a root object with a "connections" array and counts the entries whose "provider"
    /// equals the given name, ignoring case. For [{"provider":"Dropbox"},{"provider":"box"}] and
    /// "dropbox" the result is 1. Blank input, a missing or non-array property, or invalid JSON all
    /// give 0.
    /// </summary>
    private static int CountConnectionsForProvider(string? json, string provider)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return 0;
        }

        try
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(json);
            JsonElement connections;
            if (jsonDocument.RootElement.TryGetProperty("connections", out connections) && connections.ValueKind == JsonValueKind.Array)
            {
                int count = 0;
                foreach (JsonElement connection in connections.EnumerateArray())
                {
                    // An entry without a matching provider string is not counted.
                    if (string.Equals(GetStr(connection, "provider"), provider, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }

                return count;
            }
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// The result of the DELETE is ignored. The refresh runs regardless, so the shown list reflects
    /// whatever the server now reports.
    /// </summary>
    private async Task DisconnectCloudAsync(string connId)
    {
        if (!string.IsNullOrWhiteSpace(connId))
        {
            await _context!.Engine.StudioApi.SendStudioJsonAsync("DELETE", "v1/clouds/connections/" + Uri.EscapeDataString(connId), null, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
            await this.RefreshCloudsAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Resets all browsing state for the chosen connection. It clears the scan, the open document
    /// and the error, starts the trail at a single root crumb, then lists the root.
    /// </summary>
    private async Task OpenCloudExplorerAsync(string connId, string provider, string title)
    {
        if (string.IsNullOrWhiteSpace(connId))
        {
            return;
        }

        lock (this._parityLock)
        {
            this._cloudActiveConnId = connId;
            this._cloudActiveProvider = provider ?? "";
            // The title falls back first to the provider and then to "Cloud" when a value is null.
            this._cloudActiveTitle = title ?? provider ?? "Cloud";
            this._cloudCurrentFolderId = "root";
            this._cloudBreadcrumbs = new List<Tuple<string, string>>
            {
                Tuple.Create("root", "Root")
            };
            this._cloudScanJson = null;
            this._cloudOpenDocJson = null;
            this._cloudError = "";
        }

        // crumbIndex 0 keeps only the root crumb that was just created.
        await ListCloudFolderAsync(connId, "root", null, 0).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Lists one folder and updates the breadcrumb trail. An in-range crumbIndex goes back along
    /// the trail: with [root, A, B], index 1 leaves [root, A]. Otherwise a named folder not yet in
    /// the trail is appended. Index -1 with no name re-lists the current folder and leaves the
    /// trail unchanged.
    /// </summary>
    private async Task ListCloudFolderAsync(string connId, string folderId, string? folderName, int crumbIndex)
    {
        if (string.IsNullOrWhiteSpace(connId))
        {
            return;
        }

        lock (this._parityLock)
        {
            this._cloudBusy = true;
            this._cloudError = "";
            // A blank folder id falls back to "root".
            this._cloudCurrentFolderId = (string.IsNullOrWhiteSpace(folderId) ? "root" : folderId);
            if (crumbIndex >= 0 && crumbIndex < this._cloudBreadcrumbs.Count)
            {
                this._cloudBreadcrumbs = this._cloudBreadcrumbs.Take(crumbIndex + 1).ToList();
            }
            else if (!string.IsNullOrWhiteSpace(folderName) && this._cloudBreadcrumbs.All((Tuple<string, string> c) => c.Item1 != this._cloudCurrentFolderId))
            {
                this._cloudBreadcrumbs.Add(Tuple.Create(this._cloudCurrentFolderId, folderName));
            }
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
        // The listing is capped at 100 items per request.
        string q = "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/list?folder_id=" + Uri.EscapeDataString(this._cloudCurrentFolderId) + "&limit=100";
        ApiResult<string> itemsRes = await _context!.Engine.StudioApi.SendStudioJsonAsync("GET", q, null, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        lock (this._parityLock)
        {
            this._cloudBusy = false;
            // On failure the previous items JSON stays in place and only the error is set.
            if (itemsRes.IsOk && !string.IsNullOrWhiteSpace(itemsRes.Value))
            {
                this._cloudItemsJson = itemsRes.Value;
                // This runs inside the lock, so the web-link cache is written under the same
                // _parityLock that OpenCachedCloudWebUrl reads it under.
                this.CacheCloudWebUrls(itemsRes.Value);
            }
            else
            {
                this._cloudError = "Could not load cloud folder.";
            }
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
    }

    /// <summary>
    /// Searches within a connection and puts the matches into the same items JSON that folder
    /// listings use. A blank or whitespace query falls back to re-listing the current folder with
    /// the trail unchanged.
    /// </summary>
    private async Task SearchCloudConnectionAsync(string connId, string query)
    {
        if (string.IsNullOrWhiteSpace(connId))
        {
            return;
        }

        string q = (query ?? "").Trim();
        if (string.IsNullOrEmpty(q))
        {
            await this.ListCloudFolderAsync(connId, this._cloudCurrentFolderId, null, -1).ConfigureAwait(continueOnCapturedContext: false);
            return;
        }

        lock (this._parityLock)
        {
            this._cloudBusy = true;
            this._cloudError = "";
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
        // Search results are capped at 50, half the folder-listing limit.
        string path = "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/search?q=" + Uri.EscapeDataString(q) + "&limit=50";
        ApiResult<string> apiResult = await _context!.Engine.StudioApi.SendStudioJsonAsync("GET", path, null, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        lock (this._parityLock)
        {
            this._cloudBusy = false;
            if (apiResult.IsOk && !string.IsNullOrWhiteSpace(apiResult.Value))
            {
                this._cloudItemsJson = apiResult.Value;
                this.CacheCloudWebUrls(apiResult.Value);
            }
            else
            {
                this._cloudError = "Cloud search failed.";
            }
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
    }

    /// <summary>
    /// Asks the server to scan from a folder, with a blank id meaning root. Limits of 500 items and
    /// 4 levels are sent. The reply is stored separately as scan JSON, and the item list is left
    /// untouched.
    /// </summary>
    private async Task ScanCloudStorageAsync(string connId, string folderId)
    {
        if (string.IsNullOrWhiteSpace(connId))
        {
            return;
        }

        lock (this._parityLock)
        {
            this._cloudBusy = true;
            this._cloudError = "";
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
        string jsonScan = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            w.WriteString("folder_id", string.IsNullOrWhiteSpace(folderId) ? "root" : folderId);
            w.WriteNumber("max_items", 500L);
            w.WriteNumber("max_depth", 4L);
        });
        ApiResult<string> apiResult = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/scan", jsonScan, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        lock (this._parityLock)
        {
            this._cloudBusy = false;
            if (apiResult.IsOk && !string.IsNullOrWhiteSpace(apiResult.Value))
            {
                this._cloudScanJson = apiResult.Value;
            }
            else
            {
                this._cloudError = "Cloud storage scan did not complete.";
            }
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
    }

    /// <summary>
    /// Both ids are required. A successful reply becomes the open document; on failure the
    /// previously open document stays and the error is set.
    /// </summary>
    private async Task ReadCloudDocumentAsync(string connId, string itemId)
    {
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        lock (this._parityLock)
        {
            this._cloudBusy = true;
            this._cloudError = "";
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
        string path = "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/read?item_id=" + Uri.EscapeDataString(itemId);
        ApiResult<string> apiResult = await _context!.Engine.StudioApi.SendStudioJsonAsync("GET", path, null, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        lock (this._parityLock)
        {
            this._cloudBusy = false;
            if (apiResult.IsOk && !string.IsNullOrWhiteSpace(apiResult.Value))
            {
                this._cloudOpenDocJson = apiResult.Value;
            }
            else
            {
                this._cloudError = "Could not read cloud document.";
            }
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
    }

    /// <summary>
    /// Saves a markdown document. Without an item_id the mode is "create"; with one it is "update".
    /// Missing fields default to the current folder, "Untitled.md" and empty content. For example,
    /// {"name":"Notes.md","content":"x"} creates Notes.md in the current folder.
    /// </summary>
    private async Task WriteCloudDocumentAsync(JsonElement payload)
    {
        // The connection comes from the payload, else from the active explorer connection.
        string? connId = GetStr(payload, "connection_id") ?? this._cloudActiveConnId;
        if (string.IsNullOrWhiteSpace(connId))
        {
            return;
        }

        string jsonWrite = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            string itemId = GetStr(payload, "item_id");
            if (!string.IsNullOrEmpty(itemId))
            {
                w.WriteString("item_id", itemId);
            }

            w.WriteString("parent_id", GetStr(payload, "parent_id") ?? this._cloudCurrentFolderId);
            w.WriteString("name", GetStr(payload, "name") ?? "Untitled.md");
            w.WriteString("content", GetStr(payload, "content") ?? "");
            w.WriteString("content_type", "text/markdown");
            w.WriteString("mode", string.IsNullOrEmpty(itemId) ? "create" : "update");
        });
        lock (this._parityLock)
        {
            this._cloudBusy = true;
            this._cloudError = "";
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
        ApiResult<string> saveRes = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/write", jsonWrite, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        lock (this._parityLock)
        {
            this._cloudBusy = false;
            // Only a successful save closes the open document; after a failure it stays open.
            if (saveRes.IsOk)
            {
                this._cloudOpenDocJson = null;
            }
        }

        // The refresh clears the error, so a failure is reported after it.
        await this.ListCloudFolderAsync(connId, this._cloudCurrentFolderId, null, -1).ConfigureAwait(continueOnCapturedContext: false);
        // The save outcome was captured before the refresh, so this reports the write result
        // rather than the listing result.
        if (!saveRes.IsOk)
        {
            lock (this._parityLock)
            {
                this._cloudError = "Could not save cloud document.";
            }

            PushStudioPatch(delegate(Utf8JsonWriter w)
            {
                this.WriteParityState(w);
            });
        }
    }

    /// <summary>
    /// Creates a folder under the given parent, or under the current folder by default. The name is
    /// trimmed and must not be empty. The server's reply is ignored, and the folder is re-listed
    /// either way.
    /// </summary>
    private async Task CreateCloudFolderAsync(JsonElement payload)
    {
        string? connId = GetStr(payload, "connection_id") ?? this._cloudActiveConnId;
        string name = (GetStr(payload, "name") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrEmpty(name))
        {
            return;
        }

        string json = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            w.WriteString("parent_id", GetStr(payload, "parent_id") ?? this._cloudCurrentFolderId);
            w.WriteString("name", name);
        });
        await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/folder", json, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        await this.ListCloudFolderAsync(connId, this._cloudCurrentFolderId, null, -1).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Renames an item to the trimmed new name. It needs a connection, an item id and a non-empty
    /// name, and re-lists the current folder whatever the outcome.
    /// </summary>
    private async Task RenameCloudItemAsync(JsonElement payload)
    {
        string? connId = GetStr(payload, "connection_id") ?? this._cloudActiveConnId;
        string? itemId = GetStr(payload, "item_id");
        string newName = (GetStr(payload, "new_name") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrWhiteSpace(itemId) || string.IsNullOrEmpty(newName))
        {
            return;
        }

        string json = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            w.WriteString("item_id", itemId);
            w.WriteString("new_name", newName);
        });
        await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/rename", json, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        await this.ListCloudFolderAsync(connId, this._cloudCurrentFolderId, null, -1).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Moves an item into a destination folder. copy_and_archive defaults to false when the payload
    /// omits it. The result is ignored and the current folder is re-listed.
    /// </summary>
    private async Task MoveCloudItemAsync(JsonElement payload)
    {
        string? connId = GetStr(payload, "connection_id") ?? this._cloudActiveConnId;
        string? itemId = GetStr(payload, "item_id");
        string? destId = GetStr(payload, "destination_folder_id");
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(destId))
        {
            return;
        }

        string json = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            w.WriteString("item_id", itemId);
            w.WriteString("destination_folder_id", destId);
            w.WriteBoolean("copy_and_archive", GetBool(payload, "copy_and_archive", fallback: false));
        });
        await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/move", json, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        await this.ListCloudFolderAsync(connId, this._cloudCurrentFolderId, null, -1).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Deletes an item with "permanent" always sent as false. The result is ignored and the folder
    /// is re-listed.
    /// </summary>
    private async Task DeleteCloudItemAsync(JsonElement payload)
    {
        string? connId = GetStr(payload, "connection_id") ?? this._cloudActiveConnId;
        string? itemId = GetStr(payload, "item_id");
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        string json = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            w.WriteString("item_id", itemId);
            w.WriteBoolean("permanent", false);
        });
        await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/delete", json, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        await this.ListCloudFolderAsync(connId, this._cloudCurrentFolderId, null, -1).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Copies a cloud item into the primary drive. The default target path is "Imported/" plus the
    /// active provider, such as "Imported/dropbox". The vault is force-reloaded whether or not the
    /// import succeeded, and the final patch comes after that reload.
    /// </summary>
    private async Task ImportCloudItemAsync(JsonElement payload)
    {
        string? connId = GetStr(payload, "connection_id") ?? this._cloudActiveConnId;
        string? itemId = GetStr(payload, "item_id");
        string targetPath = GetStr(payload, "target_path") ?? ("Imported/" + (this._cloudActiveProvider ?? "Cloud"));
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        lock (this._parityLock)
        {
            this._cloudBusy = true;
            this._cloudError = "";
        }

        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
        string json = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            w.WriteString("item_id", itemId);
            w.WriteString("target_drive_id", "primary");
            w.WriteString("target_path", targetPath);
        });
        ApiResult<string> apiResult = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/import", json, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        lock (this._parityLock)
        {
            this._cloudBusy = false;
            if (apiResult.IsOk)
            {
                this._parityNotice = "Imported item into SolviDor.";
            }
            else
            {
                this._cloudError = "Import into SolviDor failed.";
            }
        }

        // The reload runs even after a failed import, and the patch below carries the notice or
        // error set above.
        await this.EnsureVaultLoadedAsync(force: true).ConfigureAwait(continueOnCapturedContext: false);
        PushStudioPatch(delegate(Utf8JsonWriter w)
        {
            this.WriteParityState(w);
        });
    }

    /// <summary>
    /// Sends a file from the primary drive to the cloud, into the given parent or the current
    /// folder. A name is sent only when one is supplied. The trimmed source path must not be empty.
    /// </summary>
    private async Task ExportVaultItemToCloudAsync(JsonElement payload)
    {
        string? connId = GetStr(payload, "connection_id") ?? this._cloudActiveConnId;
        string sourcePath = (GetStr(payload, "source_path") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrEmpty(sourcePath))
        {
            return;
        }

        string json = BuildJsonBody(delegate(Utf8JsonWriter w)
        {
            w.WriteString("source_drive_id", "primary");
            w.WriteString("source_path", sourcePath);
            w.WriteString("parent_id", GetStr(payload, "parent_id") ?? this._cloudCurrentFolderId);
            string name = GetStr(payload, "name");
            if (!string.IsNullOrEmpty(name))
            {
                w.WriteString("name", name);
            }
        });
        ApiResult<string> apiResult = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/export", json, _stop.Token).ConfigureAwait(continueOnCapturedContext: false);
        lock (this._parityLock)
        {
            if (apiResult.IsOk)
            {
                // The notice names the active explorer title, or "cloud" when no title is set.
                this._parityNotice = "Exported vault file to " + (this._cloudActiveTitle ?? "cloud") + ".";
            }
        }

        // The refresh clears the error, so a failure is reported after it.
        await this.ListCloudFolderAsync(connId, this._cloudCurrentFolderId, null, -1).ConfigureAwait(continueOnCapturedContext: false);
        if (!apiResult.IsOk)
        {
            lock (this._parityLock)
            {
                this._cloudError = "Export to cloud failed.";
            }

            PushStudioPatch(delegate(Utf8JsonWriter w)
            {
                this.WriteParityState(w);
            });
        }
    }

    /// <summary>
    /// Records the web link of each listed item by its id, accepting only https links. Entries
    /// build up across listings, and a later listing overwrites the link for the same id. Invalid
    /// JSON or a missing "items" array leaves the cache as it was. Callers here hold _parityLock.
    /// </summary>
    private void CacheCloudWebUrls(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        try
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(json);
            if (!jsonDocument.RootElement.TryGetProperty("items", out var element) || element.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (JsonElement item in element.EnumerateArray())
            {
                string? id = GetStr(item, "id");
                string? url = GetStr(item, "web_url");
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(url) && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    this._cloudWebUrls[id] = url;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens the cached web link for an item. The lookup happens under the lock and the browser is
    /// opened outside it. An unknown or blank id does nothing.
    /// </summary>
    private void OpenCachedCloudWebUrl(string? itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        string url;
        lock (this._parityLock)
        {
            if (!this._cloudWebUrls.TryGetValue(itemId, out url!))
            {
                return;
            }
        }

        OpenSafeHttpsUrl(url);
    }
}
