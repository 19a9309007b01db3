using System.Collections.Concurrent;
using System.Text;
using SolviDor.Core;
using SolviDor.Core.Api;
using SolviDor.Core.Engine;
using SolviDor.Core.Platform;
using SolviDor.Core.State;
using Xunit;

namespace SolviDor.Tests;

/// <summary>The sync engine wired as EngineHost wires it, against the stand-in server and a temp sync root.</summary>
public class SyncEngineTests
{
    [Fact]
    public async Task StartListsTheVaultIntoPlaceholdersUnderTheDriveFolder()
    {
        await using var rig = await Rig.StartAsync();
        Assert.Contains((rig.Drive, "a.txt", 5L), rig.Platform.Created);
        Assert.Contains((Path.Combine(rig.Drive, "docs"), "b.txt", 6L), rig.Platform.Created);
    }

    [Fact]
    public async Task AFileSavedIntoTheDriveFolderIsUploaded()
    {
        await using var rig = await Rig.StartAsync();
        rig.SaveLocal("local.txt", "from this pc");
        await Until(() => File.Exists(rig.OnServer("local.txt")), "upload");
        Assert.Equal("from this pc", File.ReadAllText(rig.OnServer("local.txt")));
    }

    [Fact]
    public async Task AFileAddedOnTheServerArrivesAsAPlaceholder()
    {
        await using var rig = await Rig.StartAsync();
        await Task.Delay(500); // lets the event stream connect, so the live path (not the 2.5 s poll) carries it
        await rig.UploadElsewhere("new/c.txt", "remote");
        await Until(() => rig.Platform.Created.Contains((Path.Combine(rig.Drive, "new"), "c.txt", 6L)), "remote follow");
    }

    [Fact]
    public async Task PauseHoldsChangesBothWaysAndResumeSendsThem()
    {
        await using var rig = await Rig.StartAsync();
        rig.Machine.PauseRequested();
        rig.SaveLocal("held.txt", "held");
        await rig.UploadElsewhere("later.txt", "later!");
        await Task.Delay(1500);
        Assert.False(File.Exists(rig.OnServer("held.txt")), "uploaded while paused");
        Assert.DoesNotContain(rig.Platform.Created, c => c.Name == "later.txt");
        Assert.Equal(1, rig.Engine.PendingCount);

        rig.Machine.ResumeRequested();
        await Until(() => File.Exists(rig.OnServer("held.txt")), "upload after resume");
        await Until(() => rig.Platform.Created.Contains((rig.Drive, "later.txt", 6L)), "remote change after resume");
    }

    /// <summary>Server with a.txt and docs/b.txt, and a started engine over a temp sync root.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        public readonly TestServer Server = new();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "zd-root-" + Guid.NewGuid().ToString("N"));
        public readonly RecordingPlatform Platform = new();
        public readonly ManualChanges Changes = new();
        public EngineStateMachine Machine = null!;
        public SyncEngine Engine = null!;
        private VaultApiClient _api = null!, _other = null!;
        private readonly CancellationTokenSource _cts = new();
        public string Drive => VaultPathMapper.DriveFolder(Root);

        public static async Task<Rig> StartAsync()
        {
            var rig = new Rig();
            rig.Server.SetPlan();
            rig.Server.Write("a.txt", "hello");
            rig.Server.Write("docs/b.txt", "abcdef");
            var token = rig.Server.NewToken();
            rig._api = new VaultApiClient(rig.Server.BaseUrl, new FixedToken(token));
            rig._other = new VaultApiClient(rig.Server.BaseUrl, new FixedToken(token));
            var clock = new SystemClock();
            // As EngineHost.RunOnceAsync: the state machine hears the events and drives pause/resume.
            rig.Machine = new EngineStateMachine(clock, NullLog.Instance, rig.Root, "3.8.0");
            rig.Engine = new SyncEngine(rig.Platform, new SolviDor.App.Engine.LocalFileSystem(), rig._api, rig.Machine, NullLog.Instance,
                rig.Root, rig.Changes, clock, new EngineOptions());
            rig.Machine.AttachControl(rig.Engine);
            Assert.True(await rig.Engine.StartAsync(rig._cts.Token), "first listing");
            return rig;
        }

        public string OnServer(string vaultPath) => Path.Combine(Server.Folder, vaultPath);

        public void SaveLocal(string name, string text)
        {
            var path = Path.Combine(Drive, name);
            File.WriteAllText(path, text);
            Changes.Raise(LocalChangeKind.Created, path);
        }

        public async Task UploadElsewhere(string path, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Assert.True((await _other.UploadAsync(path, new MemoryStream(bytes), bytes.Length, CancellationToken.None)).IsOk);
        }

        public async ValueTask DisposeAsync()
        {
            _cts.Cancel();
            await Engine.StopAsync();
            _api.Dispose(); _other.Dispose(); Server.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    internal static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), what + " did not happen within 10 s");
    }

    /// <summary>Stands in for the Cloud Files platform: placeholders become sized files, states are remembered.</summary>
    private sealed class RecordingPlatform : ICloudFilesPlatform
    {
        public readonly ConcurrentBag<(string Parent, string Name, long Size)> Created = new();
        private readonly ConcurrentDictionary<string, PlaceholderState> _states = new();

        public PlatformResult CreatePlaceholders(string parentDirectory, IReadOnlyList<PlaceholderEntry> entries)
        {
            foreach (var e in entries)
            {
                var path = Path.Combine(parentDirectory, e.Name);
                using (var f = File.Create(path)) f.SetLength(e.Size);
                _states[path] = PlaceholderState.PlaceholderOnline;
                Created.Add((parentDirectory, e.Name, e.Size));
            }
            return PlatformResult.Success;
        }

        public PlatformResult Convert(string path, byte[] identity) { _states[path] = PlaceholderState.PlaceholderHydratedInSync; return PlatformResult.Success; }
        public PlaceholderState GetState(string path) =>
            File.Exists(path) && _states.TryGetValue(path, out var s) ? s : PlaceholderState.NotPlaceholder;
        public PlatformResult Register(string syncRoot, string providerName) => PlatformResult.Success;
        public PlatformResult Connect(string syncRoot, IHydrationHandler handler) => PlatformResult.Success;
        public PlatformResult UpdatePlaceholder(string path, PlaceholderEntry entry, bool contentChanged) => PlatformResult.Success;
        public PlatformResult ConvertFolder(string path, byte[] identity) => PlatformResult.Success;
        public PlatformResult TransferData(HydrationRequest request, long offset, ReadOnlyMemory<byte> bytes, bool final) => PlatformResult.Success;
        public PlatformResult FailHydration(HydrationRequest request, string reason) => PlatformResult.Success;
        public PlatformResult SetInSync(string path) => PlatformResult.Success;
        public PlatformResult Disconnect() => PlatformResult.Success;
        public PlatformResult Unregister(string syncRoot) => PlatformResult.Success;
    }

    /// <summary>What the file watcher would report, raised by the test after it writes.</summary>
    private sealed class ManualChanges : ILocalChangeSource
    {
        private Action<LocalChange>? _sink;
        public void Start(Action<LocalChange> sink) => _sink = sink;
        public void Stop() => _sink = null;
        public void Raise(LocalChangeKind kind, string path) => _sink?.Invoke(new LocalChange { Kind = kind, Path = path });
    }
}
