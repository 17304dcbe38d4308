/*
 * Declares the Win32 calls the program uses for hotkeys, low-level hooks, window enumeration,
 * focus and messages. It also wraps two DWM queries in helpers that fall back instead of throwing.
 * Any failure of the DWM call, including an exception from the call itself, becomes a plain
 * result: a GetWindowRect rectangle or Rectangle.Empty for the bounds, and false for the cloak
 * test.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace PSnap
{
    static class Native
    {
        public const int WM_HOTKEY = 0x0312;
        public const int MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
        [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(IntPtr hWnd, int id, int mods, int vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        /// <summary>
        /// Bound by name to the wide-character export.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Reached only through WindowBounds, which passes a RECT and its size.
        /// </summary>
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out RECT value, int size);
        /// <summary>
        /// A second binding of the same export with an int out parameter, used by IsCloaked.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmGetWindowAttributeInt(IntPtr hWnd, int attr, out int value, int size);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);

        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int id, LowLevelProc proc, IntPtr mod, uint thread);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string name);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            /// <summary>
            /// Sequential fields in native order; Right and Bottom are exclusive, so ToRectangle
            /// gives a width of Right-Left.
            /// </summary>
            public int Left, Top, Right, Bottom;
            public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
        }

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        public delegate IntPtr LowLevelProc(int code, IntPtr w, IntPtr l);

        /// <summary>窗口不含阴影的真实矩形。GetWindowRect 含 DWM 不可见阴影边框，会把截图撑大一片。</summary>
        public static Rectangle WindowBounds(IntPtr hWnd)
        {
            // The DWM rectangle is used only when the call returns 0 and the size is positive; the
            // catch also covers the call itself failing.
            try { RECT r; if (DwmGetWindowAttribute(hWnd, 9, out r, Marshal.SizeOf(typeof(RECT))) == 0)
                { var b = r.ToRectangle(); if (b.Width > 0 && b.Height > 0) return b; } }
            catch { }
            RECT fallback;
            // When both lookups fail, the result is Rectangle.Empty.
            return GetWindowRect(hWnd, out fallback) ? fallback.ToRectangle() : Rectangle.Empty;
        }

        public static bool IsCloaked(IntPtr hWnd)
        {
            // Cloaked only when the query succeeds with a nonzero value; returned and thrown
            // errors both count as not cloaked.
            try { int v; return DwmGetWindowAttributeInt(hWnd, 14, out v, 4) == 0 && v != 0; }
            catch { return false; }
        }
    }
}
