using System.Net.Http;
using SolviDor.Core;
using SolviDor.Core.Engine;
using SolviDor.Core.Update;

namespace SolviDor.App.Update;

/// <summary>
/// The hidden update modes. They live apart from <see cref="UpdateService"/> on purpose:
/// <c>--check-update</c> must answer without starting the service — no timer, no taskbar, no second
/// check — and <c>--verify-auto-update</c> works only under the test prefix.
/// </summary>
[AppMode("--check-update")]
internal sealed class CheckUpdateMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var feed = new ReleaseFeedClient(http, identity.ApiBase, identity.IsTest);
        // Blocking on the async call is fine here: this mode has no UI thread to deadlock.
        FeedResult result = feed.CheckAsync("3.8.0", CancellationToken.None).GetAwaiter().GetResult();
        // Only an unreachable feed is a failure; any other non-offer outcome prints "no update"
        // and exits 0.
        if (result.Outcome == FeedOutcome.Failed)
        {
            Console.Out.WriteLine("update check failed");
            return 1;
        }
        Console.Out.WriteLine(result.Outcome == FeedOutcome.Offer ? $"update available {result.Offer.Version}" : "no update");
        return 0;
    }
}

/// <summary>
/// <c>--verify-auto-update</c>: the auto-update path's own test (test-prefixed, required). Fetches the
/// feed, downloads the offered setup the way the background service does, and runs the same verifier —
/// modified by exactly one of <c>--simulate-bad-sha</c> / <c>--simulate-bad-sig</c>.
///
/// Prints <c>verifier said …</c> with the verifier's outcome, exits 1 when the verifier still said Ok,
/// and deletes its artifact. When nothing is offered it prints <c>no offer to verify</c> and exits 2.
/// </summary>
[AppMode("--verify-auto-update")]
internal sealed class VerifyAutoUpdateMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        if (!identity.IsTest)
        {
            Console.Error.WriteLine("The switch --verify-auto-update is for tests and works only together with --test-prefix.");
            return 64;
        }
        bool sha = Switches.Has(args, "--simulate-bad-sha");
        bool sig = Switches.Has(args, "--simulate-bad-sig");
        // Both or neither switch is refused: the test must alter exactly one check to know which
        // step answered.
        if (sha == sig) { Console.Error.WriteLine("Give exactly one of --simulate-bad-sha and --simulate-bad-sig."); return 64; }

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var feed = new ReleaseFeedClient(http, identity.ApiBase, true);
        FeedResult result = feed.CheckAsync("3.8.0", CancellationToken.None).GetAwaiter().GetResult();
        // An offer the feed marked with a problem is treated as no offer, exit 2, so a test can
        // tell "nothing to check" from a verifier result.
        if (result.Outcome != FeedOutcome.Offer || result.Offer.Problem != null)
        {
            Console.Out.WriteLine("no offer to verify");
            return 2;
        }

        UpdateOffer offer = result.Offer;
        string folder = UpdateMarker.UpdatesFolder(identity);
        string part = Path.Combine(folder, offer.FileName + ".part");
        string file = Path.Combine(folder, offer.FileName);
        try
        {
            var downloader = new ResumableDownloader(http, new SystemClock(), new DiskUpdateFiles());
            if (downloader.DownloadAsync(offer, part, null, CancellationToken.None).GetAwaiter().GetResult() != DownloadOutcome.Complete)
            {
                Console.Out.WriteLine("the download did not finish");
                return 2;
            }
            // The verifier is given the final name, the same place the background service's file
            // ends up.
            File.Move(part, file, overwrite: true);

            ExpectedArtifact expected = new()
            {
                Version = offer.Version,
                Size = offer.Size,
                Sha256 = sha ? new string('0', 64) : offer.Sha256,
                // "bad_signature" decodes to bytes that are not a valid signature; the fingerprint then
                // passes and the signature step answers instead — which is what the test asserts.
                Signature = sig ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("bad_signature")) : offer.Signature,
            };
            VerifyOutcome outcome = new UpdateVerifier().Verify(file, expected, new DiskUpdateFiles());
            Console.Out.WriteLine("verifier said " + outcome);
            // Inverted exit: the test passes (0) only when the verifier rejected the tampered
            // expectation.
            return outcome == VerifyOutcome.Ok ? 1 : 0;
        }
        finally
        {
            // Cleanup runs on every path, including early returns; a locked file is left rather
            // than failing the run.
            try { if (File.Exists(file)) File.Delete(file); } catch (IOException) { }
            try { if (File.Exists(part)) File.Delete(part); } catch (IOException) { }
        }
    }
}

/// <summary>
/// <c>--apply-update &lt;file&gt;</c>: installs the verified setup through <see cref="UpdateRunner.ApplyUpdate"/>.
/// </summary>
[AppMode("--apply-update")]
internal sealed class ApplyUpdateMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        string file = Switches.Value(args, "--apply-update");
        // Only a missing value is checked here; the path itself is vetted by IsRunnable inside
        // ApplyUpdate.
        if (file == null) return 64;
        return UpdateRunner.ApplyUpdate(identity, file, NullLog.Instance);
    }
}
