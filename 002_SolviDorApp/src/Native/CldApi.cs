/*
 * Declares the Cloud Files and find-file entry points with hand-laid structures, and wraps three
 * of them in helpers that build the native blocks: RegisterSyncRoot, CreatePlaceholders and
 * TransferData. Each helper copies managed strings or bytes into unmanaged memory, passes the
 * pointers for the length of one native call and frees them in a finally block, so the native side
 * must not keep those pointers after the call returns. Failures come back as the returned HRESULT
 * or NTSTATUS value rather than as exceptions. A sync root is registered before it is connected
 * with a callback table, and TransferData answers a fetch-data callback with the keys read from
 * that callback's CF_CALLBACK_INFO.
 */
using System.Runtime.InteropServices;

namespace SolviDor.App.Native;

/// <summary>
/// P/Invoke bindings for the Cloud Files components of cldapi.dll.
///
/// String parameters are marshalled as UTF-16 wide strings, matching the
/// Microsoft-declared signatures. Every parameter list mirrors the
/// Microsoft-declared signature one to one.
/// </summary>
public static class CldApi
{
    /// <summary>
    /// Used by every cldapi import below; with ExactSpelling the runtime binds to the exact export
    /// name and does not probe for A or W suffixed variants.
    /// </summary>
    public const string CFAPI = "CldApi.dll";

    /// <summary>
    /// FindFirstFileW returns this value on failure, so compare its result against it before
    /// treating the result as a handle or passing it to FindClose.
    /// </summary>
    public static readonly nint INVALID_HANDLE_VALUE = -1;

    /// <summary>
    /// Native callback shape for cldapi notifications (CF_CALLBACK type in the
    /// Microsoft header: void CALLBACK (NotificationTypeInfo, Param)). Both pointers
    /// reference native memory that is only valid for the duration of the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void CF_CALLBACK(nint callbackInfo, nint callbackParameters);

    /// <summary>callbackTable entry: notification type plus handler.</summary>
    public struct CF_CALLBACK_REGISTRATION
    {
        /// <summary>
        /// One of the CF_CALLBACK_TYPE_* constants below.
        /// </summary>
        public uint Type;
        /// <summary>
        /// Function pointer for a CF_CALLBACK. A caller that makes it from a managed delegate must
        /// keep that delegate reachable for as long as the connection can invoke it, because the
        /// raw pointer does not keep the delegate alive.
        /// </summary>
        public nint Callback;
    }

    /// <summary>Operation info block for CfExecute. StructSize advertises the exact size.</summary>
    public struct CF_OPERATION_INFO
    {
        /// <summary>
        /// TransferData fills this from Marshal.SizeOf of the managed layout.
        /// </summary>
        public uint StructSize;
        public uint Type;
        public long ConnectionKey;
        public long TransferKey;
        /// <summary>
        /// TransferData leaves CorrelationVector and SyncStatus zero.
        /// </summary>
        public nint CorrelationVector;
        public nint SyncStatus;
        public long RequestKey;
    }

    /// <summary>Transfer-data parameters for CfExecute. ParamSize is always 40 bytes x64; Padding is the struct's own alignment.</summary>
    public struct CF_OPERATION_PARAMETERS_TRANSFER_DATA
    {
        /// <summary>
        /// Sum of the managed fields on 64-bit: four 4-byte uint and int fields (16) plus the
        /// 8-byte Buffer, Offset and Length (24) give the 40 that TransferData writes here.
        /// </summary>
        public uint ParamSize;
        public uint Padding;
        public uint Flags;
        public int CompletionStatus;
        public nint Buffer;
        public long Offset;
        public long Length;
    }

    /// <summary>
    /// Fetch-data parameters as delivered to the callback. ParamSize advertises
    /// the struct length.
    /// </summary>
    public struct CF_CALLBACK_PARAMETERS_FETCH_DATA
    {
        public uint ParamSize;
        public uint Padding;
        public uint Flags;
        /// <summary>
        /// The range that must be supplied for the pending read; the Optional pair describes a
        /// larger range that may also be sent.
        /// </summary>
        public long RequiredFileOffset;
        public long RequiredLength;
        public long OptionalFileOffset;
        public long OptionalLength;
        public long LastDehydrationTime;
        public uint LastDehydrationReason;
    }

