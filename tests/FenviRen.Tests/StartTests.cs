/*
 * Starts the plug-in on an empty HOME and checks that the ping reply carries its version, start
 * stamp, response code 0 and echoed function id, that the database file exists and that the log
 * line is present.
 */
using System.IO;
using Xunit;

namespace FenviRen.Tests
{
    public class StartTests
    {
        [Fact]
        public void Ping_answers_after_a_start_on_a_new_home()
        {
            using (var plugin = new Plugin().Start())
            {
                var reply = plugin.Connect().Call(1);
                Assert.Equal("0.0.12.3", (string)reply["data"]["pluginVersion"]);
                Assert.True((int)reply["data"]["startTimeStamp"] > 0);
                Assert.Equal(0, (int)reply["responseCode"]);
                Assert.Equal("f1", (string)reply["functionId"]);
                Assert.True(File.Exists(Path.Combine(plugin.DataDir, "db", "fenviRen.db")));
                Assert.Contains("browser call=False", plugin.LogText);
            }
        }
    }
}
