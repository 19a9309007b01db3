using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Windows.Storage;
using Windows.Storage.Provider;
using SolviDor.App.Native;
using SolviDor.Core;
using SolviDor.Core.Platform;
using static SolviDor.App.Native.CldApi;

namespace SolviDor.App.Platform;

/// <summary>
/// The real Cloud Files platform, on top of P/Invoke.
/// </summary>
public sealed class WindowsCloudFilesPlatform : ICloudFilesPlatform
{
    /// <summary>
    /// How many placeholders go into one CfCreatePlaceholders call - the bound named
    /// in the spec, so a flood of changes is fed in batches.
    /// </summary>
    public const int PlaceholderBatchSize = 100;

    // The HRESULTs this file reports as data - the ones a caller tells apart from
    // each other. Anything else comes through as the exception's own HResult.
    private const int HrNotACloudFile = unchecked((int)0x80070186);
    private const int HrInvalidArgument = unchecked((int)0x80070057);
    private const int HrInvalidRequest = unchecked((int)0x8007017C);
    private const int HrNotFound = unchecked((int)0x80070490);
    private const int HrFailure = unchecked((int)0x80004005);
    private const int HrDllNotFound = unchecked((int)0x8007007E);

    /// <summary>A ceiling on the outstanding-request map - a leak in some caller must not grow it forever.</summary>
    private const int MaxTrackedRequests = 10000;

    private readonly AppIdentity _identity;
    private readonly ILog _log;
    private IHydrationHandler? _handler;
    private long _connectionKey;
    private bool _connected;
    private string? _shellId;

    private readonly object _lock = new();
    private readonly ConcurrentDictionary<long, long> _requestKeys = new();
    // The delegates must keep a reference for the whole connection: if the garbage
    // collector moved one, the native side would call into freed memory.
    private readonly List<CF_CALLBACK> _keepAlive = new();

    /// <summary>Plain for the win: the identity says the name, the log says what happened.</summary>
    public WindowsCloudFilesPlatform(AppIdentity identity, ILog? log)
    {
        _identity = identity;
        _log = log ?? NullLog.Instance;
    }

    /// <inheritdoc />
    public PlatformResult Register(string syncRoot, string providerName)
    {
        try
        {
            Directory.CreateDirectory(syncRoot);
            var sid = AppIdentity.CurrentUserSid();
            var shellId = _identity.SyncRootId(sid);
            var folder = StorageFolder.GetFolderFromPathAsync(syncRoot).AsTask().GetAwaiter().GetResult();
            StorageProviderSyncRootManager.Register(new StorageProviderSyncRootInfo
            {
                Id = shellId,
                Path = folder,
                DisplayNameResource = _identity.ProviderName,
                IconResource = $"%SystemRoot%\\system32\\imageres.dll,-1043",
                HydrationPolicy = StorageProviderHydrationPolicy.Full,
                HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.None,
                PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull,
                InSyncPolicy = StorageProviderInSyncPolicy.FileCreationTime
                               | StorageProviderInSyncPolicy.FileSystemAttribute,
                Version = "3.8.0",
                ShowSiblingsAsGroup = false,
                HardlinkPolicy = StorageProviderHardlinkPolicy.None,
            });
            // The shell id is kept so that Unregister removes exactly the registration made here.
            lock (_lock) _shellId = shellId;
            return PlatformResult.Success;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or
                                         PlatformNotSupportedException or TypeLoadException)
        {
            _log.Error("registration: the Cloud Files API is not there (" + ex.GetType().Name + ")");
            return PlatformResult.Unavailable(HrDllNotFound);
        }
        catch (Exception ex)
        {
            // An exception without an HResult still reports a failure code, so a refusal is never
            // read as zero, which means success.
            var hr = ex.HResult != 0 ? ex.HResult : HrFailure;
            _log.Error("registration: refused 0x" + ((uint)hr).ToString("X8") + " (" + ex.GetType().Name + ")");
            return PlatformResult.Refused(hr);
        }
    }

