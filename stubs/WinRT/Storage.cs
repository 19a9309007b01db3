// Stand-in for Windows.Storage, Windows.Storage.Streams and Windows.Storage.Provider, which cannot
// run here: files and folders are plain paths, streams wrap .NET streams, and shell sync-root
// registrations are kept as one JSON file each under ~/.local/share/winrtstub/syncroots, so every
// process of the user sees them.
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum FileAccessMode { Read = 0, ReadWrite = 1 }

    public interface IStorageItem { string Path { get; } string Name { get; } }
    public interface IStorageFolder : IStorageItem { }
    public interface IStorageFile : IStorageItem { }

    public sealed class StorageFolder : IStorageFolder
    {
        private StorageFolder(string path) { Path = path; }
        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/', '\\'));

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path) => Async.Run(() =>
        {
            // Here a relative path is resolved against the working directory, where Windows
            // accepts only an absolute path.
            var full = System.IO.Path.GetFullPath(path);
            if (!Directory.Exists(full)) throw new FileNotFoundException("The system cannot find the folder specified.", full);
            return new StorageFolder(full);
        });
    }

    public sealed class StorageFile : IStorageFile
    {
        private StorageFile(string path) { Path = path; }
        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) => Async.Run(() =>
        {
            // As for folders, a relative path is resolved here rather than refused as on Windows.
            var full = System.IO.Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("The system cannot find the file specified.", full);
            return new StorageFile(full);
        });

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode mode) => Async.Run<IRandomAccessStream>(() =>
            new RandomAccessStream(mode == FileAccessMode.Read
                ? new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                : new FileStream(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)));
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// The interface here has only Size, Position and Seek. The Windows one also reads, writes and
    /// clones, and its Size can be set.
    /// </summary>
    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        ulong Position { get; }
        void Seek(ulong position);
    }

    public class RandomAccessStream : IRandomAccessStream
    {
        internal RandomAccessStream(Stream inner) { Inner = inner; }
        internal Stream Inner { get; }
        public ulong Size => (ulong)Inner.Length;
        public ulong Position => (ulong)Inner.Position;
        public void Seek(ulong position) => Inner.Position = (long)position;
        public void Dispose() => Inner.Dispose();

        internal static Stream Of(IRandomAccessStream s) =>
            (s as RandomAccessStream)?.Inner ?? throw new ArgumentException("not a stream of this runtime");
    }

    public sealed class InMemoryRandomAccessStream() : RandomAccessStream(new MemoryStream());
}

namespace Windows.Storage.Provider
{
    public enum StorageProviderHydrationPolicy { Partial = 0, Progressive = 1, Full = 2, AlwaysFull = 3 }

    [Flags] public enum StorageProviderHydrationPolicyModifier { None = 0, ValidationRequired = 1, StreamingAllowed = 2, AutoDehydrationAllowed = 4 }

    public enum StorageProviderPopulationPolicy { Full = 1, AlwaysFull = 2 }

    [Flags] public enum StorageProviderInSyncPolicy { Default = 0, FileCreationTime = 1, FileReadOnlyAttribute = 2, FileHiddenAttribute = 4, FileSystemAttribute = 8, DirectoryCreationTime = 16 }

    [Flags] public enum StorageProviderHardlinkPolicy { None = 0, Allowed = 1 }

    public sealed class StorageProviderSyncRootInfo
    {
        public string Id { get; set; } = "";
        public IStorageFolder? Path { get; set; }
        public string DisplayNameResource { get; set; } = "";
        public string IconResource { get; set; } = "";
        public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
        public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
        public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
        public StorageProviderInSyncPolicy InSyncPolicy { get; set; }
        public string Version { get; set; } = "";
        public bool ShowSiblingsAsGroup { get; set; }
        public StorageProviderHardlinkPolicy HardlinkPolicy { get; set; }
    }

    public static class StorageProviderSyncRootManager
    {
        private const int ErrorNotFound = unchecked((int)0x80070490);

        internal static string Folder => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "winrtstub", "syncroots");

        private static string FileFor(string id) => System.IO.Path.Combine(Folder, Uri.EscapeDataString(id) + ".json");

        /// <summary>Registers (or replaces) the shell registration of one sync root.</summary>
        public static void Register(StorageProviderSyncRootInfo info)
        {
            if (info is null) throw new ArgumentNullException(nameof(info));
            if (string.IsNullOrEmpty(info.Id) || info.Path is null || !Directory.Exists(info.Path.Path))
                throw new ArgumentException("The sync root needs an id and an existing folder.", nameof(info));
            Directory.CreateDirectory(Folder);
            var record = new Dictionary<string, object?>
            {
                ["id"] = info.Id,
                ["path"] = info.Path.Path,
                ["displayNameResource"] = info.DisplayNameResource,
                ["iconResource"] = info.IconResource,
                ["hydrationPolicy"] = info.HydrationPolicy.ToString(),
                ["hydrationPolicyModifier"] = info.HydrationPolicyModifier.ToString(),
                ["populationPolicy"] = info.PopulationPolicy.ToString(),
                ["inSyncPolicy"] = info.InSyncPolicy.ToString(),
                ["version"] = info.Version,
                ["showSiblingsAsGroup"] = info.ShowSiblingsAsGroup,
                ["hardlinkPolicy"] = info.HardlinkPolicy.ToString(),
            };
            var tmp = FileFor(info.Id) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(record));
            if (File.Exists(FileFor(info.Id))) File.Delete(FileFor(info.Id));
            File.Move(tmp, FileFor(info.Id));
        }

        /// <summary>Removes a registration; an id that is not registered is refused with ERROR_NOT_FOUND.</summary>
        public static void Unregister(string id)
        {
            var file = FileFor(id ?? "");
            if (string.IsNullOrEmpty(id) || !File.Exists(file))
                throw new System.Runtime.InteropServices.COMException("Element not found.", ErrorNotFound);
            File.Delete(file);
        }
    }
}
