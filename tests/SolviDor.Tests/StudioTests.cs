using Xunit;

namespace SolviDor.Tests;

[Collection("Program")]
public class StudioTests
{
    [Fact]
    public void StudioInitPostsTheDashboard()
    {
        using var studio = new StudioHarness();
        studio.Server.Write("docs/a.txt", "alpha");
        studio.Send("studio_init");
        studio.WaitForPost("studio_state");
    }
}
