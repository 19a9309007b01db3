/*
 * Keeps one text secret in the Windows Credential Manager through advapi32 calls. It is stored as
 * a generic credential keyed by the identity's CredentialTarget, with the provider name as the
 * user name. Read, Write and Delete all act on that single target and translate Win32 results into
 * the sign-in layer's result types. The text is stored UTF-8 encoded in the credential blob.
 */
using System.Runtime.InteropServices;
using System.Text;
using SolviDor.App.Native;
using SolviDor.Core.SignIn;

namespace SolviDor.App.Credentials;

public sealed class CredentialStore : ICredentialStore
{
    /// <summary>
    /// Values whose UTF-8 form exceeds this byte count are refused before the API is called.
    /// </summary>
    public const int MaxBlobBytes = 2560;

    /// <summary>
    /// Win32 error code reported for empty or oversize values that were never passed to CredWriteW.
    /// </summary>
    private const int ErrorInvalidParameter = 87;

    private readonly string _target;
    private readonly string _userName;

    public CredentialStore(AppIdentity identity)
    {
        _target = identity.CredentialTarget;
        _userName = identity.ProviderName;
    }

    public ReadResult Read()
    {
        if (!Advapi32.CredReadW(_target, Advapi32.CRED_TYPE_GENERIC, 0, out var ptr))
        {
            // The error is read immediately after the failed call. Not-found becomes NotFound, and
            // any other code is reported as Unreachable with that code.
            var error = Marshal.GetLastWin32Error();
            return error == Advapi32.ErrorNotFound
                ? ReadResult.NotFound()
                : ReadResult.Unreachable(error);
        }

        try
        {
            var credential = (Advapi32.CREDENTIAL)Marshal.PtrToStructure(ptr, typeof(Advapi32.CREDENTIAL))!;
            // An empty blob, or text that is empty after trimming whitespace, counts as NotFound
            // rather than as a found value.
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
                return ReadResult.NotFound();

            var buffer = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, buffer, 0, buffer.Length);
            var text = Encoding.UTF8.GetString(buffer).Trim();
            return text.Length == 0 ? ReadResult.NotFound() : ReadResult.Found(text);
        }
        finally
        {
            // The buffer from CredReadW is freed on every path, including the early NotFound
            // returns.
            Advapi32.CredFree(ptr);
        }
    }

    public WriteResult Write(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length == 0 || bytes.Length > MaxBlobBytes)
            return new WriteResult(false, ErrorInvalidParameter);

        // Whether or not the write succeeds, the unmanaged copy is zeroed byte by byte before
        // being freed, and the managed array is cleared.
        var pointer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            var credential = new Advapi32.CREDENTIAL
            {
                Type = Advapi32.CRED_TYPE_GENERIC,
                TargetName = _target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = pointer,
                Persist = Advapi32.CRED_PERSIST_LOCAL_MACHINE,
                UserName = _userName,
            };

            var ok = Advapi32.CredWriteW(ref credential, 0);
            return new WriteResult(ok, ok ? 0 : Marshal.GetLastWin32Error());
        }
        finally
        {
            for (var i = 0; i < bytes.Length; i++)
                Marshal.WriteByte(pointer, i, 0);
            Marshal.FreeHGlobal(pointer);
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    public bool Delete()
    {
        if (Advapi32.CredDeleteW(_target, Advapi32.CRED_TYPE_GENERIC, 0))
            return true;

        // Deleting a credential that is already absent still counts as success, so Delete can be
        // repeated.
        return Marshal.GetLastWin32Error() == Advapi32.ErrorNotFound;
    }
}
