using System.Text;
using SolviDor.Core.Api;
using Xunit;

namespace SolviDor.Tests;

public class VaultApiClientTests
{
    [Fact]
    public async Task FileVerbsDoRealWorkOnTheServersFolder()
    {
        using var server = new TestServer();
        server.SetPlan();
        server.Write("a.txt", "hello");
        server.Write("docs/b.txt", "abcdef");
        using var api = new VaultApiClient(server.BaseUrl, new FixedToken(server.NewToken()));
        var ct = CancellationToken.None;

        var page = await api.ListPageAsync(null, ct);
        Assert.True(page.IsOk, "list " + page.Outcome + page.Error);
        Assert.Contains(page.Value!.Entries, e => e.Path == "docs/b.txt" && e.Size == 6 && !e.IsFolder);
        Assert.Contains(page.Value.Entries, e => e.Path == "docs" && e.IsFolder);

        var range = await api.ReadRangeAsync("docs/b.txt", 2, 3, ct);
        Assert.Equal("cde", new StreamReader(range.Value!).ReadToEnd());
        var whole = await api.ReadRangeAsync("a.txt", 0, 0, ct);
        Assert.Equal("hello", new StreamReader(whole.Value!).ReadToEnd());

        var bytes = Encoding.UTF8.GetBytes("uploaded");
        var up = await api.UploadAsync("new/c.txt", new MemoryStream(bytes), bytes.Length, ct); Assert.True(up.IsOk, "up " + up.Outcome + up.Error);
        Assert.Equal("uploaded", File.ReadAllText(Path.Combine(server.Folder, "new", "c.txt")));
        Assert.Equal(8, (await api.StatAsync("new/c.txt", ct)).Value!.Size);

        var mv = await api.MoveAsync("new/c.txt", "docs/c.txt", ct); Assert.True(mv.IsOk, "mv " + mv.Outcome + mv.Error);
        Assert.True(File.Exists(Path.Combine(server.Folder, "docs", "c.txt")));
        Assert.Equal(ApiOutcome.Refused, (await api.MoveAsync("a.txt", "docs/c.txt", ct)).Outcome);

        Assert.True((await api.DeleteAsync("a.txt", ct)).IsOk);
        Assert.False(File.Exists(Path.Combine(server.Folder, "a.txt")));
        // Already gone counts as done.
        Assert.True((await api.DeleteAsync("a.txt", ct)).IsOk);
        Assert.Equal(ApiOutcome.NotFound, (await api.StatAsync("a.txt", ct)).Outcome);

        var activity = await api.PollActivityAsync(null, ct);
        Assert.Contains(activity.Value!.Events, e => e.Kind == VaultEventKind.Deleted && e.Path == "a.txt");
        var usage = await api.GetUsageAsync(ct);
        Assert.Equal("active", usage.Value!.PlanState);
        Assert.True(usage.Value.UsedBytes > 0, "used");
    }

    [Fact]
    public async Task EventStreamDeliversChangesMadeThroughTheServer()
    {
        using var server = new TestServer();
        server.SetPlan();
        using var api = new VaultApiClient(server.BaseUrl, new FixedToken(server.NewToken()));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var first = Task.Run(async () =>
        {
            await foreach (var ev in api.OpenEventsAsync(cts.Token)) return ev;
            return null;
        });
        await Task.Delay(500);
        var bytes = Encoding.UTF8.GetBytes("x");
        await api.UploadAsync("live.txt", new MemoryStream(bytes), 1, cts.Token);
        var got = await first;
        Assert.Equal(VaultEventKind.Created, got!.Kind);
        Assert.Equal("live.txt", got.Path);
    }

    [Fact]
    public async Task OutcomesFollowTheServersAnswer()
    {
        using var server = new TestServer();
        var token = server.NewToken();
        using var unpaid = new VaultApiClient(server.BaseUrl, new FixedToken(token));
        var refused = await unpaid.ListPageAsync(null, CancellationToken.None);
        Assert.Equal(ApiOutcome.PlanRequired, refused.Outcome);
        Assert.NotNull(refused.Error);

        using var signedOut = new VaultApiClient(server.BaseUrl, new FixedToken("not-a-token"));
        Assert.Equal(ApiOutcome.Unauthorized, (await signedOut.GetUsageAsync(CancellationToken.None)).Outcome);

        var licence = await unpaid.SendStudioJsonAsync("GET", "v1/license/list", null, CancellationToken.None);
        Assert.Equal(ApiOutcome.Forbidden, licence.Outcome);
        Assert.Contains("licence", licence.Value);

        using var nobody = new VaultApiClient("http://127.0.0.1:9", new FixedToken(token));
        Assert.Equal(ApiOutcome.Offline, (await nobody.GetUsageAsync(CancellationToken.None)).Outcome);
    }
}
