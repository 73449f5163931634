using System;
using System.Runtime.InteropServices;

namespace StatService.Tests
{
    /// <summary>
    /// Makes the tests' input on the desktop of the user32 stand-in (stubs/user32.c).
    /// </summary>
    internal static class Desktop
    {
        /// <summary>
        /// ExactSpelling binds to the W export by name, so strings go as UTF-16 and non-ASCII
        /// captions survive.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr CreateWindowExW(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        internal static extern bool DestroyWindow(IntPtr window);

        /// <summary>
        /// Top-level window of class "Window" with no style or parent; the caller must destroy it.
        /// </summary>
        internal static IntPtr CreateWindow(string caption, int x, int y, int width, int height)
        {
            return CreateWindowExW(0, "Window", caption, 0, x, y, width, height, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
