/*
 * Plays the cached test song through the plug-in and checks the count-off, the metronome, the
 * channel volumes and stopping. The checks use timing, log and console text, and peaks in the
 * captured audio. Each test saves the song as song-1, prepares it with call 9, starts it with call
 * 12 followed by call 15, and stops it with call 10. Channel, metronome and count-off volumes are
 * set with calls 55, 56 and 59 before the prepare.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenviRen.Tests
{
    /// <summary>Song playback: count-off, metronome and the MIDI bank on the shared mixer.</summary>
    public class PlaybackTests
    {
        private const string Piano = "Stub Piano";

        /// <summary>Prepare (9) for the whole test song in 4/4 with the given count-off; audio adds or replaces fields.</summary>
        public static JToken Prepare(Client c, string songId, int ticks, int tickMs, object audio = null, int tempo = 120, bool tickTimes = true)
        {
            // Take keeps at most four ticks, one listed sound name per tick.
            var names = new[] { "oneSound", "twoSound", "threeSound", "fourSound" }.Take(ticks).ToArray();
            var data = JObject.FromObject(new
            {
                songId,
                timeSignature = new { beats = 4, beatType = 4 },
                tempo,
                startMeasure = 1, endMeasure = 2, startBeat = 1, endBeat = 4,
                startTime = 0, endTime = 2000, startPosition = 1,
                tickSpacing = tickMs,
                listCountOffSound = names,
                listCountOffTime = names.Select(n => tickMs).ToArray(),
            });
            // Merge adds or overwrites fields; without listCountOffTime, the count-off is timed by
            // tickSpacing.
            if (audio != null) data.Merge(JObject.FromObject(audio));
            if (!tickTimes) data.Remove("listCountOffTime");
            return c.Call(9, data, 60000)["data"];
        }

        /// <summary>A started plug-in with a keyboard and the test song saved as song-1.</summary>
        public static Plugin StartWithSong(out Client c)
        {
            // The keyboard is there so that keys pressed during playback can be recorded.
            var plugin = new Plugin(keyboards: Piano).Start();
            c = plugin.Connect();
            Assert.Equal(0, (int)c.Call(6, Songs.Save("song-1", Songs.TwoChannels()))["data"]["code"]);
            return plugin;
        }

        [Fact]
        public void A_song_plays_after_its_count_off_and_stop_returns_the_keys_played()
        {
            Client c;
            using (var plugin = StartWithSong(out c))
            {
                plugin.WaitForKeyboard(c, Piano + " 0");
                // Four ticks of 250 ms give a count-off duration of 1000.
                var prepared = Prepare(c, "song-1", 4, 250);
                Assert.Equal(0, (int)prepared["code"]);
                Assert.Equal(1000.0, (double)prepared["duration"]);

                long mark = plugin.CaptureFrames;
                // Timing starts before call 12 and is read after call 15 answers.
                var clock = Stopwatch.StartNew();
                Assert.Equal(0, (int)c.Call(12, new { songId = "song-1" })["data"]["code"]);
                var latency = c.Call(15)["data"];
                // State 2 (playing) comes only after the one-second count-off.
                Assert.InRange(clock.ElapsedMilliseconds, 1000, 5000);
                // The latency that call 15 answers must equal the audio compensation the plug-in
                // logs, and a measured audio value above zero must also be logged.
                int compensation = int.Parse(Regex.Match(plugin.LogText, @"COMPENSATION: AUDIO=(-?\d+)ms").Groups[1].Value);
                Assert.Equal(compensation, (int)latency["latency"]);
                Assert.Matches(@"MEASURED: AUDIO=[1-9]\d*ms", plugin.LogText);

                // Note 45 = 69 is A4; the stop answers it as the only event, at a time from 1 to
                // 3000.
                plugin.Key(Piano, "90 45 64");
                Thread.Sleep(1500);
                var stopped = c.Call(10)["data"];
                var evt = ((JArray)stopped["eventList"]).Single();
                Assert.Equal("A", (string)evt["noteList"][0]["pitch"]);
                Assert.Equal(4, (int)evt["noteList"][0]["octave"]);
                Assert.InRange((int)evt["time"], 1, 3000);

                // The count-off mixed one tick a listed sound; the song is heard after it.
                Assert.Contains("[CountOff] Mix 4 ticks", plugin.ConsoleText);
                Assert.DoesNotContain("Skip idx", plugin.LogText);
                // The mark plus 57,330 frames skips 1.3 seconds at 44,100 frames a second, past
                // the one-second count-off, so the peak comes from the song.
                float[] afterCountOff = plugin.Capture(mark + 44100 * 13 / 10);
                Assert.True(Plugin.Peak(afterCountOff) > 0.05f, "the song is heard");
            }
        }

        [Fact]
        public void Prepare_fails_for_a_song_not_cached_and_without_tick_times_counts_by_the_spacing()
        {
            Client c;
            using (var plugin = StartWithSong(out c))
            {
                // song-9 was never saved, so the prepare answers -1.
                Assert.Equal(-1, (int)Prepare(c, "song-9", 2, 250)["code"]);
                var prepared = Prepare(c, "song-1", 2, 250, tickTimes: false);
                Assert.Equal(0, (int)prepared["code"]);
                // Two ticks at a 250 ms spacing give 500 even without listed tick times.
                Assert.Equal(500.0, (double)prepared["duration"]);
                long mark = plugin.CaptureFrames;
                c.Call(12, new { songId = "song-1" });
                c.Call(15);
                Thread.Sleep(1000);
                Assert.True(Plugin.Peak(plugin.Capture(mark)) > 0.05f, "the song is heard");
            }
        }

        [Fact]
        public void Stop_during_the_count_off_ends_the_song_before_it_sounds()
        {
            Client c;
            using (var plugin = StartWithSong(out c))
            {
                // Four ticks of 500 ms make a two-second count-off; the stop comes half a second
                // in, so three silent seconds afterwards show that the song never started.
                Prepare(c, "song-1", 4, 500);
                c.Call(12, new { songId = "song-1" });
                Thread.Sleep(500);
                long mark = plugin.CaptureFrames;
                Assert.Equal("SUCCESS", (string)c.Call(10)["data"]["message"]);
                Thread.Sleep(3000);
                Assert.True(Plugin.Peak(plugin.Capture(mark)) < 0.001f, "nothing after the stop");
            }
        }

        [Fact]
        public void A_prepare_while_a_song_plays_stops_it()
        {
            Client c;
            using (var plugin = StartWithSong(out c))
            {
                Prepare(c, "song-1", 1, 100);
                c.Call(12, new { songId = "song-1" });
                c.Call(15);
                Thread.Sleep(200);
                // A second prepare while song-1 plays answers 0 and stops the song, so the 1.5
                // seconds after it are silent.
                Assert.Equal(0, (int)Prepare(c, "song-1", 1, 100)["code"]);
                long mark = plugin.CaptureFrames;
                Thread.Sleep(1500);
                Assert.True(Plugin.Peak(plugin.Capture(mark)) < 0.001f, "the song stopped");
            }
        }

        [Fact]
        public void Channel_volumes_of_zero_silence_the_song()
        {
            Client c;
            using (var plugin = StartWithSong(out c))
            {
                var volumes = new { instrumentVolumes = new[] { new { channel = 0, volume = 0 }, new { channel = 1, volume = 0 } } };
                Assert.Equal(0, (int)c.Call(55, volumes)["data"]["code"]);
                // 101 is outside the accepted range and is refused with -1.
                Assert.Equal(-1, (int)c.Call(55, new { accompanimentVolume = 101 })["data"]["code"]);
                Prepare(c, "song-1", 1, 100);
                long mark = plugin.CaptureFrames;
                c.Call(12, new { songId = "song-1" });
                c.Call(15);
                Thread.Sleep(2000);
                Assert.True(Plugin.Peak(plugin.Capture(mark)) < 0.001f, "silent channels");
            }
        }

        [Fact]
        public void Metronome_and_count_off_volumes_are_kept_and_the_metronome_follows_the_song()
        {
            Client c;
            using (var plugin = StartWithSong(out c))
            {
                // Negative volumes are refused, while 60 and 40 are kept.
                Assert.Equal(-1, (int)c.Call(56, new { metronomeVolume = -5 })["data"]["code"]);
                Assert.Equal(-1, (int)c.Call(59, new { countOffVolume = -1 })["data"]["code"]);
                Assert.Equal(0, (int)c.Call(56, new { metronomeVolume = 60 })["data"]["code"]);
                Assert.Equal(0, (int)c.Call(59, new { countOffVolume = 40 })["data"]["code"]);
                Prepare(c, "song-1", 2, 200);
                c.Call(12, new { songId = "song-1" });
                c.Call(15);
                // The metronome starts with the song and reports volume 60 as 0.60. Its stop line
                // may be written after call 10 answers, so it is polled.
                Assert.Contains("volume=0.60", plugin.ConsoleText.Split('\n').Single(l => l.StartsWith("[Metronome] Start")));
                Assert.DoesNotContain("[Metronome] Stop", plugin.ConsoleText);
                c.Call(10);
                Plugin.Until(() => plugin.ConsoleText.Contains("[Metronome] Stop"), "the metronome to leave the mixer");
            }
        }
    }
}