    /// <inheritdoc />
    public PlatformResult Connect(string syncRoot, IHydrationHandler handler) => Guard(() =>
    {
        lock (_lock)
        {
            // Connecting twice is a no-op, so the first handler and connection key stay in place
            // and the new handler is ignored.
            if (_connected) return PlatformResult.Success;
            _handler = handler;

            // The delegates go into the keep-alive list first so they are never collected.
            CF_CALLBACK fetch = OnFetchData;
            CF_CALLBACK cancel = OnCancelFetchData;
            _keepAlive.Add(fetch);
            _keepAlive.Add(cancel);

            // The registration table ends with a NONE entry and a zero pointer, which is how the
            // platform finds where the list stops.
            var table = new[]
            {
                new CF_CALLBACK_REGISTRATION
                {
                    Type = (uint)CF_CALLBACK_TYPE_FETCH_DATA,
                    Callback = Marshal.GetFunctionPointerForDelegate(fetch),
                },
                new CF_CALLBACK_REGISTRATION
                {
                    Type = (uint)CF_CALLBACK_TYPE_CANCEL_FETCH_DATA,
                    Callback = Marshal.GetFunctionPointerForDelegate(cancel),
                },
                new CF_CALLBACK_REGISTRATION
                {
                    Type = (uint)CF_CALLBACK_TYPE_NONE,
                    Callback = IntPtr.Zero,
                },
            };

            var hr = CfConnectSyncRoot(
                syncRoot, table, IntPtr.Zero,
                (uint)CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH, out var connectionKey);
            if (hr != 0)
            {
                _log.Error("connect: refused " + Hr(hr));
                return PlatformResult.Refused(hr);
            }
            // The key is stored only after a successful connect, so _connected never stands for a
            // connection that was refused.
            _connectionKey = connectionKey;
            _connected = true;
            return PlatformResult.Success;
        }
    });

    /// <inheritdoc />
    public PlatformResult Disconnect() => Guard(() =>
    {
        lock (_lock)
        {
            if (!_connected) return PlatformResult.Success;
            var hr = CfDisconnectSyncRoot(_connectionKey);
            // The connection is marked down even when the native disconnect fails, and every
            // outstanding request key is forgotten with it, so late transfers get HrNotFound.
            _connected = false;
            _requestKeys.Clear();
            return hr == 0 ? PlatformResult.Success : PlatformResult.Failed(hr);
        }
    });

    /// <inheritdoc />
    public PlatformResult Unregister(string syncRoot)
    {
        // Connected, the shell registration is the engine's to remove - unregistering
        // here would make it give its own a second try a moment later.
        string id;
        lock (_lock)
        {
            // Unregister is refused while connected; a caller has to Disconnect first.
            if (_connected) return PlatformResult.Refused(HrInvalidRequest);
            // Without a remembered id from Register, the id is rebuilt from the current user's
            // SID, which has to give the same id Register used.
            id = _shellId ?? _identity.SyncRootId(AppIdentity.CurrentUserSid());
        }
        return Guard(() =>
        {
            // A shell unregister failure returns before the Cloud Files unregister, so the root is
            // never left half removed in that order.
            try { StorageProviderSyncRootManager.Unregister(id); }
            catch (Exception ex) { return PlatformResult.Failed(ex.HResult != 0 ? ex.HResult : HrFailure); }

            var hr = CfUnregisterSyncRoot(syncRoot);
            lock (_lock) _shellId = null;
            // Not being a registered root any more is exactly what unregister means.
            return hr == 0 || hr == HrNotACloudFile
                ? PlatformResult.Success
                : PlatformResult.Failed(hr);
        });
    }

