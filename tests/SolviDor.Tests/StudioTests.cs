/*
 * Checks that studio_init posts a dashboard counting the single five-byte file written under docs
 * in the vault.
 */
using Xunit;

namespace SolviDor.Tests;

[Collection("Program")]
public class StudioTests
{
    [Fact]
    public void StudioInitPostsTheDashboardOfTheVault()
    {
        using var studio = new StudioHarness();
        studio.Server.Write("docs/a.txt", "alpha");
        studio.Send("studio_init");
        studio.WaitForPost("\"total_files\":1", "\"total_bytes\":5", "\"docs\"");
    }
}
