using System.Runtime.InteropServices;

namespace SolviDor.App.Native;

/// <summary>The Credential Manager's generic credentials (advapi32 Cred* functions).</summary>
internal static class Advapi32
{
    public const uint CRED_TYPE_GENERIC = 1;
    public const uint CRED_PERSIST_LOCAL_MACHINE = 2;
    /// <summary>ERROR_NOT_FOUND: no credential under that target.</summary>
    public const int ErrorNotFound = 1168;

    /// <summary>
    /// The field order and types must match the native CREDENTIAL layout exactly, or the marshalled
    /// pointers are misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        /// <summary>
        /// Length of the blob in bytes, not in characters.
        /// </summary>
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredReadW(string target, uint type, uint reservedFlag, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredDeleteW(string target, uint type, uint flags);

    /// <summary>
    /// Frees the buffer that a successful CredReadW returns; it is needed once for each such read.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern void CredFree(IntPtr buffer);
}
