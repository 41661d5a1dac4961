/*
 * Asks the user for a folder and returns its path, or null on cancel. Pick drives the shell's COM
 * file dialog in folder mode through the interfaces declared below, and on any exception falls
 * back to an OpenFileDialog where the chosen file's directory is the result. PickShowingCad
 * reverses the preference: it shows an OpenFileDialog that lists DWG files but accepts a
 * placeholder file name, and falls back to Pick if that throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace ZensaRen.Ui
{
    public static partial class FolderPicker
    {
        private const uint FOS_PICKFOLDERS = 0x20;
        private const uint FOS_FORCEFILESYSTEM = 0x40;
        private const uint FOS_PATHMUSTEXIST = 0x800;
        /// <summary>
        /// Asks GetDisplayName for a real file-system path rather than a display label.
        /// </summary>
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string path,
            IntPtr bindCtx,
            ref Guid riid,
            out IShellItem item);

        public static string Pick(IntPtr owner, string title, string startFolder)
        {
            try
            {
                IFileDialog dialog = (IFileDialog)new FileOpenDialog();
                try
                {
                    // The current options are read first so the dialog's defaults are kept when
                    // the folder flags are added.
                    dialog.GetOptions(out uint options);
                    dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                    if (!string.IsNullOrEmpty(title))
                    {
                        dialog.SetTitle(title);
                    }
                    if (!string.IsNullOrEmpty(startFolder) && Directory.Exists(startFolder))
                    {
                        Guid iid = typeof(IShellItem).GUID;
                        // An HRESULT of 0 means success. Otherwise the start folder is skipped and
                        // the dialog opens at its default location.
                        if (SHCreateItemFromParsingName(startFolder, IntPtr.Zero, ref iid, out IShellItem start) == 0)
                        {
                            dialog.SetFolder(start);
                        }
                    }
                    // Show uses PreserveSig, so a cancel or error comes back as a nonzero code and
                    // returns null here instead of reaching the fallback.
                    if (dialog.Show(owner) != 0)
                    {
                        return null;   // cancelled
                    }
                    dialog.GetResult(out IShellItem result);
                    result.GetDisplayName(SIGDN_FILESYSPATH, out string path);
                    return path;
                }
                finally
                {
                    // Runs on every path out of the try, including the cancel return, so the COM
                    // object is released each time.
                    Marshal.ReleaseComObject(dialog);
                }
            }
            catch
            {
                // Fallback: the regular file dialog; the folder of the picked file is the result.
                OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = title + Localization.UiStrings.SelectSearchFolder(),
                    Filter = Localization.UiStrings.DwgFilter()
                };
                try
                {
                    // The start folder is applied only if it exists; an exception here never stops
                    // the dialog from opening.
                    if (Directory.Exists(startFolder))
                    {
                        dialog.InitialDirectory = startFolder;
                    }
                }
                catch { /* not worth failing the pick over */ }
                return dialog.ShowDialog() == true ? Path.GetDirectoryName(dialog.FileName) : null;
            }
        }

        /// <summary>
        /// The owner window parents the dialog when it is given. ownerHandle is used only if this
        /// dialog throws and Pick takes over.
        /// </summary>
        public static string PickShowingCad(Window owner, IntPtr ownerHandle, string title, string startFolder)
        {
            try
            {
                // ValidateNames and CheckFileExists off let the placeholder name be accepted in
                // any folder. CheckPathExists still requires the folder to exist, and AddExtension
                // off stops an extension being appended to the placeholder.
                OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = title,
                    Filter = Localization.UiStrings.DwgFilter(),
                    FileName = Localization.UiStrings.FolderFileName(),
                    ValidateNames = false,
                    CheckFileExists = false,
                    CheckPathExists = true,
                    AddExtension = false
                };
                if (Directory.Exists(startFolder))
                {
                    dialog.InitialDirectory = startFolder;
                }
                bool? shown = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
                if (shown != true)
                {
                    return null;
                }
                return Path.GetDirectoryName(dialog.FileName);
            }
            catch
            {
                return Pick(ownerHandle, title, startFolder);
            }
        }

        /// <summary>
        /// These methods must stay in the native interface's slot order, because calls bind by
        /// position; inserting or reordering a member would invoke the wrong slot.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bindCtx, ref Guid handler, ref Guid riid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// Only the leading slots up to GetResult are declared, which is all this code calls; their
        /// order must match the native interface the same way.
        /// </summary>
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig]
            int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr filterSpec);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem folder);
            void SetFolder(IShellItem folder);
            void GetFolder(out IShellItem folder);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
        }
    }
}
