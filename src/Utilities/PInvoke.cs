using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Windows;


namespace EvteTo.ViewClient.Utilities
{
    /// <summary>
    /// Win32 declarations for file handles, foreground-window control and window placement.
    /// </summary>
    public static class PInvoke
    {
        // Create File
        /// <summary>
        /// Function signature
        /// Read more: https://msdn.microsoft.com/en-us/library/windows/desktop/aa363858(v=vs.85).aspx
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr securityAttrs, uint dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        // Get Foreground Window
        /// <summary>
        /// Function signature
        /// Read more: https://msdn.microsoft.com/en-us/library/windows/desktop/ms633505(v=vs.85).aspx
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        // True = Lock SetForegroundWindow (only current processes are able to set the foreground window)
        // False = Unlock SetForegroundWindow (ALL processes are able to set the foreground window)
        public static uint LSFW_LOCK = 1;
        public static uint LSFW_UNLOCK = 2;

        /// <summary>
        /// Function signature
        /// Read more: https://msdn.microsoft.com/en-us/library/windows/desktop/ms633540(v=vs.85).aspx
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool LockSetForegroundWindow(uint mode);
        
        /// <summary>
        /// Private; reached through the Rect-returning overload below. The DLL search is limited to
        /// System32.
        /// </summary>
        [DllImport("User32", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool GetWindowRect(IntPtr hWnd, out InternalRECT lpRect);

        [DllImport("User32", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPos_uFlags uFlags);

        [DllImport("User32", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool IsWindow(IntPtr hWnd);

        /// <summary>
        /// Converts native left/top/right/bottom into position and size. For example, 10,20,110,70
        /// gives origin (10,20) and size 100×50. Returns Rect.Empty when the call fails.
        /// </summary>
        public static Rect GetWindowRect(IntPtr hWnd)
        {
            InternalRECT rect;
            if (GetWindowRect(hWnd, out rect))
            {
                return new Rect(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);
            }
            else
            {
                return Rect.Empty;
            }
        }
    }
}
