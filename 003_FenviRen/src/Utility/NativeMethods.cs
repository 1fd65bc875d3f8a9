/*
 * Declares the user32 PostMessage and RegisterWindowMessage imports and registers the WM_SHOWME
 * message id once, when the class is first used.
 */
using System;
using System.Runtime.InteropServices;

namespace FenviRen.Utility
{
    public class NativeMethods
    {
        public const int HWND_BROADCAST = 0xFFFF;
        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);
        public static readonly int WM_SHOWME = NativeMethods.RegisterWindowMessage("WM_SHOWME");
    }
}
