namespace SolviDor.Core.Platform;

/// <summary>
/// The boundary the create slice rests on, and everything platform-specific in
/// the app is on the other side of it. Every call reports a
/// <see cref="PlatformResult"/>: whether it happened, why not, and what that
/// reason means. No path, token, or vault name ever appears here.
/// </summary>
public interface ICloudFilesPlatform
{
    /// <summary>Provider id, display name, and the shell handler mapping.</summary>
    PlatformResult Register(string syncRoot, string providerName);

    /// <summary>Remembers the callbacks. <paramref name="handler"/> is
    /// called on the stack's own thread; implementations must not block it.</summary>
    PlatformResult Connect(string syncRoot, IHydrationHandler handler);

    /// <summary>Online placeholders carrying each entry's payload, which the
    /// adapter reads back on a fetch instead of asking the shell for the name.</summary>
    PlatformResult CreatePlaceholders(string parentDirectory, IReadOnlyList<PlaceholderEntry> entries);

    /// <summary>Refreshes one placeholder from cloud metadata in place so
    /// Explorer picks the change up. The app does the real fold-in itself.</summary>
    PlatformResult UpdatePlaceholder(string path, PlaceholderEntry entry, bool contentChanged);

    /// <summary>Online placeholder to a locally owned stub, and back.</summary>
    PlatformResult Convert(string path, byte[] identity);
    /// <summary>
    /// The folder form of Convert, taking the same identity bytes.
    /// </summary>
    PlatformResult ConvertFolder(string path, byte[] identity);

    /// <summary>Returns content for one fetch. Inside the callback for a
    /// full piece, detached from it for a ranged one. <paramref name="final"/>
    /// is true on a full piece's last block, and for a ranged fetch on its
    /// only one.</summary>
    PlatformResult TransferData(HydrationRequest request, long offset,
        ReadOnlyMemory<byte> bytes, bool final);

    /// <summary>Used when a fetch fails, and for every piece once it has
    /// cancelled. Always reached if a callback took the write lock.</summary>
    PlatformResult FailHydration(HydrationRequest request, string reason);

    /// <summary>Marks a locally owned stub in sync, so Explorer stops showing
    /// a green placeholder as pending.</summary>
    PlatformResult SetInSync(string path);

    /// <summary>Local knowledge of what the platform says about an item. No
    /// network. Never errors: what is not there answers NotPlaceholder.</summary>
    PlaceholderState GetState(string path);

    /// <summary>Ends the connection. Once per process, and on the same
    /// thread that connected; the call itself is not thread safe.</summary>
    PlatformResult Disconnect();

    /// <summary>Removes the registration so a reinstall does not degrade a
    /// stale one. The UI stops the process first, since Explorer can still
    /// have files open.</summary>
    PlatformResult Unregister(string syncRoot);
}
