/*
 * Single-instance launcher. The process that wins a named mutex registers a URL protocol pointing
 * back to this executable, then starts the plugin beside it and waits. A later process broadcasts
 * the show message instead. Every exception is swallowed.
 */
using Microsoft.Win32;
using FenviRen.Utility;
using System;
using System.Diagnostics;
using System.Threading;

namespace Startup
{
    internal class Program
    {
        private static Mutex mutex = new Mutex(true, "{SICULA-061186-8F6F0AC4-B9A1-45fd-A8CF-72F04E6BDE8F68}");

        private static void Main(string[] args)
        {
            try
            {
                // With a zero timeout this test does not block. It succeeds in the process that
                // created and owns the mutex, and fails while another process holds it.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    try
                    {
                        try
                        {
                            // Registration sits in its own try, so a failure such as no write
                            // access to the classes root still lets the plugin launch.
                            RegisterMyProtocol();
                        }
                        catch (Exception)
                        {
                        }
                        runApp(AppDomain.CurrentDomain.BaseDirectory + "FenviRenPlugin.exe", args);
                    }
                    catch (Exception)
                    {
                    }
                    // Ownership is released only after the launch call returns, and that call waits
                    // for the plugin to exit, so a second link while it runs goes to the broadcast.
                    mutex.ReleaseMutex();
                }
                else
                {
                    // The running instance can only recognize this message through the shared
                    // registered id. Neither parameter carries data.
                    NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void RegisterMyProtocol()
        {
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("pianoApp");
            if (key == null)
            {
                // The empty-named default value and the empty "URL Protocol" value are what mark
                // this key as a URL scheme handler.
                key = Registry.ClassesRoot.CreateSubKey("pianoApp");
                key.SetValue(string.Empty, "URL: pianoApp Protocol");
                key.SetValue("URL Protocol", string.Empty);
                //command key
                RegistryKey protocolKey = key;
                key = key.CreateSubKey(@"shell\open\command");
                protocolKey.Close();
            }
            else
            {
                // Reopened writable so the command path follows wherever the launcher now lives;
                // a missing command key is made again.
                key.Close();
                RegistryKey protocolKey = Registry.ClassesRoot.OpenSubKey("pianoApp", true);
                key = protocolKey.CreateSubKey(@"shell\open\command");
                protocolKey.Close();
            }
            // "%1" receives the whole link, for example pianoapp:68, which then arrives as args[0]
            // in Main.
            key.SetValue(string.Empty, "\"" + AppDomain.CurrentDomain.BaseDirectory + "Startup.exe\" \"%1\"");
            key.Close();
        }

        public static void runApp(String path, String[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            try
            {
                if (args.Length > 0)
                {
                    // Only this exact, case-sensitive string is forwarded. Any other argument is
                    // dropped, and the plugin starts with no arguments.
                    if (args[0].Equals("pianoapp:68"))
                    {
                        info.Arguments = "pianoapp:68";
                    }
                }
            }
            catch (Exception)
            {
            }
            info.FileName = path;
            try
            {
                Process p = Process.Start(info);
                // Process.Start can return null when no new process is started, so the wait is
                // skipped in that case.
                p?.WaitForExit();
            }
            catch (Exception)
            {
            }
        }
    }
}
