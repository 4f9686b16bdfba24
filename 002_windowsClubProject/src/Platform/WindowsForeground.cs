/*
 * Windows window helpers for the main window's start-up check: whether it is minimised, a short
 * description of its state and of the window that has the focus, and bringing it to the front.
 * Windows only; the handle is the native window handle.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace windowsClubProject.Platform
{
    public static class WindowsForeground
    {
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        private const int SW_RESTORE = 9;

        public static bool IsMinimised(nint handle) => IsIconic(handle);

        // @example "minimised, visible; the focus is on \"Inbox - Mail\" (olk)"
        public static string Describe(nint handle)
        {
            string state = IsIconic(handle) ? "minimised" : IsZoomed(handle) ? "maximised" : "normal";
            state += IsWindowVisible(handle) ? ", visible" : ", hidden";
            IntPtr front = GetForegroundWindow();
            if (front == handle) return state + "; in the foreground";
            if (front == IntPtr.Zero) return state + "; no window has the focus";
            return state + "; the focus is on " + WindowName(front);
        }

        // Restores a minimised window, puts it on top and asks for the focus. Windows may keep
        // the focus with another program; the result says whether the window got it.
        public static bool BringToFront(nint handle)
        {
            if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
            BringWindowToTop(handle);
            SetForegroundWindow(handle);
            return GetForegroundWindow() == handle;
        }

        // The window's title and its program's name
        private static string WindowName(IntPtr window)
        {
            StringBuilder title = new StringBuilder(256);
            GetWindowText(window, title, title.Capacity);
            string program = "?";
            try
            {
                GetWindowThreadProcessId(window, out uint pid);
                using (Process p = Process.GetProcessById((int)pid)) program = p.ProcessName;
            }
            catch { }
            return "\"" + title + "\" (" + program + ")";
        }
    }
}
