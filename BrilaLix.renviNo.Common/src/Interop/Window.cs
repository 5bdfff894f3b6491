using System;
using System.Runtime.InteropServices;

namespace BrilaLix.renviNo.Common.Interop
{
    /// <summary>
    /// The user32 window functions the programs call to find another program's window and send it a message.
    /// </summary>
    public static class Window
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