    /// <summary>
    /// Leading part of CALLBACK_INFO. The provider reads FileIdentity to identify
    /// the placeholder and ConnectionKey / CallbackContext to route.
    /// </summary>
    public struct CF_CALLBACK_INFO
    {
        /// <summary>
        /// The callbackInfo pointer of a CF_CALLBACK points at this block, and every pointer field
        /// in it is valid only until the callback returns.
        /// </summary>
        public uint StructSize;
        /// <summary>
        /// The same value CfConnectSyncRoot returned, so one callback routine can tell several
        /// connections apart.
        /// </summary>
        public long ConnectionKey;
        /// <summary>
        /// The CallbackContext value that was passed to CfConnectSyncRoot.
        /// </summary>
        public nint CallbackContext;
        public nint VolumeGuidName;
        public nint VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public nint SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        /// <summary>
        /// Identity bytes stored with the placeholder; CreatePlaceholders writes them as UTF-8, so
        /// decoding FileIdentityLength bytes as UTF-8 gives back the identity string passed there.
        /// </summary>
        public nint FileIdentity;
        public uint FileIdentityLength;
        public nint NormalizedPath;
        /// <summary>
        /// TransferKey and RequestKey, with ConnectionKey, are what TransferData needs to answer
        /// this request.
        /// </summary>
        public long TransferKey;
        public byte PriorityHint;
        public nint CorrelationVector;
        public nint ProcessInfo;
        public long RequestKey;
    }

    /// <summary>
    /// Byte offset and length pair, the element type of a dehydrate range array.
    /// </summary>
    public struct CF_FILE_RANGE
    {
        public long StartingOffset;
        public long Length;
    }

