using System;
using System.Runtime.InteropServices;

namespace Valdemex.Utils
{
    /// <summary>
    /// The system menu of a window, for adding commands to it. Its items send WM_SYSCOMMAND with
    /// their id in wParam.
    /// </summary>
    public class SystemMenu
    {
        public const int WM_SYSCOMMAND = 0x0112;
        private const int MF_STRING = 0x0000;
        private const int MF_SEPARATOR = 0x0800;

        private readonly IntPtr menu;

        private SystemMenu(IntPtr menu)
        {
            this.menu = menu;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        public static SystemMenu FromHandle(IntPtr hwnd)
        {
            return new SystemMenu(GetSystemMenu(hwnd, false));
        }

        public void AppendSeparator()
        {
            AppendMenu(menu, MF_SEPARATOR, 0, null);
        }

        public void AppendMenu(int id, string text)
        {
            AppendMenu(menu, MF_STRING, id, text);
        }
    }
}
