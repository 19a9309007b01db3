using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolviDor.App.Host;

// Asks the service whether an account is connected.
// `GET /v1/me/credentials` answers 200 for a connected account and 401 for one that is not.
internal static class AccountProbe
{
    // Returns the status code of GET /v1/me/credentials, or 0 when the service could not be asked.
    public static async Task<int> StatusAsync(HttpClient http, string apiBase, string token)
    {
        try
        {
            // The whole request, headers included, gets thirty seconds; a timeout lands in the
            // catch and reads as 0, the same as no network.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var request = new HttpRequestMessage(HttpMethod.Get, apiBase.TrimEnd('/') + "/v1/me/credentials");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Only the status is wanted, so the body is never read; disposing the response
            // releases the connection.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token)
                .ConfigureAwait(false);
            return (int)response.StatusCode;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    // The connected account's email, read from GET /v1/me/usage. Null when the service could not
    // be asked or the email is not there.
    public static async Task<string?> ReadEmailAsync(HttpClient http, string apiBase, string token)
    {
        try
        {
            // Fifteen seconds cover both the headers and reading the body below.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var request = new HttpRequestMessage(HttpMethod.Get, apiBase.TrimEnd('/') + "/v1/me/usage");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request, limit.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
            using var document = JsonDocument.Parse(body);
            // An empty string counts as absent, so callers see null for both.
            if (document.RootElement.TryGetProperty("email", out var email) &&
                email.ValueKind == JsonValueKind.String && email.GetString()!.Length > 0)
                return email.GetString();
        }
        catch (Exception)
        {
        }
        return null;
    }
}
