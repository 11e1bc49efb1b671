/*
 * Declares the Windows user32 and shell32 entry points used to set the process's taskbar identity,
 * register a window message, walk top-level windows, find the process that owns a window and post
 * a message to it.
 */
using System;
using System.Runtime.InteropServices;

namespace Cleanup
{
    /// <summary>
    /// The user32 and shell32 calls the window and the single-instance check make.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Callback for EnumWindows; returning false stops the walk.
        /// </summary>
        internal delegate bool EnumWindowsProc(IntPtr hwnd, int lParam);

        /// <summary>
        /// With PreserveSig false, a failing HRESULT is thrown as an exception instead of being
        /// returned.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        internal static extern void SetCurrentProcessExplicitAppUserModelID(string appID);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, int lParam);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
