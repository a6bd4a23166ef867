/*
 * Declares three user32 imports: releasing mouse capture, sending a window message, and setting a
 * layered window's colour key and alpha.
 */
using System;
using System.Runtime.InteropServices;

namespace OBBETIX.VideoPlayer
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);
    }
}
