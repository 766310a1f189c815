/*
 * Declares two user32 calls, one turning a window's client coordinates into screen coordinates and
 * one moving and resizing a window, plus a sequential POINT matching the native layout.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using Point = System.Windows.Point;

namespace Valdemex.Launcher {
    internal static class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public  struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }

            public POINT(Point pt)
            {
                // Convert.ToInt32 rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
                X = System.Convert.ToInt32(pt.X);
                Y = System.Convert.ToInt32(pt.Y);
            }
        }

        /// <summary>
        /// The point is passed by ref because the call rewrites it in place with screen
        /// coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        internal  static extern bool ClientToScreen(
            IntPtr hWnd,
            ref POINT lpPoint);

        [DllImport("user32.dll")]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, Boolean bRepaint);
    }
    
}
