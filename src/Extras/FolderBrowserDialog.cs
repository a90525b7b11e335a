using System;
using System.Runtime.InteropServices;

namespace GmadExtractor.Extras
{
    /// <summary>
    /// The Vista-style folder picker: the shell's common item dialog (FileOpenDialog) set to pick
    /// folders. It needs Windows Vista or later; check IsSupported first.
    /// </summary>
    internal class FolderBrowserDialog
    {
        private const uint FOS_PICKFOLDERS = 0x20;
        private const uint FOS_FORCEFILESYSTEM = 0x40;
        private const uint SIGDN_FILESYSPATH = 0x80058000;
        private const int ERROR_CANCELLED = unchecked((int)0x800704C7);

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        public static bool IsSupported
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
            }
        }

        /// <summary>
        /// The dialog has no room for a description, so it is shown only as the title, and only
        /// when IsDescriptionTitle is set.
        /// </summary>
        public bool IsDescriptionTitle { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The common item dialog always offers "New folder"; this is kept for the Windows Forms
        /// dialog's callers.
        /// </summary>
        public bool ShowNewFolderButton { get; set; }

        public string SelectedPath { get; set; }

        /// <summary>
        /// True when a folder was chosen, false when the dialog was cancelled.
        /// </summary>
        public bool? ShowDialog()
        {
            IFileDialog dialog = (IFileDialog)new FileOpenDialog();

            try
            {
                uint options;
                dialog.GetOptions(out options);
                dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);

                if (this.IsDescriptionTitle && this.Description != null)
                {
                    dialog.SetTitle(this.Description);
                }

                int result = dialog.Show(GetActiveWindow());
                if (result == ERROR_CANCELLED)
                {
                    return false;
                }
                Marshal.ThrowExceptionForHR(result);

                IShellItem item;
                string path;
                dialog.GetResult(out item);
                item.GetDisplayName(SIGDN_FILESYSPATH, out path);
                Marshal.ReleaseComObject(item);

                this.SelectedPath = path;
                return true;
            }
            finally
            {
                Marshal.ReleaseComObject(dialog);
            }
        }

        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }

        /// <summary>
        /// The methods this class does not call only hold their places in the interface's table.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig]
            int Show(IntPtr parent);
            void SetFileTypes();
            void SetFileTypeIndex();
            void GetFileTypeIndex();
            void Advise();
            void Unadvise();
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder();
            void SetFolder();
            void GetFolder();
            void GetCurrentSelection();
            void SetFileName();
            void GetFileName();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel();
            void SetFileNameLabel();
            void GetResult(out IShellItem item);
        }

        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler();
            void GetParent();
            void GetDisplayName(uint type, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        }
    }
}
