using System.Net.Http;
using System.Text;
using SolviDor.Core.Api;
using SolviDor.Core.Engine;
using SolviDor.Core.SignIn;
using Xunit;

namespace SolviDor.Tests;

/// <summary>The PKCE hand-off sign-in against the stand-in server, through the real loopback listener.</summary>
public class SignInTests
{
    [Fact]
    public void ChallengeMatchesTheRfc7636AppendixBVector() =>
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", Pkce.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));

    [Fact]
    public async Task BrowserHandOffEndsDoneWithAWorkingTokenStored()
    {
        using var server = new TestServer();
        server.SetPlan();
        var store = new MemoryStore();
        var browser = new FollowingBrowser();
        var flow = new SignInFlow(server.BaseUrl, store, browser, new HttpClient(), new SystemClock(), new TcpListenerFactory());

        Assert.Equal(SignInState.Done, await flow.StartAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token));
        Assert.StartsWith(flow.AllowedAddressPrefix, browser.Opened);
        Assert.Equal(SignInFlow.CompletePage, await browser.Page!);
        using var api = new VaultApiClient(server.BaseUrl, new FixedToken(store.Value!));
        Assert.True((await api.GetUsageAsync(CancellationToken.None)).IsOk, "stored token refused");
    }

    [Fact]
    public async Task AnExchangeWithAnotherVerifierIsRefusedAndNothingIsStored()
    {
        using var server = new TestServer();
        server.SetPlan();
        var store = new MemoryStore();
        // Whoever holds the code but not this flow's verifier: the exchange goes out with a fresh one.
        var http = new HttpClient(new SwapVerifier { InnerHandler = new HttpClientHandler() });
        var flow = new SignInFlow(server.BaseUrl, store, new FollowingBrowser(), http, new SystemClock(), new TcpListenerFactory());

        Assert.Equal(SignInState.NotAccepted, await flow.StartAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token));
        Assert.Null(store.Value);
    }

    /// <summary>A browser that GETs the auth address and follows its redirect to the loopback callback.</summary>
    private sealed class FollowingBrowser : IBrowserLauncher
    {
        public string? Opened;
        public Task<string>? Page;
        public bool Open(string address)
        {
            Opened = address;
            Page = Task.Run(() => new HttpClient().GetStringAsync(address));
            return true;
        }
    }

    private sealed class MemoryStore : ICredentialStore
    {
        public string? Value;
        public ReadResult Read() => Value == null ? ReadResult.NotFound() : ReadResult.Found(Value);
        public WriteResult Write(string value) { Value = value; return new WriteResult(true, 0); }
        public bool Delete() { Value = null; return true; }
    }

    private sealed class SwapVerifier : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/exchange"))
            {
                var body = System.Text.Json.Nodes.JsonNode.Parse(await request.Content!.ReadAsStringAsync())!;
                body["code_verifier"] = Pkce.NewVerifier();
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            }
            return await base.SendAsync(request, ct);
        }
    }
}
