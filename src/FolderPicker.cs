/*
 * Shows the Windows shell's folder chooser through COM and returns the chosen folder's file system
 * path, or null when the dialog returns any non-zero result. Pick sets folder-only and
 * file-system-only options and a title. When it is given a folder that exists, it opens there. The
 * dialog is owned by the given window's handle, and the COM object is released in finally whether
 * the choice succeeds, is cancelled or throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GModAddonShrinker {
// Opens the Windows Explorer folder picker using its own dialog object.
static class FolderPicker {
    /// <summary>
    /// Flags combined in SetOptions: pick folders rather than files, and accept only items that
    /// have a file system path.
    /// </summary>
    const uint FOS_PICKFOLDERS = 0x00000020;
    const uint FOS_FORCEFILESYSTEM = 0x00000040;
    /// <summary>
    /// Passed to GetDisplayName to ask for the item's file system path.
    /// </summary>
    const uint SIGDN_FILESYSPATH = 0x80058000u;

    // Windows' own file open dialog (CLSID_FileOpenDialog).
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    class FileOpenDialogCom { }

    /// <summary>
    /// COM interop calls methods by slot, so these declarations must stay in exactly this order;
    /// removing or reordering one would call a different native method.
    /// </summary>
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOpenDialog {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so a cancel can be told apart from
        /// success.
        /// </summary>
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(uint count, IntPtr filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int place);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
        void GetResults(out IntPtr items);
        void GetSelectedItems(out IntPtr items);
    }

    /// <summary>
    /// The same slot-order rule applies to these five methods.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem {
        void BindToHandler(IntPtr bc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attribs);
        void Compare(IShellItem other, uint hint, out int order);
    }

    /// <summary>
    /// With PreserveSig false, a failing HRESULT becomes an exception, which the catch around the
    /// call swallows.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(
        string path, IntPtr bc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

    public static string Pick(Window owner, string title, string startIn) {
        var dialog = (IFileOpenDialog)new FileOpenDialogCom();
        try {
            dialog.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);
            dialog.SetTitle(title);
            // A missing or unopenable start folder only loses the starting place, and the dialog
            // opens at its default.
            if (!string.IsNullOrEmpty(startIn) && Directory.Exists(startIn)) {
                try {
                    IShellItem start;
                    SHCreateItemFromParsingName(startIn, IntPtr.Zero,
                        typeof(IShellItem).GUID, out start);
                    dialog.SetFolder(start);
                } catch { /* could not open there */ }
            }
            // Without an owner the handle is zero and the dialog has no owner window.
            IntPtr hwnd = owner != null
                ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
            if (dialog.Show(hwnd) != 0) return null;      // cancelled
            IShellItem result;
            dialog.GetResult(out result);
            string path;
            result.GetDisplayName(SIGDN_FILESYSPATH, out path);
            return path;
        } finally {
            Marshal.ReleaseComObject(dialog);
        }
    }
}
}
