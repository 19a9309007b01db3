using SolviDor.Core.Api;
using Xunit;

namespace SolviDor.Tests;

public class VaultApiClientTests
{
    [Fact]
    public async Task OutcomesFollowTheServersAnswer()
    {
        using var server = new TestServer();
        server.Write("a.txt", "hello");
        server.Write("b.txt", "bravo");
        var token = server.NewToken();
        var ct = CancellationToken.None;
        using var api = new VaultApiClient(server.BaseUrl, new FixedToken(token));
        // Before a plan is set, even listing is refused as PlanRequired, and an error comes with
        // it.
        var refused = await api.ListPageAsync(null, ct);
        Assert.Equal(ApiOutcome.PlanRequired, refused.Outcome);
        Assert.NotNull(refused.Error);

        server.SetPlan();
        // Moving a.txt onto the existing b.txt is refused.
        Assert.Equal(ApiOutcome.Refused, (await api.MoveAsync("a.txt", "b.txt", ct)).Outcome);
        Assert.True((await api.DeleteAsync("a.txt", ct)).IsOk);
        // Already gone counts as done.
        Assert.True((await api.DeleteAsync("a.txt", ct)).IsOk);
        Assert.Equal(ApiOutcome.NotFound, (await api.StatAsync("a.txt", ct)).Outcome);

        using var signedOut = new VaultApiClient(server.BaseUrl, new FixedToken("not-a-token"));
        Assert.Equal(ApiOutcome.Unauthorized, (await signedOut.GetUsageAsync(ct)).Outcome);
        // Nothing is expected to answer on port 9, so the call reports Offline.
        using var nobody = new VaultApiClient("http://127.0.0.1:9", new FixedToken(token));
        Assert.Equal(ApiOutcome.Offline, (await nobody.GetUsageAsync(ct)).Outcome);
    }
}
