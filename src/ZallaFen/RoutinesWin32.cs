/*
 * Small Windows helpers: the current user's name, a test for a Server edition read from the
 * registry, and bringing one of this process's forms back to the front by its window handle.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZallaFen
{
    public class RoutinesWin32
    {
        public static string WindowsUserName
        {
            get { return Environment.UserName; }
        }

        public static class OSInfo
        {
            /// <summary>
            /// True only on a Windows Server edition
            /// </summary>
            public static bool IsWindowsServer()
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return false;
                }
                // The value is read with an empty default, so when the value is absent the text
                // does not start with Server and the result is false.
                return DataHandler.CString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", "")).StartsWith("Server");
            }
        }

        public static class Window
        {
            /// <summary>
            /// Brings the form with this handle to the front
            /// </summary>
            public static void Activate(IntPtr hWnd)
            {
                // Control.FromHandle finds only controls created in this process, so a handle of
                // another program's window, or of a control that is not a Form, makes the call do
                // nothing.
                Form frmX = Control.FromHandle(hWnd) as Form;
                if (frmX != null)
                {
                    // Only a minimised form is changed, and it comes back at normal size even if
                    // it was maximised before.
                    if (frmX.WindowState == FormWindowState.Minimized)
                    {
                        frmX.WindowState = FormWindowState.Normal;
                    }
                    frmX.Activate();
                }
            }
        }
    }
}
