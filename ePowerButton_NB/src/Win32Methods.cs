/*
 * Wraps Win32 calls for screen DPI and for ending the Windows session. DoExitWin first opens the
 * current process token and enables the shutdown privilege in it, and only then asks ExitWindowsEx
 * to end the session with the caller's flags. App.Main calls it with EWX_SHUTDOWN alone, or
 * combined with EWX_HYBRID_SHUTDOWN. The two DPI properties read a device capability of the screen
 * device context.
 */
using System;
using System.Runtime.InteropServices;

namespace ePowerButton_NB
{
    class Win32Methods
    {
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        internal const int EWX_LOGOFF = 0x00000000;
        internal const int EWX_SHUTDOWN = 0x00000001;
        internal const int EWX_REBOOT = 0x00000002;
        internal const int EWX_FORCE = 0x00000004;
        internal const int EWX_POWEROFF = 0x00000008;
        internal const int EWX_RESTARTAPPS = 0x00000040;
        internal const int EWX_HYBRID_SHUTDOWN = 0x00400000;

        /// <summary>
        /// Pack = 1 puts Count, Luid and Attr back to back in 16 bytes, matching a TOKEN_PRIVILEGES
        /// block with exactly one privilege entry, so Count must stay 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] 
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int Index);
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr Hwnd);        
        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr Hwnd, IntPtr hdc);
        [DllImport("shell32.dll")]
        public static extern int ShellExecute(IntPtr hwnd, string lpszOp, string lpszFile, string lpszParams, string lpszDir, int FsShowCmd);
        [DllImport("user32.dll")]
        public static extern void LockWorkStation();
        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);
        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        public static double GetDpiX
        {
            get
            {
                IntPtr hdc = IntPtr.Zero;
                // A zero window handle makes GetDC return the device context of the whole screen,
                // so the result is the screen's pixels per logical inch.
                hdc = Win32Methods.GetDC(hdc);
                // The int from GetDeviceCaps widens to double, e.g. 96 at 100% display scaling.
                int dpi = Win32Methods.GetDeviceCaps(hdc, LOGPIXELSX);
                Win32Methods.ReleaseDC(IntPtr.Zero, hdc);
                return dpi;
            }
        }
        public static  double GetDpiY
        {
            get
            {
                IntPtr hdc = IntPtr.Zero;
                hdc = Win32Methods.GetDC(hdc);
                int dpi = Win32Methods.GetDeviceCaps(hdc, LOGPIXELSY);
                Win32Methods.ReleaseDC(IntPtr.Zero, hdc);
                return dpi;
            }
        }
        public static void DoExitWin(int flg)
        {
            IntPtr proc = GetCurrentProcess();
            TokPriv1Luid tkp;
            IntPtr htok = IntPtr.Zero;
            // The token is opened with TOKEN_ADJUST_PRIVILEGES because the AdjustTokenPrivileges
            // call below needs that right to switch the privilege on.
            OpenProcessToken(proc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tkp.Count = 1;
            tkp.Luid = 0;
            tkp.Attr = SE_PRIVILEGE_ENABLED;
            // Fills in the identifier of SeShutdownPrivilege in place, replacing the zero set just
            // above.
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tkp.Luid);
            AdjustTokenPrivileges(htok, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);
            CloseHandle(htok);
            // Reason code 0 is passed and the flags pick the action, e.g. EWX_SHUTDOWN |
            // EWX_HYBRID_SHUTDOWN gives 0x00400001, a shutdown prepared for fast startup.
            ExitWindowsEx(flg, 0);
        }

    }
}
