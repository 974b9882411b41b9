/*
 * Declares the GDI constants and memory device-context calls that LayeredForm needs to select its
 * bitmap into a DC before pushing it to the screen.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvonix.Deployment.Launcher
{
    static class Gdi32
    {
        public const byte AC_SRC_OVER = 0x00;

        public const byte AC_SRC_ALPHA = 0x01;

        /// <summary>
        /// Tells UpdateLayeredWindow to apply the BLENDFUNCTION's alpha settings.
        /// </summary>
        public const Int32 ULW_ALPHA = 0x00000002;

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hDc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hDc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hDc, IntPtr hObject);
    }
}
