/*
 * Exercises the Studio's care features through StudioHarness: routines and their review queue,
 * timed watch-folder deletion, checkup and junk cleaning, Space Lens, installed apps, and media
 * OCR and transcription. Each test builds its own input on disk, in the registry or in the
 * environment. It then sends commands and checks both the patches posted to the page and the files
 * that result, and removes what it made in a finally block. NewFolder gives a unique temp folder,
 * Sparse makes a large file quickly, and WriteWav writes a short PCM file for the transcription
 * tests.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SolviDor.App.Media;
using Xunit;

namespace SolviDor.Tests;

/// <summary>Routines, timed deletions, checkup and Smart Care, Space Lens, installed apps and local media, through the Studio's dispatch.</summary>
[Collection("Program")]
public class StudioCareTests
{
    private static string NewFolder()
    {
        // Eight hex characters of a new GUID keep the folders of separate runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "sdcare-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void Sparse(string path, long length)
    {
        // The parent folder is created first, because File.Create does not create it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var f = File.Create(path);
        // SetLength gives the file its size without writing any data, so files of many megabytes
        // take almost no time to make.
        f.SetLength(length);
    }

    [Fact]
    public void SavedRoutineStagesAnOldFileForReviewAndApprovalMovesItIntoTheVault()
    {
        using var h = new StudioHarness();
        // The folder is named as the destination, so the file keeps its path below that folder.
        var source = Directory.CreateDirectory(Path.Combine(NewFolder(), "footage")).FullName;
        try
        {
            var clip = Path.Combine(source, "clip.mp4");
            // 15,500,000 bytes, later reported as 14.8 MB: 15,500,000 / 1,048,576 ≈ 14.78.
            Sparse(clip, 15_500_000);
            // Three days old, past min_age_days 1, while fresh.mp4 keeps the current time and must
            // be left where it is.
            File.SetLastWriteTimeUtc(clip, DateTime.UtcNow.AddDays(-3));
            File.WriteAllText(Path.Combine(source, "fresh.mp4"), "new");
            h.Send("save_routine_full", new
            {
                name = "Offload footage", kind = "cold_footage_offload", trigger = "manual", source_paths = new[] { source },
                destination_subfolder = "Footage", min_age_days = 1, auto_execute_deterministic = false, enabled = true,
            });
            // The routine id is read from the posted list, from the entry that has this name right
            // after it.
            var id = Regex.Match(h.WaitForPost("Offload footage"), "\"id\":\"(rtn_[0-9a-f]+)\",\"name\":\"Offload footage\"").Groups[1].Value;
            Assert.NotEmpty(id);

            // Without auto-execution the run only stages the old file for review.
            h.Send("run_routine_full", new { id });
            var staged = h.WaitForPost("\"reviewQueue\":[{", "\"routine_id\":\"" + id + "\"");
            // The staged item carries the full source path, the move_to_vault action and the
            // subfolder, and the file has not moved yet.
            Assert.Contains("\"source_path\":\"" + clip + "\",\"action_kind\":\"move_to_vault\",\"destination_subfolder\":\"Footage\"", staged);
            Assert.DoesNotContain("fresh.mp4", staged);
            Assert.True(File.Exists(clip));

            // Approval takes the review batch id, which is the first id in the reviewQueue array.
            h.Send("approve_review_batch", new { id = Regex.Match(staged, "\"reviewQueue\":\\[\\{\"id\":\"([^\"]+)\"").Groups[1].Value });
            var moved = Path.Combine(h.Server.Folder, "Footage", "clip.mp4");
            // The file must arrive in Footage in the vault at full size and leave the source; the
            // wait is 60 seconds rather than the default 30.
            Assert.True(StudioHarness.Eventually(() => File.Exists(moved) && new FileInfo(moved).Length == 15_500_000 && !File.Exists(clip), 60),
                "the approval did not move clip.mp4; last: " + h.Posted.LastOrDefault());
            Assert.True(File.Exists(Path.Combine(source, "fresh.mp4")));
            // Afterwards the queue is empty and the summary counts one move and nothing recycled.
            h.WaitForPost("\"reviewQueue\":[]", "Recycled 0 and moved 1 item(s) (14.8 MB).");
        }
        finally { Directory.Delete(Path.GetDirectoryName(source)!, true); }
    }

    [Fact]
    public void WatchFolderTimerArmsExtendsAndDisarms()
    {
        using var h = new StudioHarness();
        var watched = NewFolder();
        try
        {
            // The armed rule is kept in routines.json in the Studio data folder, and the test
            // reads that file directly.
            var routinesFile = Path.Combine(h.Run.Identity.DataFolder, "studio", "routines.json");
            h.Send("arm_watch_folder", new { path = watched, hours = 2, mode = "trash" });
            var armed = h.WaitForPost("\"watchFolders\":[{", "\"watch_hours\":2");
            var id = Regex.Match(armed, "\"watchFolders\":\\[\\{\"id\":\"(burn_[0-9a-f]+)\"").Groups[1].Value;
            Assert.Contains(id, File.ReadAllText(routinesFile));

            // The first fire time is captured before extending, as a round-trip date string.
            var firstFire = Regex.Match(File.ReadAllText(routinesFile), "\"FireAtUtc\": \"([^\"]+)\"").Groups[1].Value;
            h.Send("extend_detonation", new { id, hours = 5 });
            h.WaitForPost("\"status_note\":\"Extended\"");
            var fire = DateTime.Parse(Regex.Match(File.ReadAllText(routinesFile), "\"FireAtUtc\": \"([^\"]+)\"").Groups[1].Value, null, System.Globalization.DateTimeStyles.RoundtripKind);
            // Extending by 5 hours must move the fire time 5 hours past the first one, compared to
            // 3 decimal places.
            Assert.Equal(5, (fire - DateTime.Parse(firstFire, null, System.Globalization.DateTimeStyles.RoundtripKind)).TotalHours, 3);

            h.Send("disarm_detonation", new { id });
            // Disarming must remove the rule's id from the file.
            Assert.True(StudioHarness.Eventually(() => !File.ReadAllText(routinesFile).Contains(id)), "the rule stayed armed");

            // A system folder or the SolviDor folder itself is never watched.
            h.Send("arm_watch_folder", new { path = h.Run.Identity.SyncRootFolder, hours = 2 });
            h.WaitForPost("Choose an existing folder outside system folders");
            // The refused request must leave the watched temp folder alone.
            Assert.True(Directory.Exists(watched));
        }
        finally { Directory.Delete(watched, true); }
    }

    [Fact]
    public void CheckupFindsACacheAndSmartCareMovesItToTheTrash()
    {
        // App data and the trash are this test's own folder (XDG_DATA_HOME), so the real ones stay untouched.
        var data = NewFolder();
        // The previous value is put back in finally, so later tests see the environment as it was.
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            using var h = new StudioHarness();
            // 21 MiB (21 << 20 = 22,020,096 bytes) inside an npm cache layout under the test's
            // data folder.
            Sparse(Path.Combine(data, "npm-cache", "_cacache", "blob"), 21L << 20);
            h.Send("flush_dns_now");
            h.WaitForPost("Flushed Windows DNS resolver cache.");
            h.Send("run_checkup");
            var report = h.WaitForPost("\"checkup\":{", "\"id\":\"junk_npm_cache\"");
            // The junk item points at the whole npm-cache folder, not at the blob inside it.
            Assert.Contains("\"item_path\":\"" + Path.Combine(data, "npm-cache") + "\"", report);

            h.Send("clean_junk_items", new { item_ids = new[] { "junk_npm_cache" } });
            // The trash follows the freedesktop layout: contents go under Trash/files with their
            // relative path, and a .trashinfo file under Trash/info records the original Path.
            var trashed = Path.Combine(data, "Trash", "files", "npm-cache", "_cacache", "blob");
            Assert.True(StudioHarness.Eventually(() => File.Exists(trashed) && !Directory.Exists(Path.Combine(data, "npm-cache"))), "the cache did not go to the trash");
            Assert.Contains("Path=" + Path.Combine(data, "npm-cache"), File.ReadAllText(Path.Combine(data, "Trash", "info", "npm-cache.trashinfo")));
            // The checkup runs again after the clean-up and no longer lists the cache.
            Assert.True(StudioHarness.Eventually(() => h.Posted.Last(m => m.Contains("\"checkup\":")) is var last && !last.Contains("junk_npm_cache") && last.Contains("\"checkup\":{")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public void SpaceLensMapsAFolder()
    {
        using var h = new StudioHarness();
        var dir = NewFolder();
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "big.bin"), new byte[3000]);
            Directory.CreateDirectory(Path.Combine(dir, "sub", "deeper"));
            File.WriteAllBytes(Path.Combine(dir, "sub", "a.txt"), new byte[500]);
            File.WriteAllBytes(Path.Combine(dir, "sub", "deeper", "b.txt"), new byte[700]);
            File.WriteAllBytes(Path.Combine(dir, "empty.txt"), []);
            h.Send("scan_space_lens", new { scope_id = "home", target_path = dir });
            var lens = h.WaitForPost("\"spaceLens\":{", "\"current_path\":\"" + dir + "\"");
            // 4200 is 3000 + 500 + 700; the two items are big.bin and sub, because the empty file
            // is left out of the listing.
            Assert.Contains("\"total_bytes\":4200,\"total_items\":2", lens);
            Assert.Contains("\"name\":\"big.bin\",\"item_path\":\"" + Path.Combine(dir, "big.bin") + "\",\"size_bytes\":3000,\"is_dir\":false", lens);
            // A folder's size sums its whole subtree: 500 in sub plus 700 in deeper gives 1200.
            Assert.Contains("\"name\":\"sub\",\"item_path\":\"" + Path.Combine(dir, "sub") + "\",\"size_bytes\":1200,\"is_dir\":true", lens);
            Assert.DoesNotContain("empty.txt", lens);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AUsersOwnFolderUnderTheProfileIsNeverTrashedNorCalledACache()
    {
        using var h = new StudioHarness();
        // A user's own folder under the profile, with a "code" folder in it.
        var mine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "sdcare-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            var code = Directory.CreateDirectory(Path.Combine(mine, "code")).FullName;
            File.WriteAllText(Path.Combine(code, "main.c"), "int main;");
            // The checkup runs again after the clean-up, done or refused.
            var before = h.Posted.Count;
            h.Send("trash_orphan_leftover", new { path = mine });
            // Only patches posted after the request count, so an earlier checkup cannot satisfy
            // the wait.
            Assert.True(StudioHarness.Eventually(() => h.Posted.Skip(before).Any(m => m.Contains("\"checkup\":{"))), "no checkup followed");
            // The code folder must still exist after the leftover clean-up.
            Assert.True(Directory.Exists(code), "the user's folder went to the trash");

            h.Send("scan_space_lens", new { scope_id = "home", target_path = mine });
            var lens = h.WaitForPost("\"spaceLens\":{", "\"current_path\":\"" + mine + "\"");
            // size_bytes 9 is the length of "int main;", and the folder is listed as a plain
            // folder, not as a cache.
            Assert.Contains("\"name\":\"code\",\"item_path\":\"" + code + "\",\"size_bytes\":9,\"is_dir\":true,\"is_cloud_stub\":false,\"category\":\"folder\"", lens);
        }
        finally { if (Directory.Exists(mine)) Directory.Delete(mine, true); }
    }

    [Fact]
    public void InstalledAppsComeFromTheUninstallKeys()
    {
        // A unique key under the current user's Uninstall hive; its last eight characters also
        // make the display name unique.
        var key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SdCare" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var name = "Care Test App " + key.Substring(key.Length - 8);
        using (var k = Registry.CurrentUser.CreateSubKey(key))
        {
            k.SetValue("DisplayName", name);
            k.SetValue("Publisher", "Care Tests");
            k.SetValue("DisplayVersion", "1.2.3");
            // EstimatedSize is in kilobytes, so 2048 is reported as size_bytes 2,097,152 (2048 ×
            // 1024).
            k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
            // No InstallLocation value is set, so install_location comes back empty.
            k.SetValue("UninstallString", "\"C:\\Program Files\\Care\\uninst.exe\" /S");
        }

        try
        {
            using var h = new StudioHarness();
            h.Send("scan_installed_apps");
            var apps = h.WaitForPost("\"display_name\":\"" + name + "\"");
            Assert.Contains("\"display_name\":\"" + name + "\",\"publisher\":\"Care Tests\",\"version\":\"1.2.3\",\"install_location\":\"\",\"size_bytes\":2097152,\"is_protected\":false", apps);
            // The app id is taken from the entry that has this display name.
            var id = Regex.Match(apps, "\"id\":\"(app_[0-9a-f]+)\",\"display_name\":\"" + name + "\"").Groups[1].Value;
            h.Send("uninstall_windows_app", new { app_id = id });
            // Under test mode the uninstall command is not run, and the posted message says it was
            // skipped.
            h.WaitForPost("Uninstall of " + name + " skipped under test mode.");

            // winget's table (its stand-in lists this machine's own upgradable packages).
            h.Send("check_winget_updates");
            h.WaitForPost("\"wingetChecking\":false", "\"winget_available\":true");
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
    }

    [Fact]
    public void MediaOcrWritesAMarkdownSidecarForAnImage()
    {
        using var h = new StudioHarness();
        // Media folders are named relative to the drive folder under the sync root, as "Scans" is
        // in the command below.
        var scans = Path.Combine(h.Run.Identity.SyncRootFolder, h.Run.Identity.DriveFolderName, "Scans");
        Directory.CreateDirectory(scans);
        var image = Path.Combine(scans, "note.png");
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        // A text file beside the image must get no OCR sidecar.
        File.WriteAllText(Path.Combine(scans, "readme.txt"), "not an image");

        h.Send("media_run_ocr", new { folders = new[] { "Scans" } });
        // The sidecar's name is the image's full name plus .ocr.md.
        Assert.True(StudioHarness.Eventually(() => File.Exists(image + ".ocr.md")), "no OCR sidecar; last: " + h.Posted.LastOrDefault());
        var md = File.ReadAllText(image + ".ocr.md");
        // The front matter records the source relative to the drive folder, with forward slashes.
        Assert.Contains("ocr_source_path: \"Scans/note.png\"", md);
        Assert.Contains("# OCR: note.png", md);
        Assert.False(File.Exists(Path.Combine(scans, "readme.txt.ocr.md")));
        // The final OCR state shows the run stopped, one file processed, and Scans kept as an
        // opted-in folder.
        h.WaitForPost("\"ocr\":{\"isRunning\":false", "\"processedCount\":1", "\"optInFolders\":[\"Scans\"]");
    }

    [Fact]
    public void MediaTranscribeWritesVttAndMarkdownForAWav()
    {
        using var h = new StudioHarness();
        // The speech models cannot be downloaded here: small placeholder files stand at their
        // paths (the stand-in recognizer never reads them), so the run gets past the model check.
        var models = SherpaModelPaths.For(h.Run.Identity.DataFolder);
        foreach (var p in new[] { models.AsrEncoder, models.AsrDecoder, models.AsrJoiner, models.AsrTokens, models.SileroVad })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, "placeholder");
        }

        var audio = Path.Combine(h.Run.Identity.SyncRootFolder, h.Run.Identity.DriveFolderName, "Audio");
        Directory.CreateDirectory(audio);
        var wav = Path.Combine(audio, "talk.wav");
        // 8 kHz for three seconds gives 24,000 samples, and the first 12,000 of them carry the
        // tone.
        WriteWav(wav, 8000, seconds: 3);

        // Diarization is turned off before the run.
        h.Send("media_set_diarize", new { enabled = false });
        h.Send("media_run_transcribe", new { folders = new[] { "Audio" } });
        var vtt = Path.Combine(audio, "talk.vtt");
        // Both sidecars share the base name: talk.vtt for the cues and talk.transcript.md for the
        // text.
        var md = Path.Combine(audio, "talk.transcript.md");
        Assert.True(StudioHarness.Eventually(() => File.Exists(vtt) && File.Exists(md)), "no transcript sidecars; last: " + h.Posted.LastOrDefault());
        Assert.StartsWith("WEBVTT", File.ReadAllText(vtt));
        var text = File.ReadAllText(md);
        Assert.Contains("source_media: \"Audio/talk.wav\"", text);
        // duration_seconds must be a whole 3 followed by a newline, matching the three seconds
        // written.
        Assert.Contains("duration_seconds: 3\n", text);
        h.WaitForPost("\"transcribe\":{\"isRunning\":false", "\"processedCount\":1");
    }

    [Fact]
    public void MediaTranscribeStopsWithTheReasonWhenModelsAreMissing()
    {
        using var h = new StudioHarness();
        var audio = Path.Combine(h.Run.Identity.SyncRootFolder, h.Run.Identity.DriveFolderName, "Audio");
        Directory.CreateDirectory(audio);
        WriteWav(Path.Combine(audio, "talk.wav"), 16000, seconds: 1);
        // This harness has no model files in its data folder, so the one file fails with the model
        // reason and no VTT is written.
        h.Send("media_run_transcribe", new { folders = new[] { "Audio" } });
        h.WaitForPost("\"failedCount\":1", "Speech models are not ready");
        Assert.False(File.Exists(Path.Combine(audio, "talk.vtt")));
    }

    /// <summary>A 16-bit mono PCM WAV: a 440 Hz tone for the first half, then silence.</summary>
    private static void WriteWav(string path, int rate, int seconds)
    {
        // The sample count; each sample takes two bytes, so the data chunk holds n * 2 bytes.
        var n = rate * seconds;
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size covers the 36 header bytes after it plus the data: for 8000 Hz and 3 s
        // that is 36 + 48,000 = 48,036.
        w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
        // fmt chunk: size 16, PCM format 1, one channel, sample rate, byte rate rate * 2, block
        // align 2, and 16 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(n * 2);
        // Amplitude 9000 of a possible 32,767 in the first half, and zeros in the second.
        for (var i = 0; i < n; i++) w.Write((short)(i < n / 2 ? 9000 * Math.Sin(2 * Math.PI * 440 * i / rate) : 0));
    }
}
