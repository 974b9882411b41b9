/*
 * Declares the user32 calls that LayeredForm uses to get and release the screen DC and to push its
 * bitmap into the layered window.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvonix.Deployment.Launcher
{
    internal static class User32
    {
        /// <summary>
        /// Passing a zero handle returns the screen DC; each one obtained has to go back through
        /// ReleaseDC.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr handle, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pprSrc, Int32 crKey, ref BLENDFUNCTION pblend, Int32 dwFlags);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern Int32 ReleaseDC(IntPtr hWnd, IntPtr hDc);
    }
}
