/*
 * Runs the program in-process. It checks that --version prints 3.8.0 and that --headless without a
 * test prefix, or an invalid prefix, exits 64. It also checks that --test-icon-sheet writes four
 * non-empty PNG sets into a temp folder, which is then deleted.
 */
using Xunit;

namespace SolviDor.Tests;

[Collection("Program")]
public class StartTests
{
    [Fact]
    public void VersionTestSwitchesAndIconSheet()
    {
        using var run = new ProgramRun();
        Assert.Equal((0, "3.8.0"), (run.Run(null, "--version").Code, run.Run(null, "--version").Out.Trim()));
        var loose = run.Run(null, "--headless");
        Assert.Equal(64, loose.Code);
        Assert.Contains("--test-prefix", loose.Err);
        Assert.Equal(64, run.Run(null, "--test-prefix", "Not-Valid").Code);

        var sheet = Path.Combine(Path.GetTempPath(), run.Prefix + "-icons");
        try
        {
            Assert.Equal(0, run.Run(null, "--test-icon-sheet", sheet, "--test-prefix", run.Prefix).Code);
            foreach (var name in new[] { "dark", "light", "greyscale-dark", "greyscale-light" })
                Assert.True(new FileInfo(Path.Combine(sheet, "icon-sheet-" + name + "-set.png")).Length > 0, name);
        }
        finally
        {
            if (Directory.Exists(sheet)) Directory.Delete(sheet, true);
        }
    }
}