    /// <inheritdoc />
    public PlatformResult CreatePlaceholders(string parentDirectory, IReadOnlyList<PlaceholderEntry> entries)
    {
        // Folders have their own entry shape in the API - their children are found by
        // a later enumeration, not published up front.
        foreach (var entry in entries)
            if (entry.IsDirectory) return PlatformResult.Refused(HrInvalidArgument);

        return Guard(() =>
        {
            // Entries go in batches of PlaceholderBatchSize: 250 entries become calls of 100, 100
            // and 50.
            for (var start = 0; start < entries.Count; start += PlaceholderBatchSize)
            {
                var count = Math.Min(PlaceholderBatchSize, entries.Count - start);
                var names = new string[count];
                var identities = new string[count];
                var sizes = new long[count];
                var times = new DateTime[count];
                for (var i = 0; i < count; i++)
                {
                    var e = entries[start + i];
                    names[i] = e.Name;
                    // The identity bytes are turned into a string as UTF-8; a null identity
                    // becomes an empty one.
                    identities[i] = System.Text.Encoding.UTF8.GetString(e.Identity ?? Array.Empty<byte>());
                    sizes[i] = e.Size;
                    times[i] = e.ModifiedUtc;
                }

                var hr = CldApi.CreatePlaceholders(parentDirectory, names, identities, sizes, times, out var results);
                // The first failing batch or entry stops the loop, and placeholders created by
                // earlier batches stay in place.
                if (hr != 0) return PlatformResult.Failed(hr);
                foreach (var r in results)
                    if (r != 0) return PlatformResult.Failed(r);
            }
            return PlatformResult.Success;
        });
    }

    /// <inheritdoc />
    public PlatformResult UpdatePlaceholder(string path, PlaceholderEntry entry, bool contentChanged) => Guard(() =>
    {
        var openFlags = CF_OPEN_FILE_FLAG_EXCLUSIVE | CF_OPEN_FILE_FLAG_WRITE_ACCESS;
        var openHr = OpenProtectedWithRetry(path, (uint)openFlags, out var handle);
        if (openHr != 0) return PlatformResult.Failed(openHr);

        var identityMemory = IntPtr.Zero;
        var metadataMemory = IntPtr.Zero;
        var rangeMemory = IntPtr.Zero;
        try
        {
            var identity = entry.Identity ?? Array.Empty<byte>();
            if (identity.Length > 0)
            {
                identityMemory = Marshal.AllocHGlobal(identity.Length);
                Marshal.Copy(identity, 0, identityMemory, identity.Length);
            }

            uint flags = 0;
            uint length = 0;
            if (contentChanged)
            {
                // The metadata carries the new write time and size; the range marks the
                // whole content dirty.
                var metaData = new CF_FS_METADATA
                {
                    LastWriteTime = entry.ModifiedUtc.ToFileTimeUtc(),
                    FileSize = entry.Size,
                };
                metadataMemory = Marshal.AllocHGlobal(Marshal.SizeOf<CF_FS_METADATA>());
                Marshal.StructureToPtr(metaData, metadataMemory, false);

                // A length of -1 covers from offset 0 to the end of the file, whatever its size.
                var range = new CF_FILE_RANGE { StartingOffset = 0, Length = -1 };
                rangeMemory = Marshal.AllocHGlobal(Marshal.SizeOf<CF_FILE_RANGE>());
                Marshal.StructureToPtr(range, rangeMemory, false);
                length = 1;
                // Without contentChanged the flags stay zero and no metadata or range is passed,
                // so only the identity is replaced.
                flags = (uint)(CF_UPDATE_FLAG_VERIFY_IN_SYNC
                             | CF_UPDATE_FLAG_MARK_IN_SYNC
                             | CF_UPDATE_FLAG_DEHYDRATE);
            }

            var hr = CfUpdatePlaceholder(
                handle, metadataMemory, identityMemory, (uint)identity.Length,
                rangeMemory, length, flags, IntPtr.Zero, IntPtr.Zero);
            _log.Info("platform: UpdatePlaceholder contentChanged=" + contentChanged + " "
                      + (hr == 0 ? "ok" : "failed " + Hr(hr)));
            return hr == 0 ? PlatformResult.Success : PlatformResult.Failed(hr);
        }
        finally
        {
            // The handle is closed before the buffers are freed; the native update has returned by
            // then, so nothing still reads them.
            CfCloseHandle(handle);
            if (identityMemory != IntPtr.Zero) Marshal.FreeHGlobal(identityMemory);
            if (metadataMemory != IntPtr.Zero) Marshal.FreeHGlobal(metadataMemory);
            if (rangeMemory != IntPtr.Zero) Marshal.FreeHGlobal(rangeMemory);
        }
    });

    /// <inheritdoc />
    public PlatformResult Convert(string path, byte[] identity) => ConvertWith(path, identity, 0);

