using System.Net.Http;

namespace SolviDor.App.Studio;

/// <summary>
/// The HTTP client for a paired node's own direct server (zd node serve): one shared client,
/// no cookies, no redirects (the bearer key must not follow one), a short timeout per request.
/// </summary>
internal static class DirectNodeHttp
{
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>Sends the request; the caller disposes the response.</summary>
    public static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
}
