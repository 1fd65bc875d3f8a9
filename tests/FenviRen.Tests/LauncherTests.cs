/*
 * Runs the launcher and regist executables from the build folder and checks how they start or end.
 * Given a pianoapp link, the launcher points the pianoApp registry command at itself and starts
 * the plug-in as a browser call. Any other argument gives a plain start.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace FenviRen.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void The_link_registers_the_launcher_and_starts_the_plugin_as_a_browser_call()
        {
            Process launcher;
            using (var plugin = new Plugin())
            {
                // A stale command is written first, so the assertion shows the launcher overwrites
                // it and quotes both its own path and %1.
                using (var command = Registry.ClassesRoot.CreateSubKey(@"pianoApp\shell\open\command"))
                    command.SetValue(string.Empty, "/old/place/Startup.exe %1");
                launcher = plugin.Run("Startup.exe", "pianoapp:68");
                plugin.WaitForPing();
                using (var command = Registry.ClassesRoot.OpenSubKey(@"pianoApp\shell\open\command"))
                    Assert.Equal("\"" + Plugin.BinDir + "/Startup.exe\" \"%1\"", (string)command.GetValue(string.Empty));
                Plugin.Until(() => plugin.LogText.Contains("browser call=True"), "the browser launch in the log");
                // The launcher holds its single-copy mutex while the plug-in runs.
                Assert.False(launcher.HasExited);
            }
            // Once disposing the plug-in stops it, the launcher must exit within ten seconds.
            Assert.True(launcher.WaitForExit(10000));
        }

        [Fact]
        public void Without_the_link_the_plugin_starts_as_a_plain_start()
        {
            using (var plugin = new Plugin())
            {
                plugin.Run("Startup.exe", "something-else");
                plugin.WaitForPing();
                Assert.Contains("browser call=False", plugin.LogText);
            }
        }

        [Fact]
        public void Regist_ends_when_its_input_ends()
        {
            using (var plugin = new Plugin())
            {
                Process regist = plugin.Run("regist.exe", "", redirectInput: true);
                // regist keeps running while its standard input is open, and closing that input
                // must end it.
                Assert.False(regist.WaitForExit(1000));
                regist.StandardInput.Close();
                Assert.True(regist.WaitForExit(10000));
            }
        }
    }
}
