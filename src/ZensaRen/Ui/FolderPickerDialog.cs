using System.Runtime.InteropServices;

namespace ZensaRen.Ui
{
    public static partial class FolderPicker
    {
        /// <summary>The shell's Common Item Dialog (CLSID_FileOpenDialog), used through IFileDialog.</summary>
        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        [ClassInterface(ClassInterfaceType.None)]
        private class FileOpenDialog
        {
        }
    }
}
