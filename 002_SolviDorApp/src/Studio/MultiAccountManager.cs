/*
 * Links secondary vault accounts, keeps them as a JSON list in the data folder, and stores their
 * secrets through the injected save, read and delete delegates. An account is linked either from a
 * pasted key or through a browser sign-in that uses a loopback callback and a PKCE verifier to
 * obtain a device token. Both paths end in ProvisionAndLinkAsync, which fetches storage
 * credentials and profile data and passes a candidate to AddVerifiedAccount. Every
 * read-modify-write of the list runs under one lock. Removal revokes the token, deletes the
 * secret, drops the entry and deletes the account's sync folder only if it is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows.Forms;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>
/// Manages multiple linked secondary SolviDor vault accounts:
/// storage, verification, and safe removal.
/// </summary>
internal sealed class MultiAccountManager
{
    private readonly string _linkedFile;
    private readonly string _syncRootPath;
    private readonly string _apiBase;
    /// <summary>
    /// Takes the account id, the auth value and the storage secret, and returns false when it could
    /// not store them. When null, the secrets are not stored and linking still proceeds.
    /// </summary>
    private readonly Func<string, string, string, bool> _saveEntryFn;
    private readonly Func<string, string> _readEntryFn;
    private readonly Action<string> _deleteEntryFn;
    /// <summary>
    /// Guards every load and save of the list file, so two updates in this process cannot read the
    /// same old list and overwrite each other.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Accepts 12 to 512 characters with no control characters and no whitespace. An 11-character
    /// key or a key containing a space is rejected.
    /// </summary>
    private static readonly Regex KeyInputShape = new(@"^[^\x00-\x1F\x7F\s]{12,512}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Shared by all requests; the 25-second timeout applies on top of any cancellation token
    /// passed in.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    public MultiAccountManager(
        string dataFolder,
        string syncRootPath,
        string apiBase,
        Func<string, string, string, bool> saveEntryFn,
        Func<string, string> readEntryFn,
        Action<string> deleteEntryFn)
    {
        // Creating the folder here means later writes of the list file do not fail on a missing
        // directory.
        Directory.CreateDirectory(dataFolder);
        _linkedFile = Path.Combine(dataFolder, "linked-accounts.json");
        _syncRootPath = syncRootPath ?? "";
        _apiBase = (apiBase ?? "https://api.vaultsync.example").TrimEnd('/');
        _saveEntryFn = saveEntryFn;
        _readEntryFn = readEntryFn;
        _deleteEntryFn = deleteEntryFn;
    }

    public static string SanitizeFolderName(string input) => StudioParityLogic.SanitizeFolderName(input);

    /// <summary>
    /// Reads the linked-accounts list from disk and assigns disambiguated folder names.
    /// </summary>
    public List<SecondarySolviDorAccount> LoadAccounts()
    {
        // The same lock as the save paths, so a load never sees a half-written file from this
        // process.
        lock (_lock)
        {
            try
            {
                return LoadAccountsForUpdateUnlocked();
            }
            catch
            {
                // A missing, unreadable or malformed file yields an empty list here. Saves
                // reread the file and overwrite only a malformed one.
                return new List<SecondarySolviDorAccount>();
            }
        }
    }

    /// <summary>
    /// Callers must already hold _lock.
    /// </summary>
    private List<SecondarySolviDorAccount> LoadAccountsForUpdateUnlocked()
    {
        // A read error propagates so that a save never replaces a file that could not be read.
        var list = new List<SecondarySolviDorAccount>();
        if (File.Exists(_linkedFile))
        {
            var text = File.ReadAllText(_linkedFile);
            try
            {
                // A file containing the JSON literal null also yields an empty list.
                list = JsonSerializer.Deserialize<List<SecondarySolviDorAccount>>(text) ?? new List<SecondarySolviDorAccount>();
            }
            catch (JsonException)
            {
                // malformed content is replaced by the next save
            }
        }
        // Names are assigned on every load, so each returned entry has ResolvedFolderName set even
        // when the file did not store one.
        StudioParityLogic.AssignDisambiguatedFolderNames(list);
        return list;
    }

    private void SaveAccountsUnlocked(List<SecondarySolviDorAccount> list)
    {
        // Assigning before writing gives a newly added entry its folder name, which
        // AddVerifiedAccount then uses to create the folder.
        StudioParityLogic.AssignDisambiguatedFolderNames(list);
        var json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_linkedFile, json);
    }

    /// <summary>
    /// Validates and saves a verified secondary account and stores its secrets through the credential store.
    /// Also creates the account's folder under the sync root before returning the linked account.
    /// </summary>
    public SecondarySolviDorAccount AddVerifiedAccount(SecondarySolviDorAccount candidate, string authVal, string r2Val, string primaryAccountEmail)
    {
        // Validation runs before any secret is stored, so a rejected candidate leaves the
        // credential store and the list untouched.
        StudioParityLogic.ValidateSecondaryAccountCandidate(candidate, primaryAccountEmail);

        // The secret is stored before the list is touched; if the store reports failure the method
        // throws and the list stays unchanged. A null storage secret is passed as an empty string.
        if (_saveEntryFn != null
            && !_saveEntryFn(candidate.Id, authVal, r2Val ?? ""))
        {
            throw new InvalidOperationException("Windows Credential Manager could not store the linked account entry.");
        }

        // The list is read and saved under the same lock, so concurrent updates do not interleave.
        lock (_lock)
        {
            var list = LoadAccountsForUpdateUnlocked();
            // Remove if exists so we replace it with updated info
            list.RemoveAll(a => string.Equals(a.Id, candidate.Id, StringComparison.OrdinalIgnoreCase));

            // The timestamp is reset on every call, including when an existing entry is replaced;
            // "o" gives an ISO 8601 round-trip string.
            candidate.AddedAt = DateTime.UtcNow.ToString("o");
            // Appending after the removal moves a re-linked account to the end of the list.
            list.Add(candidate);
            SaveAccountsUnlocked(list);

            try
            {
                // The folder is created only when both a sync root and a resolved folder name
                // exist.
                if (!string.IsNullOrWhiteSpace(_syncRootPath) && !string.IsNullOrWhiteSpace(candidate.ResolvedFolderName))
                {
                    Directory.CreateDirectory(Path.Combine(_syncRootPath, candidate.ResolvedFolderName));
                }
            }
            catch
            {
                // Ignore failure to create the sync root directory preemptively
            }
            return candidate;
        }
    }

    public async Task<SecondarySolviDorAccount> LinkWithDeviceTokenAsync(string rawInputKey, string customLabel, string primaryEmail, CancellationToken ct)
    {
        // The key is trimmed before the shape check, so surrounding spaces are tolerated while
        // inner whitespace still fails.
        var trimmed = (rawInputKey ?? "").Trim();
        if (!KeyInputShape.IsMatch(trimmed))
        {
            throw new ArgumentException("Enter a valid SolviDor access key.");
        }
        return await ProvisionAndLinkAsync(trimmed, customLabel, primaryEmail, ct).ConfigureAwait(false);
    }

    public async Task<SecondarySolviDorAccount> LinkWithBrowserAsync(string customLabel, string primaryEmail, Action<string>? openBrowser, CancellationToken ct)
    {
        var port = 0;
        // Binding to port 0 on loopback lets the OS pick a free port, which is read and released
        // so that HttpListener can claim it below.
        var tempListener = new TcpListener(IPAddress.Loopback, 0); // net48: TcpListener is not IDisposable; Stop() below frees it
        {
            tempListener.Start();
            port = ((IPEndPoint)tempListener.LocalEndpoint).Port;
            tempListener.Stop();
        }

        var redirectUri = $"http://127.0.0.1:{port}/callback";
        // 32 random bytes become a 43-character base64url verifier. The challenge is the base64url
        // SHA-256 of that verifier's ASCII bytes; only the challenge goes to the start call, and
        // the verifier is sent later at exchange.
        var pkceBytes = RandomNumberGenerator.GetBytes(32);
        var pkcePlain = Base64Url(pkceBytes);
        var pkceChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(pkcePlain)));

        string? reqId;
        string? authUrl;
        using (var startReq = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/v1/auth/handoff/start"))
        {
            startReq.Content = new StringContent(
                JsonSerializer.Serialize(new { code_challenge = pkceChallenge, redirect_uri = redirectUri }),
                Encoding.UTF8,
                "application/json");
            using var startRes = await Http.SendAsync(startReq, ct).ConfigureAwait(false);
            startRes.EnsureSuccessStatusCode();
            using var startJson = JsonDocument.Parse(await startRes.Content.ReadAsStringAsync().ConfigureAwait(false));
            reqId = ReadStr(startJson.RootElement, "handoff_id");
            authUrl = ReadStr(startJson.RootElement, "auth_url");
        }

        // Both the handoff id and the sign-in URL are needed: the id to check and exchange the
        // callback, the URL to open the browser.
        if (string.IsNullOrEmpty(reqId) || string.IsNullOrEmpty(authUrl))
        {
            throw new InvalidOperationException("Could not start secondary account browser sign-in.");
        }

        using (var listener = new HttpListener())
        {
            // The prefix matches the host and port of redirectUri, so the callback is delivered to
            // this listener.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The browser is opened only after the listener has started, so the callback cannot
            // arrive before anything is listening. With a null opener the method still waits for a
            // callback.
            openBrowser?.Invoke(authUrl);

            // Cancelling stops the listener, which ends the pending GetContextAsync with an
            // exception. The registration is disposed when this block exits.
            using var _ = ct.Register(() => { try { listener.Stop(); } catch { } });

            // Only the first request to reach the listener is handled.
            var ctx = await listener.GetContextAsync().ConfigureAwait(false);
            var cbVal = ctx.Request.QueryString["code"];
            var cbReq = ctx.Request.QueryString["handoff"];

            // The page is written and the response closed before the callback values are checked,
            // so the browser gets the same page whatever the check below decides.
            var html = Encoding.UTF8.GetBytes("<!doctype html><meta charset='utf-8'><body style='background:#111;color:#eee;font-family:sans-serif;padding:40px'><h2>Account linked</h2><p>You can close this tab and return to SolviDor Studio.</p></body>");
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(html, 0, html.Length).ConfigureAwait(false);
            ctx.Response.Close();

            // A code is required. The handoff value is optional, but when present it must equal
            // the started id exactly; for example, a callback with a code and no handoff passes.
            if (string.IsNullOrEmpty(cbVal) || (!string.IsNullOrEmpty(cbReq) && !string.Equals(cbReq, reqId, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("Browser sign-in callback did not match the pending link request.");
            }

            string? authVal;
            using (var exReq = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/v1/auth/handoff/exchange"))
            {
                exReq.Content = new StringContent(
                    JsonSerializer.Serialize(new { request_id = reqId, code = cbVal, code_verifier = pkcePlain }),
                    Encoding.UTF8,
                    "application/json");
                using var exRes = await Http.SendAsync(exReq, ct).ConfigureAwait(false);
                exRes.EnsureSuccessStatusCode();
                using var exJson = JsonDocument.Parse(await exRes.Content.ReadAsStringAsync().ConfigureAwait(false));
                // The issued device token becomes the auth value used for provisioning and stored
                // as the account secret.
                authVal = ReadStr(exJson.RootElement, "device_token");
            }

            if (string.IsNullOrEmpty(authVal))
            {
                throw new InvalidOperationException("Server did not issue an access key for the linked account.");
            }
            return await ProvisionAndLinkAsync(authVal, customLabel, primaryEmail, ct).ConfigureAwait(false);
        }
    }

    private async Task<SecondarySolviDorAccount> ProvisionAndLinkAsync(string authVal, string customLabel, string primaryEmail, CancellationToken ct)
    {
        // Default storage endpoint, replaced when the credentials response supplies one.
        var endpoint = $"{_apiBase}/s3";
        string? accountId = null;
        string? accessKeyId = null;
        string? r2Val = null;
        string? bucketAndPrefix = null;

        using (var credReq = new HttpRequestMessage(HttpMethod.Get, $"{_apiBase}/v1/me/credentials"))
        {
            credReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authVal);
            using var credRes = await Http.SendAsync(credReq, ct).ConfigureAwait(false);
            // 402 maps to the no-plan message; any other non-success status is reported with its
            // numeric code.
            if (credRes.StatusCode == HttpStatusCode.PaymentRequired)
            {
                throw new InvalidOperationException("That SolviDor account does not have an active plan yet.");
            }
            if (!credRes.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("SolviDor rejected that account key (" + (int)credRes.StatusCode + ").");
            }

            using var credJson = JsonDocument.Parse(await credRes.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = credJson.RootElement;
            // Snake_case keys are tried first, then camelCase.
            accountId = ReadStr(root, "account_id") ?? ReadStr(root, "accountId");
            accessKeyId = ReadStr(root, "access_key_id") ?? ReadStr(root, "accessKeyId");
            r2Val = ReadStr(root, "secret_access_key") ?? ReadStr(root, "secretAccessKey");

            var ep = ReadStr(root, "endpoint");
            if (!string.IsNullOrEmpty(ep)) endpoint = ep;

            // With no bucket, no prefix and account_id "a1", this yields
            // "solvidor-vault-prod/tenants/a1". Slashes are trimmed at both ends of each part, so
            // bucket "/b/" and prefix "/p/" give "b/p".
            var b = ReadStr(root, "bucket") ?? "solvidor-vault-prod";
            var pfx = ReadStr(root, "prefix") ?? ReadStr(root, "tenant_prefix") ?? $"tenants/{accountId}";
            bucketAndPrefix = ReadStr(root, "bucket_and_prefix") ?? $"{b.Trim('/')}/{pfx.Trim('/')}";
        }

        string? email = null;
        string? planName = null;

        // Usage data is optional: a failed status leaves email and plan name null without aborting
        // the link.
        using (var credReq = new HttpRequestMessage(HttpMethod.Get, $"{_apiBase}/v1/me/usage"))
        {
            credReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authVal);
            using var credRes = await Http.SendAsync(credReq, ct).ConfigureAwait(false);
            if (credRes.IsSuccessStatusCode)
            {
                using var usageJson = JsonDocument.Parse(await credRes.Content.ReadAsStringAsync().ConfigureAwait(false));
                var root = usageJson.RootElement;
                email = ReadStr(root, "email");
                planName = ReadStr(root, "plan_name");
            }
        }

        // Each field falls back when the server omitted it. The label is the trimmed custom label,
        // else the email, else "Linked Vault".
        var candidate = new SecondarySolviDorAccount
        {
            Id = accountId ?? $"acct_{StudioParityLogic.ShortHash(email ?? Guid.NewGuid().ToString())}",
            AccessKeyId = accessKeyId ?? $"zdk_{StudioParityLogic.ShortHash(accountId ?? "key")}",
            Endpoint = endpoint,
            BucketAndPrefix = bucketAndPrefix ?? $"solvidor-vault-prod/tenants/{accountId ?? "secondary"}",
            Email = email,
            PlanName = planName,
            Label = string.IsNullOrWhiteSpace(customLabel) ? (email ?? "Linked Vault") : customLabel.Trim()
        };

        // The storage secret may be null here; AddVerifiedAccount then stores an empty string in
        // its place.
        return AddVerifiedAccount(candidate, authVal, r2Val!, primaryEmail);
    }

    /// <summary>
    /// Revokes the stored token, deletes the credentials from secure storage and removes the entry from the linked vault list.
    /// Deletes the vault subfolder if it exists and is empty.
    /// </summary>
    public async Task RemoveAccountAsync(string accountId, CancellationToken ct)
    {
        // The token is read before the entry is deleted below, since it is needed for the revoke
        // call. Revocation is attempted only when a token was found.
        var token = _readEntryFn != null ? _readEntryFn(accountId) : null;
        if (!string.IsNullOrEmpty(token))
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/v1/me/tokens/revoke");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                // The response status is not inspected and any exception, including cancellation,
                // is swallowed, so local removal always continues.
                using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch
            {
                // ignore revoke failure
            }
        }

        // With a null delegate the stored secret is left as is.
        _deleteEntryFn?.Invoke(accountId);

        lock (_lock)
        {
            var list = LoadAccountsForUpdateUnlocked();
            // The entry is captured before removal so its folder name is still known for the
            // cleanup below.
            var acct = list.FirstOrDefault(a => string.Equals(a.Id, accountId, StringComparison.OrdinalIgnoreCase));
            list.RemoveAll(a => string.Equals(a.Id, accountId, StringComparison.OrdinalIgnoreCase));
            SaveAccountsUnlocked(list);

            // Remove the linked sync folder only when it is empty.
            if (acct != null && !string.IsNullOrWhiteSpace(_syncRootPath) && !string.IsNullOrWhiteSpace(acct.ResolvedFolderName))
            {
                var linkedRoot = Path.Combine(_syncRootPath, acct.ResolvedFolderName);
                try
                {
                    if (Directory.Exists(linkedRoot) && !Directory.EnumerateFileSystemEntries(linkedRoot).Any())
                    {
                        // Combined with the emptiness check, a non-recursive delete means a folder
                        // holding any file or subfolder is never removed.
                        Directory.Delete(linkedRoot, false);
                    }
                }
                catch
                {
                    // Ignore missing folder or locked directory failure
                }
            }
        }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string; an account_id sent as the
    /// number 42 yields null, so the caller's fallback applies.
    /// </summary>
    private static string? ReadStr(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Standard Base64 made URL-safe: padding dropped, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