    /// <summary>
    /// Returns an HRESULT; RegisterSyncRoot builds both structures.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfRegisterSyncRoot(
        [MarshalAs(UnmanagedType.LPWStr)] string SyncRootPath,
        ref CF_SYNC_REGISTRATION Registration,
        ref CF_SYNC_POLICIES Policies,
        uint RegisterFlags);

    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfUnregisterSyncRoot(
        [MarshalAs(UnmanagedType.LPWStr)] string SyncRootPath);

    /// <summary>
    /// The returned ConnectionKey identifies this connection to CfDisconnectSyncRoot and reappears
    /// in every CF_CALLBACK_INFO it delivers.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfConnectSyncRoot(
        [MarshalAs(UnmanagedType.LPWStr)] string SyncRootPath,
        [In] CF_CALLBACK_REGISTRATION[] CallbackTable,
        nint CallbackContext,
        uint ConnectFlags,
        out long ConnectionKey);

    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfDisconnectSyncRoot(long ConnectionKey);

    /// <summary>
    /// [In, Out] makes the runtime copy each entry's Result and CreateUsn back into the managed
    /// array after the call, which CreatePlaceholders relies on for its per-entry results.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfCreatePlaceholders(
        [MarshalAs(UnmanagedType.LPWStr)] string BaseDirectoryPath,
        [In, Out] CF_PLACEHOLDER_CREATE_INFO[] PlaceholderArray,
        uint PlaceholderCount,
        uint CreateFlags,
        out uint EntriesProcessed);

    /// <summary>
    /// Both blocks are passed by reference to the native call.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfExecute(
        ref CF_OPERATION_INFO OpInfo,
        ref CF_OPERATION_PARAMETERS_TRANSFER_DATA OpParams);

    /// <summary>
    /// FileIdentity is a raw pointer and length, so the caller owns that memory and must keep it
    /// valid for the duration of the call.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfConvertToPlaceholder(
        nint FileHandle,
        nint FileIdentity,
        uint FileIdentityLength,
        uint ConvertFlags,
        nint ConvertUsn,
        nint Overlapped);

    /// <summary>
    /// ProtectedHandle is a Cloud Files handle and is released with CfCloseHandle.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfOpenFileWithOplock(
        [MarshalAs(UnmanagedType.LPWStr)] string FilePath,
        uint Flags,
        out nint ProtectedHandle);

    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern void CfCloseHandle(nint FileHandle);

    /// <summary>
    /// InSyncState takes CF_IN_SYNC_STATE_NOT_IN_SYNC or CF_IN_SYNC_STATE_IN_SYNC.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfSetInSyncState(
        nint FileHandle,
        uint InSyncState,
        uint InSyncFlags,
        nint InSyncUsn);

    /// <summary>
    /// ProviderName and ProviderVersion point at UTF-16 strings that RegisterSyncRoot keeps
    /// allocated only until CfRegisterSyncRoot returns.
    /// </summary>
    public struct CF_SYNC_REGISTRATION
    {
        public uint StructSize;
        public nint ProviderName;
        public nint ProviderVersion;
        public nint SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public Guid ProviderId;
    }

    /// <summary>
    /// Primary takes a CF_HYDRATION_POLICY_* or CF_POPULATION_POLICY_* value; Modifier holds extra
    /// flag bits.
    /// </summary>
    public struct CF_POLICY_PAIR
    {
        public ushort Primary;
        public ushort Modifier;
    }

    /// <summary>
    /// InSync takes a CF_INSYNC_POLICY_* value; RegisterSyncRoot leaves HardLink and
    /// PlaceholderManagement zero.
    /// </summary>
    public struct CF_SYNC_POLICIES
    {
        public uint StructSize;
        public CF_POLICY_PAIR Hydration;
        public CF_POLICY_PAIR Population;
        public uint InSync;
        public uint HardLink;
        public uint PlaceholderManagement;
    }

    /// <summary>
    /// One entry per placeholder for CfCreatePlaceholders; RelativeFileName is resolved under the
    /// base directory passed with the array.
    /// </summary>
    public struct CF_PLACEHOLDER_CREATE_INFO
    {
        public nint RelativeFileName;
        public CF_FS_METADATA FsMetadata;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public uint Flags;
        /// <summary>
        /// Per-entry status written by the native call and copied back through the [In, Out] array.
        /// </summary>
        public int Result;
        public long CreateUsn;
    }

    /// <summary>
    /// Times are Windows file times, as produced by DateTime.ToFileTimeUtc in CreatePlaceholders.
    /// </summary>
    public struct CF_FS_METADATA
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
        public long FileSize;
    }

    /// <summary>WIN32_FIND_DATAW with the SDK attribute word open. Strings are NUL-terminated inline arrays.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    public struct WIN32_FIND_DATAW
    {
        /// <summary>
        /// Pack = 4 places the 8-byte ftCreationTime directly after this 4-byte field at offset 4
        /// instead of padding it to offset 8, so the three file times occupy the bytes of their
        /// FILETIME pairs.
        /// </summary>
        public uint dwFileAttributes;
        public long ftCreationTime;
        public long ftLastAccessTime;
        public long ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        /// <summary>
        /// Fixed inline UTF-16 buffers of 260 and 14 characters; the runtime copies the characters
        /// up to the terminating NUL into each string.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    /// <summary>
    /// Reads the placeholder classification out of a find result.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern uint CfGetPlaceholderStateFromFindData(
        ref WIN32_FIND_DATAW FindData);

    /// <summary>
    /// On failure this returns INVALID_HANDLE_VALUE and, because of SetLastError = true, leaves the
    /// error readable through Marshal.GetLastWin32Error; a valid handle is closed with FindClose.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint FindFirstFileW(
        string fileName,
        out WIN32_FIND_DATAW findData);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool FindClose(nint findHandle);

    /// <summary>
    /// Values for CF_CALLBACK_REGISTRATION.Type.
    /// </summary>
    public const uint CF_CALLBACK_TYPE_FETCH_DATA = 0;
    public const uint CF_CALLBACK_TYPE_VALIDATE_DATA = 1;
    public const uint CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2;
    public const uint CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS = 3;
    public const uint CF_CALLBACK_TYPE_CANCEL_FETCH_PLACEHOLDERS = 4;
    public const uint CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION = 5;
    public const uint CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION = 6;
    public const uint CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE = 7;
    public const uint CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION = 8;
    public const uint CF_CALLBACK_TYPE_NOTIFY_DELETE = 9;
    public const uint CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION = 10;
    public const uint CF_CALLBACK_TYPE_NOTIFY_RENAME = 11;
    public const uint CF_CALLBACK_TYPE_NOTIFY_RENAME_COMPLETION = 12;
    /// <summary>
    /// Marks the end of a callback table: CfConnectSyncRoot reads entries until it meets this type,
    /// so the array passed there needs such an entry last.
    /// </summary>
    public const uint CF_CALLBACK_TYPE_NONE = 0xFFFFFFFF;
    /// <summary>
    /// CF_OPERATION_INFO.Type used by TransferData.
    /// </summary>
    public const uint CF_OPERATION_TYPE_TRANSFER_DATA = 0;
    public const uint CF_CONNECT_FLAG_NONE = 0x0;
    public const uint CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 0x2;
    public const uint CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 0x4;
    public const uint CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION = 0x8;
    public const uint CF_REGISTER_FLAG_NONE = 0x0;
    public const uint CF_REGISTER_FLAG_UPDATE = 0x1;
    public const uint CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x2;
    public const uint CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x4;
    public const uint CF_PLACEHOLDER_CREATE_FLAG_NONE = 0x0;
    public const uint CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x1;
    public const uint CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x2;
    public const uint CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE = 0x4;
    public const uint CF_PLACEHOLDER_CREATE_FLAG_ALWAYS_FULL = 0x8;
    /// <summary>
    /// Policy values are ushort to fit CF_POLICY_PAIR.Primary and Modifier.
    /// </summary>
    public const ushort CF_HYDRATION_POLICY_PARTIAL = 0x0;
    public const ushort CF_HYDRATION_POLICY_PROGRESSIVE = 0x1;
    public const ushort CF_HYDRATION_POLICY_FULL = 0x2;
    public const ushort CF_HYDRATION_POLICY_ALWAYS_FULL = 0x3;
    public const ushort CF_POPULATION_POLICY_PARTIAL = 0x0;
    public const ushort CF_POPULATION_POLICY_FULL = 0x2;
    public const ushort CF_POPULATION_POLICY_ALWAYS_FULL = 0x3;
    public const uint CF_INSYNC_POLICY_NONE = 0x0;
    public const uint CF_INSYNC_POLICY_TRACK_ALL = 0xFFFFFF;
    public const uint CF_CONVERT_FLAG_NONE = 0x0;
    public const uint CF_CONVERT_FLAG_MARK_IN_SYNC = 0x1;
    public const uint CF_CONVERT_FLAG_ALWAYS_FULL = 0x8;
    public const uint CF_OPEN_FILE_FLAG_NONE = 0x0;
    public const uint CF_OPEN_FILE_FLAG_EXCLUSIVE = 0x1;
    public const uint CF_OPEN_FILE_FLAG_WRITE_ACCESS = 0x2;
    public const uint CF_IN_SYNC_STATE_NOT_IN_SYNC = 0x0;
    public const uint CF_IN_SYNC_STATE_IN_SYNC = 0x1;
    /// <summary>
    /// Length value meaning through the end of the file in range parameters.
    /// </summary>
    public const long CF_EOF = -1;
    public const int STATUS_SUCCESS = 0;
    /// <summary>
    /// unchecked is needed because 0xC000CF06 exceeds int.MaxValue;
    /// Hr(STATUS_CLOUD_FILE_UNSUCCESSFUL) formats it back as 0xC000CF06.
    /// </summary>
    public const int STATUS_CLOUD_FILE_UNSUCCESSFUL = unchecked((int)0xC000CF06);
    public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
    public const uint FILE_ATTRIBUTE_OFFLINE = 0x00001000;
    public const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
    public const uint FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000;
    public const uint FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;
    public const uint CF_UPDATE_FLAG_NONE = 0x0;
    public const uint CF_UPDATE_FLAG_VERIFY_IN_SYNC = 0x1;
    public const uint CF_UPDATE_FLAG_MARK_IN_SYNC = 0x2;
    public const uint CF_UPDATE_FLAG_DEHYDRATE = 0x4;
    public const uint CF_DEHYDRATE_FLAG_NONE = 0x0;
    public const uint CF_DEHYDRATE_FLAG_BACKGROUND = 0x1;
    public const uint FILE_ATTRIBUTE_PINNED = 0x00080000;
    public const uint FILE_ATTRIBUTE_UNPINNED = 0x00100000;
    /// <summary>
    /// Bits of the value CfGetPlaceholderStateFromFindData returns; test them with a bitwise AND
    /// only after checking for CF_PLACEHOLDER_STATE_INVALID, whose all-ones value would match every
    /// bit.
    /// </summary>
    public const uint CF_PLACEHOLDER_STATE_PLACEHOLDER = 0x00000001;
    public const uint CF_PLACEHOLDER_STATE_IN_SYNC = 0x00000008;
    public const uint CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK = 0x00000020;
    public const uint CF_PLACEHOLDER_STATE_INVALID = 0xFFFFFFFF;

    /// <summary>Formats an HRESULT as 0x########.</summary>
    public static string Hr(int hr) => "0x" + ((uint)hr).ToString("X8");

    /// <summary>
    /// Registers an existing NTFS folder as a cldapi sync folder.
    /// </summary>
    public static int RegisterSyncRoot(string rootPath, string providerName, string providerVersion, Guid providerId)
    {
        // Both strings stay in unmanaged memory until the finally block, which runs after
        // CfRegisterSyncRoot returns and also if the call throws.
        nint namePtr = Marshal.StringToHGlobalUni(providerName);
        nint versionPtr = Marshal.StringToHGlobalUni(providerVersion);
        try
        {
            // SyncRootIdentity and FileIdentity stay zero with zero lengths, so no identity blob
            // is registered for the root.
            CF_SYNC_REGISTRATION registration = new()
            {
                StructSize = (uint)Marshal.SizeOf<CF_SYNC_REGISTRATION>(),
                ProviderName = namePtr,
                ProviderVersion = versionPtr,
                ProviderId = providerId
            };
            // Full hydration, always-full population with a zero modifier, and in-sync tracking
            // set to CF_INSYNC_POLICY_TRACK_ALL.
            CF_SYNC_POLICIES policies = new()
            {
                StructSize = (uint)Marshal.SizeOf<CF_SYNC_POLICIES>(),
                Hydration = new CF_POLICY_PAIR { Primary = CF_HYDRATION_POLICY_FULL, Modifier = 0 },
                Population = new CF_POLICY_PAIR { Primary = CF_POPULATION_POLICY_ALWAYS_FULL, Modifier = CF_POPULATION_POLICY_PARTIAL },
                InSync = CF_INSYNC_POLICY_TRACK_ALL,
                HardLink = 0,
                PlaceholderManagement = 0
            };

            // The HRESULT is returned as is; 0 means success and Hr formats any other value.
            return CfRegisterSyncRoot(rootPath, ref registration, ref policies, CF_REGISTER_FLAG_NONE);
        }
        finally
        {
            Marshal.FreeHGlobal(namePtr);
            Marshal.FreeHGlobal(versionPtr);
        }
    }

    /// <summary>
    /// Creates placeholders for the given relative names with matching version
    /// identity bytes and sizes. MARK_IN_SYNC: the files start in sync.
    /// </summary>
    public static int CreatePlaceholders(string baseDirectory, string[] relativeNames, string[] identities, long[] sizes, DateTime[] modifiedUtc, out int[] results)
    {
        // All arrays are indexed up to relativeNames.Length, so identities, sizes and modifiedUtc
        // must be at least that long or the loop throws and the finally block frees what was
        // already allocated. With zero names the native call gets a count of 0 and results is
        // empty.
        int count = relativeNames.Length;
        CF_PLACEHOLDER_CREATE_INFO[] infos = new CF_PLACEHOLDER_CREATE_INFO[count];
        nint[] namePointers = new nint[count];
        nint[] identityPointers = new nint[count];
        try
        {
            for (int i = 0; i < count; i++)
            {
                // Identity text becomes UTF-8 bytes; for example "v1" gives 2 bytes and a
                // FileIdentityLength of 2.
                byte[] identityBytes = System.Text.Encoding.UTF8.GetBytes(identities[i]);
                // An empty identity still gets a one-byte block while FileIdentityLength is set to
                // 0, so every entry has an allocated pointer to free.
                identityPointers[i] = Marshal.AllocHGlobal(identityBytes.Length == 0 ? 1 : identityBytes.Length);
                Marshal.Copy(identityBytes, 0, identityPointers[i], identityBytes.Length);
                // Names are copied as UTF-16 because RelativeFileName points at a wide string.
                namePointers[i] = Marshal.StringToHGlobalUni(relativeNames[i]);

                // One file time fills all four timestamps of the placeholder.
                long fileTime = modifiedUtc[i].ToFileTimeUtc();
                infos[i] = new CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = namePointers[i],
                    FsMetadata = new CF_FS_METADATA
                    {
                        CreationTime = fileTime,
                        LastAccessTime = fileTime,
                        LastWriteTime = fileTime,
                        ChangeTime = fileTime,
                        FileAttributes = CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK,
                        FileSize = sizes[i]
                    },
                    FileIdentity = identityPointers[i],
                    FileIdentityLength = (uint)identityBytes.Length,
                    Flags = CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC
                };
            }

            // Call-level flags are NONE because MARK_IN_SYNC is set on each entry instead. The
            // processed-entry count is discarded, so the per-entry Result values are the only
            // per-file outcome.
            int hr = CfCreatePlaceholders(baseDirectory, infos, (uint)count, CF_PLACEHOLDER_CREATE_FLAG_NONE, out _);
            // results[i] is the Result the native call wrote into entry i, so callers can tell
            // which names failed whatever the batch HRESULT says.
            results = new int[count];
            for (int i = 0; i < count; i++) results[i] = infos[i].Result;
            return hr;
        }
        finally
        {
            // Zero pointers mark entries the loop never reached; they are skipped.
            for (int i = 0; i < count; i++)
            {
                if (namePointers[i] != IntPtr.Zero) Marshal.FreeHGlobal(namePointers[i]);
                if (identityPointers[i] != IntPtr.Zero) Marshal.FreeHGlobal(identityPointers[i]);
            }
        }
    }

    /// <summary>
    /// Delivers one byte range of a placeholder's content inside a fetch-data
    /// callback. The parameter block is the 40-byte x64 transfer-data layout.
    /// </summary>
    public static int TransferData(long connectionKey, long transferKey, long requestKey, nint buffer, long offset, long length, int completionStatus)
    {
        // The three keys come from the callback being answered; StructSize is the managed size of
        // CF_OPERATION_INFO.
        CF_OPERATION_INFO info = new()
        {
            StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
            Type = CF_OPERATION_TYPE_TRANSFER_DATA,
            ConnectionKey = connectionKey,
            TransferKey = transferKey,
            RequestKey = requestKey
        };

        // Buffer must point at Length bytes that stay valid until CfExecute returns, and Offset is
        // the file position they belong at; completionStatus is passed through unchanged, for
        // example STATUS_SUCCESS for a normal transfer.
        CF_OPERATION_PARAMETERS_TRANSFER_DATA parameters = new()
        {
            ParamSize = 40,
            Flags = 0,
            CompletionStatus = completionStatus,
            Buffer = buffer,
            Offset = offset,
            Length = length
        };

        // Returns the HRESULT; nothing is thrown on failure.
        return CfExecute(ref info, ref parameters);
    }

    /// <summary>
    /// Metadata, identity and range array are passed as raw pointers, so the caller marshals and
    /// frees them; a DehydrateRangeArray points at CF_FILE_RANGE entries.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfUpdatePlaceholder(
        nint FileHandle,
        nint FsMetadata,
        nint FileIdentity,
        uint FileIdentityLength,
        nint DehydrateRangeArray,
        uint DehydrateRangeCount,
        uint UpdateFlags,
        nint UpdateUsn,
        nint Overlapped);

    /// <summary>
    /// Takes an open handle and a byte range; CF_EOF as Length covers through the end of the file,
    /// and DehydrateFlags takes CF_DEHYDRATE_FLAG_* values.
    /// </summary>
    [DllImport(CFAPI, ExactSpelling = true)]
    public static extern int CfDehydratePlaceholder(
        nint FileHandle,
        long StartingOffset,
        long Length,
        uint DehydrateFlags,
        nint Overlapped);
}
