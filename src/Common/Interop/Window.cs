/*
 * Declares user32's FindWindow, which finds a top-level window by class or title, and SendMessage,
 * which sends it a message and waits.
 */
using System;
using System.Runtime.InteropServices;

namespace BrilaLix.hyperDroid.Common.Interop
{
    public static class Window
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
