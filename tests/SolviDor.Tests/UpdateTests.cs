/*
 * Checks the update path with real parts for download, disk files and verification around a fake
 * feed and a runner that only records. One test offers an installer whose stated hash cannot
 * match, and expects the coordinator to stop at the checks, delete the download and never hand the
 * file to the runner. The other calls the verifier directly on a temporary file with the right
 * hash but a wrong size or an unusable signature.
 */
using System.Net.Http;
using SolviDor.App.Update;
using SolviDor.Core;
using SolviDor.Core.Engine;
using SolviDor.Core.Update;
using Xunit;

namespace SolviDor.Tests;

/// <summary>A downloaded installer runs only when it matches the offer.</summary>
public class UpdateTests
{
    private const string Name = "SolviDor-Windows-Setup-9.0.0.exe";

    [Fact]
    public async Task ADownloadWhoseHashDiffersFailsChecksIsDeletedAndNeverRuns()
    {
        using var server = new TestServer();
        // The server serves files from ".releases" at "/download/"; "installer bytes" is 15 bytes,
        // matching the offer's Size.
        server.Write(".releases/" + Name, "installer bytes");
        var folder = Path.Combine(Path.GetTempPath(), "zd-updates-" + Guid.NewGuid().ToString("N"));
        // The size matches, but a hash of 64 'a' characters cannot match the file, so the download
        // must fail on its hash.
        var offer = new UpdateOffer
        {
            Version = "9.0.0", FileName = Name, Url = server.BaseUrl + "/download/" + Name, Size = 15,
            Sha256 = new string('a', 64), Signature = "MEUCIQ==",
        };
        var runner = new RecordingRunner();
        var files = new DiskUpdateFiles();
        var clock = new SystemClock();
        // The current version "3.8.0" is below the offered "9.0.0", so a manual check reports an
        // update as available.
        var coordinator = new UpdateCoordinator(new OneOffer(offer), new ResumableDownloader(new HttpClient(), clock, files),
            new UpdateVerifier(), runner, files, clock, NullLog.Instance, "3.8.0", folder, null);

        await coordinator.CheckAsync(CancellationToken.None, manual: true);
        Assert.Equal("available", coordinator.Snapshot.State);
        await coordinator.InstallNowAsync(CancellationToken.None);

        Assert.Equal("failed_checks", coordinator.Snapshot.State);
        Assert.Equal("bad_hash", coordinator.LastFailure);
        Assert.Empty(runner.Ran);
        // The failed download must not remain in the update folder.
        Assert.Empty(Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void VerifierRefusesAWrongSizeAndASignatureTheReleaseKeyDidNotMake()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "installer bytes");
        string sha;
        using (var s = System.Security.Cryptography.SHA256.Create())
            sha = BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
        var verifier = new UpdateVerifier();
        VerifyOutcome Check(long size, string signature) => verifier.Verify(file,
            new ExpectedArtifact { Version = "9.0.0", Size = size, Sha256 = sha.ToUpperInvariant(), Signature = signature }, new DiskUpdateFiles());
        try
        {
            // The file is 15 bytes, so 16 fails on size.
            Assert.Equal(VerifyOutcome.BadSize, Check(16, "MEUCIQ=="));
            // A blank signature and text that is not base64 both count as a bad signature.
            Assert.Equal(VerifyOutcome.BadSignature, Check(15, " "));
            Assert.Equal(VerifyOutcome.BadSignature, Check(15, "not base64!"));
            // A well-formed DER signature that the release key did not make.
            var der = new byte[] { 0x30, 0x44, 0x02, 0x20 }.Concat(Enumerable.Repeat((byte)0x11, 32))
                .Concat(new byte[] { 0x02, 0x20 }).Concat(Enumerable.Repeat((byte)0x22, 32)).ToArray();
            Assert.Equal(VerifyOutcome.BadSignature, Check(15, Convert.ToBase64String(der)));
        }
        finally { File.Delete(file); }
    }

    private sealed class OneOffer(UpdateOffer offer) : IUpdateFeed
    {
        /// <summary>
        /// Every check returns the same offer, whatever the current version.
        /// </summary>
        public Task<FeedResult> CheckAsync(string currentVersion, CancellationToken ct) =>
            Task.FromResult(new FeedResult { Outcome = FeedOutcome.Offer, Offer = offer });
    }

    private sealed class RecordingRunner : IUpdateRunner
    {
        public readonly List<string> Ran = new();
        /// <summary>
        /// Only records the path it was given and runs nothing, so the test can assert that no
        /// installer ran.
        /// </summary>
        public UpdateRunResult Run(string verifiedFilePath) { Ran.Add(verifiedFilePath); return new UpdateRunResult(); }
    }
}
