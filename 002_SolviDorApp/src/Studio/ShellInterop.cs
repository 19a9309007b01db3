/*
 * Declares the native layouts needed to call the Windows shell from managed code: the struct
 * passed to SHFileOperationW and three COM interfaces for the common file-open dialog and its
 * results. The dialog yields an IShellItem for one pick or an IShellItemArray for several, and
 * each item's GetDisplayName gives its path. The runtime maps these declarations straight onto
 * native memory and vtables, so field order, member order and types must stay as they are.
 */
using System.Runtime.InteropServices;

namespace SolviDor.App.Studio;

/// <summary>SHFILEOPSTRUCTW for SHFileOperationW (the Recycle Bin delete).</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct SHFILEOPSTRUCT
{
    /// <summary>
    /// Sequential layout with Unicode strings; each field keeps its native size, so fFlags stays a
    /// 16-bit ushort.
    /// </summary>
    public IntPtr hwnd;
    public uint wFunc;
    /// <summary>
    /// Marshaled as one null-terminated wide string; the shell reads pFrom as a list ended by an
    /// empty entry, so the caller must put the extra null inside the string.
    /// </summary>
    [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
    [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
    public ushort fFlags;
    /// <summary>
    /// Marshaled as the 4-byte Win32 BOOL.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
    public IntPtr hNameMappings;
    [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
}

/// <summary>The shell's item (IShellItem), only as far as reading its file-system path.</summary>
[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellItem
{
    /// <summary>
    /// Methods fill the vtable slots after IUnknown in declaration order; methods that are never
    /// called still hold their slots.
    /// </summary>
    void BindToHandler(IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppv);
    void GetParent(out IShellItem ppsi);
    /// <summary>
    /// The out string is copied into managed memory, and the marshaler frees the native buffer.
    /// </summary>
    void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
    void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
    void Compare(IShellItem psi, uint hint, out int piOrder);
}

/// <summary>The multi-selection result of the file-open dialog (IShellItemArray).</summary>
[ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellItemArray
{
    void BindToHandler(IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppvOut);
    void GetPropertyStore(int flags, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppv);
    void GetPropertyDescriptionList(IntPtr keyType, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppv);
    void GetAttributes(int attribFlags, uint sfgaoMask, out uint psfgaoAttribs);
    void GetCount(out uint pdwNumItems);
    void GetItemAt(uint dwIndex, out IShellItem ppsi);
    void EnumItems(out IntPtr ppenumShellItems);
}

/// <summary>
/// The common file-open dialog (IFileOpenDialog: IFileDialog: IModalWindow), in vtable order;
/// members the Studio does not call take raw pointers.
/// </summary>
[ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFileOpenDialog
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int, so a cancelled dialog comes back as a non-zero
    /// code; the other methods throw a COMException on failure.
    /// </summary>
    [PreserveSig] int Show(IntPtr parent);
    void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
    void SetFileTypeIndex(uint iFileType);
    void GetFileTypeIndex(out uint piFileType);
    void Advise(IntPtr pfde, out uint pdwCookie);
    void Unadvise(uint dwCookie);
    void SetOptions(uint fos);
    void GetOptions(out uint pfos);
    void SetDefaultFolder(IShellItem psi);
    void SetFolder(IShellItem psi);
    void GetFolder(out IShellItem ppsi);
    void GetCurrentSelection(out IShellItem ppsi);
    void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
    void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
    void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
    void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
    void GetResult(out IShellItem ppsi);
    void AddPlace(IShellItem psi, int fdap);
    void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
    void Close(int hr);
    void SetClientGuid([MarshalAs(UnmanagedType.LPStruct)] Guid guid);
    void ClearClientData();
    void SetFilter(IntPtr pFilter);
    /// <summary>
    /// Used after a multi-select dialog; GetResult serves the single pick.
    /// </summary>
    void GetResults(out IShellItemArray ppenum);
    void GetSelectedItems(out IShellItemArray ppsai);
}
