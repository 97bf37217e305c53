using System;
using System.Runtime.InteropServices;

namespace Sv2Updater
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Windows' SendMessage (user32), used for a progress bar's state and colour.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
