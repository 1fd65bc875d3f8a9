/*
 * Wraps two user32 calls for signaling between processes. Registering the same message name
 * returns the same id in every process, so a message posted to HWND_BROADCAST reaches another
 * instance's windows.
 */
using System;
using System.Runtime.InteropServices;

namespace FenviRen.Utility
{
    public class NativeMethods
    {
        [DllImport("user32", EntryPoint = "PostMessage")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32", EntryPoint = "RegisterWindowMessage")]
        public static extern int RegisterWindowMessage(string message);

        public const int HWND_BROADCAST = 0xffff;
        public static readonly int WM_SHOWME = NativeMethods.RegisterWindowMessage("WM_SHOWME");
    }
}
