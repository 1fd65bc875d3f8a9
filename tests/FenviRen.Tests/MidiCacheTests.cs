/*
 * Tests caching a MIDI song through call 6, which saves it, and call 5, which checks it. A save
 * scans the file and answers its tempo map and instruments, and call 5 answers the same again from
 * the cache. Bytes that do not parse are refused and leave no cache file behind.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenviRen.Tests
{
    public class MidiCacheTests
    {
        /// <summary>
        /// The scan of the test song must find 120 bpm from quarter 0, 150 bpm from quarter 2, and
        /// programs 40 and 0 on channels 0 and 1.
        /// </summary>
        private static void AssertScanned(JToken data)
        {
            var tempos = (JArray)data["tempoMapMidi"];
            Assert.Equal(new[] { 0.0, 2.0 }, tempos.Select(t => (double)t["quarterPos"]));
            Assert.Equal(new[] { 120.0, 150.0 }, tempos.Select(t => (double)t["bpm"]));
            var instruments = (JArray)data["instruments"];
            Assert.Equal(new[] { 0, 1 }, instruments.Select(i => (int)i["channel"]));
            Assert.Equal(new[] { 40, 0 }, instruments.Select(i => (int)i["program"]));
        }

        [Fact]
        public void Save_then_check_answers_the_tempo_map_and_the_instruments()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                var saved = c.Call(6, Songs.Save("song-1", Songs.TwoChannels()))["data"];
                Assert.Equal("SUCCESS", (string)saved["message"]);
                AssertScanned(saved);

                var check = c.Call(5, new { id = "song-1" })["data"];
                Assert.Equal("SUCCESS", (string)check["message"]);
                Assert.Equal("2026-12-01 10:00:00", (string)check["lastMidiModified"]);
                AssertScanned(check);
                // Cached encrypted, not as the plain file.
                Assert.NotEqual(Songs.TwoChannels(), File.ReadAllBytes(Path.Combine(plugin.DataDir, "cache", "song-1_Protected")));
            }
        }

        [Fact]
        public void Bad_bytes_are_not_cached_and_check_before_a_save_says_so()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                Assert.Equal("MIDI file was not cached yet!", (string)c.Call(5, new { id = "song-2" })["data"]["message"]);

                // Eight bytes cannot hold even the 14-byte MIDI header chunk, so the save answers
                // code 1 and writes no file.
                var bad = c.Call(6, Songs.Save("song-2", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }))["data"];
                Assert.Equal(1, (int)bad["code"]);
                Assert.Equal("MIDI did not save!", (string)bad["message"]);
                Assert.False(File.Exists(Path.Combine(plugin.DataDir, "cache", "song-2_Protected")));
                Assert.Equal("MIDI file was not cached yet!", (string)c.Call(5, new { id = "song-2" })["data"]["message"]);
            }
        }
    }
}
