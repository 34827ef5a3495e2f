using System;
using System.Windows.Forms;

namespace CyraTia
{
    // The Windows folder dialog, owned by the setup window so it stays on top of it.
    internal static class FolderPicker
    {
        // Returns the chosen folder, or null when the user cancels.
        public static string Pick(IntPtr ownerHandle, string startFolder)
        {
            NativeWindow owner = new NativeWindow();
            owner.AssignHandle(ownerHandle);
            try
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.SelectedPath = startFolder;
                    return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
                }
            }
            finally
            {
                owner.ReleaseHandle();
            }
        }
    }
}
