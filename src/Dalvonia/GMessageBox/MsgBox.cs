using System;
using System.Windows.Forms;

namespace GMessageBox
{
    // The message box the restore and password-check programs show: the system's one.
    public static class MsgBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        }
    }

    // The user32/shlwapi calls of the message boxes and forms, done with what WinForms has (Mono has no user32).
    public static class Win32
    {
        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
                return false;
            form.Activate();
            return true;
        }

        public static bool PathIsUNC(string path)
        {
            return path != null && path.StartsWith(@"\\");
        }
    }
}