    /// <inheritdoc />
    public PlatformResult ConvertFolder(string path, byte[] identity) =>
        ConvertWith(path, identity, (uint)CF_CONVERT_FLAG_MARK_IN_SYNC);

    private PlatformResult ConvertWith(string path, byte[] identity, uint flags) => Guard(() =>
    {
        var bytes = identity ?? Array.Empty<byte>();
        var memory = IntPtr.Zero;
        try
        {
            if (bytes.Length > 0)
            {
                memory = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, memory, bytes.Length);
            }

            // Already a placeholder - freshly downloaded, or converted before: convert
            // refuses with ALREADY_A_CLOUD_FILE, so the identity is updated in place
            // instead, and everything that is already in sync stays untouched.
            int hr;
            // This check runs before any convert because converting a placeholder is refused; an
            // identity-only update keeps its in-sync state as it is.
            if (File.Exists(path) && GetState(path) != PlaceholderState.NotPlaceholder)
            {
                // This update passes only the identity and contentChanged false, so size and time
                // in the entry are unused.
                var existing = UpdatePlaceholder(path, new PlaceholderEntry { Identity = bytes }, contentChanged: false);
                _log.Info("platform: Convert flags=" + flags + " " + (existing.IsOk
                          ? "ok (already a placeholder: new identity set by an identity-only update)"
                          : "failed " + Hr(existing.HResult)));
                return existing;
            }

            // A path that is neither an existing file nor a folder also falls to the folder
            // branch, and its open failure is returned.
            if (File.Exists(path))
            {
                // An ordinary file becoming one: a plain read/write open with full sharing
                // and no flags at all.
                hr = ConvertFileWithPlainHandle(path, memory, bytes.Length, flags);
                if (hr != 0)
                {
                    // The plain open was refused - the exclusive protected handle is
                    // tried next.
                    _log.Info("platform: Convert flags=" + flags + " with an ordinary handle failed " + Hr(hr)
                              + ", trying the exclusive protected handle");
                    hr = ConvertWithProtectedHandle(path, memory, bytes.Length, flags,
                        (uint)CF_OPEN_FILE_FLAG_EXCLUSIVE | (uint)CF_OPEN_FILE_FLAG_WRITE_ACCESS);
                }
            }
            else
            {
                // Not a file - a folder: opened for write access under an oplock.
                hr = ConvertWithProtectedHandle(path, memory, bytes.Length, flags,
                    (uint)CF_OPEN_FILE_FLAG_WRITE_ACCESS);
            }
            _log.Info("platform: Convert flags=" + flags + " " + (hr == 0 ? "ok" : "failed " + Hr(hr)));
            return hr == 0 ? PlatformResult.Success : PlatformResult.Failed(hr);
        }
        finally
        {
            if (memory != IntPtr.Zero) Marshal.FreeHGlobal(memory);
        }
    });

    /// <summary>
    /// CfOpenFileWithOplock with a short retry on the transient busy outcomes: an
    /// oplock that cannot be broken, and a share or lock conflict at the moment of
    /// the open.
    /// </summary>
    private static int OpenProtectedWithRetry(string path, uint openFlags, out nint handle)
    {
        // Five retries after the first try, about 2.1 seconds of sleep at most; any result other
        // than busy, success included, stops the loop.
        var delaysMs = new[] { 100, 200, 400, 600, 800 };
        var hr = CfOpenFileWithOplock(path, openFlags, out handle);
        for (var i = 0; i < delaysMs.Length && IsBusy(hr); i++)
        {
            Thread.Sleep(delaysMs[i]);
            hr = CfOpenFileWithOplock(path, openFlags, out handle);
        }
        return hr;
    }

    private static bool IsBusy(int hr) =>
        hr == unchecked((int)0x80070322)   // the oplock could not be broken
        || hr == unchecked((int)0x80070020)  // sharing violation
        || hr == unchecked((int)0x80070021); // lock violation

    private static int ConvertFileWithPlainHandle(string path, nint id, int idLength, uint flags)
    {
        try
        {
            // The handle is disposed at the end of the using block, after CfConvertToPlaceholder
            // has returned, so the raw handle stays valid for the call.
            using var handle = File.OpenHandle(
                path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            return CfConvertToPlaceholder(handle.DangerousGetHandle(), id, (uint)idLength, flags,
                IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.HResult != 0 ? ex.HResult : HrFailure;
        }
    }

    private static int ConvertWithProtectedHandle(
        string path, nint id, int idLength, uint flags, uint openFlags)
    {
        var hr = OpenProtectedWithRetry(path, openFlags, out var handle);
        if (hr != 0) return hr;
        try
        {
            return CfConvertToPlaceholder(handle, id, (uint)idLength, flags, IntPtr.Zero, IntPtr.Zero);
        }
        finally
        {
            CfCloseHandle(handle);
        }
    }

    /// <inheritdoc />
    public PlatformResult SetInSync(string path) => Guard(() =>
    {
        // There is no busy retry here, unlike the update and convert paths; a sharing conflict
        // fails at once.
        var hr = CfOpenFileWithOplock(path, (uint)CF_OPEN_FILE_FLAG_WRITE_ACCESS, out var handle);
        if (hr != 0) return PlatformResult.Failed(hr);
        try
        {
            var setHr = CfSetInSyncState(handle, (uint)CF_IN_SYNC_STATE_IN_SYNC, 0, IntPtr.Zero);
            return setHr == 0 ? PlatformResult.Success : PlatformResult.Failed(setHr);
        }
        finally
        {
            CfCloseHandle(handle);
        }
    });

    /// <inheritdoc />
    public PlaceholderState GetState(string path) => ReadPlaceholderState(path, _log);

    /// <summary>
    /// The state a path reports, without connecting - Explorer's badge desktop runs it
    /// for every icon it draws, including paths in other apps' sync roots that have
    /// nothing to do with SolviDor.
    /// </summary>
    public static PlaceholderState ReadPlaceholderState(string path, ILog? log = null)
    {
        log ??= NullLog.Instance;
        try
        {
            // FindFirstFileW, not GetFileAttributes+a separate query: the placeholder
            // flag rides in the find data, which is the single documented route for it.
            var found = FindFirstFileW(path, out var data);
            // A path that cannot be found, or a lookup that fails, reads as no placeholder.
            if (found == INVALID_HANDLE_VALUE) return PlaceholderState.NotPlaceholder;
            // The find handle is plain kernel32 - dropping it unclosed is a leak in an
            // Explorer process, so a close that fails says so.
            if (!FindClose(found)) log.Warn("state: the find handle could not be closed");

            // Folders read as no placeholder whatever their reparse state (spec §5.6) - the
            // platform marks every synced directory a placeholder, and badging or
            // dehydrating one would strip its contents.
            if ((data.dwFileAttributes & (uint)FILE_ATTRIBUTE_DIRECTORY) != 0)
                return PlaceholderState.NotPlaceholder;

            var state = CfGetPlaceholderStateFromFindData(ref data);
            // An invalid state - the query failed; treat it as nothing known.
            if (state == 0xFFFFFFFFu || (state & (uint)CF_PLACEHOLDER_STATE_PLACEHOLDER) == 0)
                return PlaceholderState.NotPlaceholder;

            // OFFLINE | RECALL_ON_OPEN | RECALL_ON_DATA_ACCESS - the content is not all on disk.
            const uint notOnDisk = 0x00441000u;
            // A file counts as partial if the attributes or the placeholder state say any part is
            // not on disk; this is checked before the in-sync bit.
            if ((data.dwFileAttributes & notOnDisk) != 0
                || (state & (uint)CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK) != 0)
                return PlaceholderState.PlaceholderOnline;

            // 0x8 - the placeholder is in sync.
            return (state & 0x8u) != 0
                ? PlaceholderState.PlaceholderHydratedInSync
                : PlaceholderState.PlaceholderHydratedModified;
        }
        catch (Exception ex)
        {
            // The read failed - rather say what happened than leave the path to quietly
            // read as never a placeholder.
            log.Warn("state: could not be read (" + ex.GetType().Name + ")");
            return PlaceholderState.NotPlaceholder;
        }
    }

    /// <summary>
    /// Returns one hydrated placeholder to being a placeholder (spec §5.7, §11.2):
    /// the hydrated range is emptied, the file stays where it is, and the next open
    /// has to fetch it again. Refused for anything that is not a full placeholder -
    /// freedom never dehydrates partials, pending writes, or conflicts.
    /// </summary>
    public static PlatformResult DehydratePlaceholder(string path, ILog? log = null)
    {
        log ??= NullLog.Instance;
        try
        {
            // Only a full placeholder is dehydrated; missing, partial and conflicted paths are all
            // refused with the same HrInvalidRequest.
            if (ReadPlaceholderState(path, log) != PlaceholderState.PlaceholderHydratedInSync)
                return PlatformResult.Refused(HrInvalidRequest);
            // EXCLUSIVE, WRITE_ACCESS and an oplock - the same shape a convert opens
            // under; DEHYDRATE needs the write so the provider's own reads are allowed.
            var openFlags = (uint)(CF_OPEN_FILE_FLAG_EXCLUSIVE | CF_OPEN_FILE_FLAG_WRITE_ACCESS);
            var openHr = CfOpenFileWithOplock(path, openFlags, out var handle);
            if (openHr != 0) return PlatformResult.Failed(openHr);
            try
            {
                const long toEnd = -1; // the whole file, whatever its length is now
                var hr = CfDehydratePlaceholder(handle, 0, toEnd,
                    (uint)CF_DEHYDRATE_FLAG_BACKGROUND, IntPtr.Zero);
                return hr == 0 ? PlatformResult.Success : PlatformResult.Failed(hr);
            }
            finally
            {
                CfCloseHandle(handle);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                         or PlatformNotSupportedException)
        {
            log.Error("dehydrate: the Cloud Files API is not there (" + ex.GetType().Name + ")");
            return PlatformResult.Unavailable(HrDllNotFound);
        }
        catch (Exception ex)
        {
            // The common transient refusal while the file is briefly busy (a request-data
            // conflict) - a dated entry, never a crash; the next cycle tries again.
            log.Warn("dehydrate: failed (" + ex.GetType().Name + ")");
            return PlatformResult.Failed(ex.HResult != 0 ? ex.HResult : HrFailure);
        }
    }

    /// <inheritdoc />
    public unsafe PlatformResult TransferData(HydrationRequest request, long offset, ReadOnlyMemory<byte> bytes, bool final)
    {
        // Only requests seen through OnFetchData are in the map; a transfer key that was never
        // announced, already finished, or dropped by the size ceiling or a disconnect is answered
        // with HrNotFound.
        if (!_requestKeys.TryGetValue(request.TransferKey, out var requestKey))
            return PlatformResult.Failed(HrNotFound);

        try
        {
            var result = PlatformResult.Success;
            // An empty buffer sends nothing to the platform, but a final call still retires the
            // request key below.
            if (bytes.Length > 0)
            {
                using var handle = bytes.Pin();
                var hr = CldApi.TransferData(
                    _connectionKey, request.TransferKey, requestKey,
                    (nint)handle.Pointer, offset, bytes.Length, 0); // STATUS_SUCCESS
                if (hr != 0) result = PlatformResult.Failed(hr);
            }

            // The key is dropped on the last chunk and on any failed chunk, so one failure ends
            // the request and later chunks for it get HrNotFound.
            if (final || !result.IsOk)
                _requestKeys.TryRemove(request.TransferKey, out _);
            return result;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return PlatformResult.Unavailable(HrDllNotFound);
        }
    }

    /// <inheritdoc />
    public PlatformResult FailHydration(HydrationRequest request, string reason)
    {
        // The request key is removed before answering: a failed hydration is finished, and a later
        // TransferData on the same transfer key then gets HrNotFound rather than writing into a
        // closed request.
        if (!_requestKeys.TryRemove(request.TransferKey, out var requestKey))
            return PlatformResult.Failed(HrNotFound);

        // Spec §5.8: failure answers are page aligned. The transfer covers at least
        // one page.
        const long page = 4096;
        // Rounds the start down to a page boundary: a required offset of 5000 gives 4096, since
        // 4096 - 1 masks off the low twelve bits.
        var offset = request.RequiredOffset & ~(page - 1);
        var end = request.RequiredLength == -1 ? request.FileSize : request.RequiredOffset + request.RequiredLength;
        // Rounds the end up to the next page boundary; together with the offset above, offset 5000
        // and length 100 become 4096..8192, one page. A RequiredLength of -1 means "to the end of
        // the file", so the file size is used as the end instead.
        end = (end + page - 1) & ~(page - 1);
        // A zero-length or sub-page range still reports at least one full page, so an empty file
        // or a request at a page boundary never sends a length of zero or less.
        var length = Math.Max(page, end - offset);

        // A zero buffer with an unsuccessful status tells the platform the data for
        // this range never arrived, so it does not wait for it.
        const int failedStatus = unchecked((int)0xC000CF06);
        var hr = CldApi.TransferData(
            _connectionKey, request.TransferKey, requestKey,
            IntPtr.Zero, offset, length, failedStatus);
        return hr == 0 ? PlatformResult.Success : PlatformResult.Failed(hr);
    }

    // --- callback trampolines: raw pointers in, typed requests out ---

    private void OnFetchData(nint infoPointer, nint parametersPointer)
    {
        try
        {
            // The structures are copied out of native memory here; the pointers are valid only
            // during the callback, so nothing keeps them past it.
            var info = Marshal.PtrToStructure<CF_CALLBACK_INFO>(infoPointer);
            var parameters = Marshal.PtrToStructure<CF_CALLBACK_PARAMETERS_FETCH_DATA>(parametersPointer);
            var identity = new byte[info.FileIdentityLength];
            if (identity.Length > 0) Marshal.Copy(info.FileIdentity, identity, 0, identity.Length);

            // Past the ceiling the whole map is cleared, not trimmed: every request still in
            // flight loses its key and its next TransferData or FailHydration returns HrNotFound.
            if (_requestKeys.Count > MaxTrackedRequests) _requestKeys.Clear();
            // A repeated transfer key overwrites the earlier request key, so only the latest
            // request for that transfer can be answered.
            _requestKeys[info.TransferKey] = info.RequestKey;

            var request = new HydrationRequest
            {
                Identity = identity,
                RequiredOffset = parameters.RequiredFileOffset,
                RequiredLength = parameters.RequiredLength,
                FileSize = info.FileSize,
                TransferKey = info.TransferKey,
            };
            // Exceptions from the handler are caught below and only logged, since an exception
            // must not escape into the native caller.
            _handler?.OnFetchData(request);
        }
        catch (Exception ex)
        {
            _log.Error("a read request could not be handed to the engine (" + ex.GetType().Name + ")");
        }
    }

    private void OnCancelFetchData(nint infoPointer, nint parametersPointer)
    {
        try
        {
            var info = Marshal.PtrToStructure<CF_CALLBACK_INFO>(infoPointer);
            // The parameters are read but not used; the cancel request carries only the transfer
            // key and file size, with an empty identity.
            Marshal.PtrToStructure<CF_CALLBACK_PARAMETERS_FETCH_DATA>(parametersPointer);
            _handler?.OnCancel(new HydrationRequest
            {
                Identity = Array.Empty<byte>(),
                TransferKey = info.TransferKey,
                FileSize = info.FileSize,
            });
        }
        catch (Exception ex)
        {
            _log.Error("a cancelled read could not be handed to the engine (" + ex.GetType().Name + ")");
        }
    }

    private PlatformResult Guard(Func<PlatformResult> call)
    {
        try { return call(); }
        // platform missing, in whatever shape - unavailable, not silently wrong
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                        or PlatformNotSupportedException)
        {
            _log.Error("the Cloud Files API is not there (" + ex.GetType().Name + ")");
            return PlatformResult.Unavailable(HrDllNotFound);
        }
        catch (Exception ex)
        {
            // The detail is in the log - a status dot names none of it.
            _log.Error("a platform call failed (" + ex.GetType().Name + ")");
            return PlatformResult.Failed(ex.HResult != 0 ? ex.HResult : HrFailure);
        }
    }
}
