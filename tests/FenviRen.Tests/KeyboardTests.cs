using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SQLite;
using Xunit;

namespace FenviRen.Tests
{
    /// <summary>The MIDI keyboard jobs, with keyboards played through the winmm stand-in's files.</summary>
    public class KeyboardTests
    {
        private const string Piano = "Stub Piano";

        /// <summary>
        /// Waiting for the keyboard before returning keeps a test from sending keys or calls before
        /// the device is open.
        /// </summary>
        private static Plugin StartWithPiano(out Client c)
        {
            var plugin = new Plugin(keyboards: Piano).Start();
            c = plugin.Connect();
            plugin.WaitForKeyboard(c, Piano + " 0");
            return plugin;
        }

        [Fact]
        public void Keyboards_are_listed_selected_and_followed_as_they_are_plugged()
        {
            Client c;
            using (var plugin = StartWithPiano(out c))
            {
                // Call 3 answers the keyboard list; this keeps only the device names, in the order
                // given.
                string[] Listed() => ((JArray)c.Call(3)["data"]).Select(d => (string)d["deviceName"]).ToArray();
                Assert.Equal(new[] { "Stub Piano 0" }, Listed());
                // Call 7 reports the current keyboard, along with how many keyboards there are.
                Assert.Equal(1, (int)c.Call(7)["data"]["deviceCount"]);

                plugin.PlugKeyboard("Tiny Keys");
                Plugin.Until(() => Listed().Length == 2, "the second keyboard");
                Thread.Sleep(1000); // the reload opens the stored latest keyboard just after listing
                Assert.Equal(new[] { "Stub Piano 0", "Tiny Keys 1" }, Listed());

                // Call 4 selects a keyboard by its listed name, and the choice is stored, so its
                // Device row becomes the one marked isLatest.
                Assert.Equal("SUCCESS", (string)c.Call(4, new { deviceName = "Tiny Keys 1" })["data"]["message"]);
                Assert.Equal("Tiny Keys 1", (string)c.Call(7)["data"]["deviceName"]);
                using (var db = new SQLiteConnection(Path.Combine(plugin.DataDir, "db", "fenviRen.db")))
                    Assert.Equal("Tiny Keys 1", db.ExecuteScalar<string>("SELECT deviceName FROM Device WHERE isLatest = 1"));

                plugin.UnplugKeyboard("Tiny Keys");
                // After the unplug, the list shrinks and the current keyboard falls back to the
                // one still plugged; this can take a while, so both are polled together.
                Plugin.Until(() => Listed().Length == 1 && (string)c.Call(7)["data"]["deviceName"] == "Stub Piano 0", "the keyboard to go");
            }
        }

        [Fact]
        public void Device_setting_answers_the_last_key_as_pitch_octave_and_velocity()
        {
            Client c;
            using (var plugin = StartWithPiano(out c))
            {
                // Call 27 starts device setting, call 29 reads the last key caught, and call 28
                // ends it.
                Assert.Equal(0, (int)c.Call(27)["data"]["code"]);
                // Note-on (status 90) for note 3C = 60, which is C4, at velocity 64 = 100; 100 of
                // 127 is 78.7%, answered as 78.
                plugin.Key(Piano, "90 3C 64");
                Thread.Sleep(300);
                var answer = c.Call(29)["data"];
                Assert.Equal("SUCCESS", (string)answer["message"]);
                Assert.Equal("Stub Piano 0", (string)answer["deviceName"]);
                Assert.Equal("C", (string)answer["note"]["pitch"]);
                Assert.Equal(4, (int)answer["note"]["octave"]);
                Assert.Equal(78, (int)answer["percent"]);

                // A second read without a new key gets -1, so each caught key is answered only
                // once.
                var none = c.Call(29)["data"];
                Assert.Equal(-1, (int)none["code"]);
                Assert.Equal("DO NOT HAVE MIDI MESSAGE", (string)none["message"]);
                Assert.Equal(0, (int)c.Call(28)["data"]["code"]);
            }
        }

        [Fact]
        public void Key_range_is_stored_for_the_current_keyboard_and_given_at_session_start()
        {
            Client c;
            using (var plugin = StartWithPiano(out c))
            {
                // Plain strings such as "A0" are refused; the range must be given as objects with
                // pitch and octave.
                Assert.Equal(-1, (int)c.Call(14, new { LowestNote = "A0", HighestNote = "C8" })["data"]["code"]);
                var saved = c.Call(14, new { LowestNote = new { pitch = "A", octave = 0 }, HighestNote = new { pitch = "C", octave = 8 } })["data"];
                Assert.Equal("SUCCESS", (string)saved["message"]);
                var session = c.Call(2)["data"];
                Assert.Equal("Stub Piano 0", (string)session["Device"]["deviceName"]);
                Assert.Equal("A", (string)session["PianoLowestNote"]["pitch"]);
                Assert.Equal(0, (int)session["PianoLowestNote"]["octave"]);
                Assert.Equal("C", (string)session["PianoHighestNote"]["pitch"]);
                Assert.Equal(8, (int)session["PianoHighestNote"]["octave"]);
                using (var db = new SQLiteConnection(Path.Combine(plugin.DataDir, "db", "fenviRen.db")))
                    Assert.Equal("21", db.ExecuteScalar<string>("SELECT lowestNote FROM Device WHERE deviceName = ?", "Stub Piano 0"));
            }
        }

        [Fact]
        public void Wait_mode_sends_each_key_to_the_page_until_it_stops()
        {
            Client c;
            using (var plugin = StartWithPiano(out c))
            {
                // Call 48 connects the page for wait mode, call 46 starts the mode and call 47
                // stops it; pushes are read with NextPush.
                Assert.Equal("CONNECTED", (string)c.Call(48)["data"]["message"]);
                Assert.Equal(0, (int)c.Call(46)["data"]["code"]);
                // Note 40 = 64 is E4; "80 40 00" is its note-off, so the two pushes carry isNoteOn
                // 1 and then 0.
                plugin.Key(Piano, "90 40 50");
                plugin.Key(Piano, "80 40 00");
                var press = c.NextPush(3000);
                var release = c.NextPush(3000);
                Assert.Equal("E", (string)press["pitch"]);
                Assert.Equal(4, (int)press["octave"]);
                Assert.Equal(1, (int)press["isNoteOn"]);
                Assert.Equal(0, (int)release["isNoteOn"]);

                Assert.Equal(0, (int)c.Call(47)["data"]["code"]);
                plugin.Key(Piano, "90 40 50");
                // After call 47, the same key brings no push within a second.
                Assert.Null(c.NextPush(1000));
            }
        }

        [Fact]
        public void Single_connection_device_setting_sends_keys_and_its_end_drops_captured_ones()
        {
            Client c;
            using (var plugin = StartWithPiano(out c))
            {
                c.Call(27);
                plugin.Key(Piano, "90 3C 64");
                Thread.Sleep(300);
                // Call 53 starts single-connection device setting after a C4 was already caught
                // through call 27; the new key 3E = 62 is D4 and arrives as a push.
                Assert.Equal(0, (int)c.Call(53)["data"]["code"]);
                plugin.Key(Piano, "90 3E 64");
                var push = c.NextPush(3000);
                Assert.Equal("D", (string)push["pitch"]);
                Assert.Equal(1, (int)push["isNoteOn"]);

                // Ending with call 54 also drops the C4 caught earlier, so call 29 finds nothing.
                Assert.Equal(0, (int)c.Call(54)["data"]["code"]);
                Assert.Equal("DO NOT HAVE MIDI MESSAGE", (string)c.Call(29)["data"]["message"]);
            }
        }

        [Fact]
        public void A_key_sounds_through_the_live_piano_once_the_speaker_volume_is_set()
        {
            Client c;
            using (var plugin = StartWithPiano(out c))
            {
                // A first session gives the client stored settings with volume "0", so the first
                // key must stay silent.
                c.Call(2);
                // Capture(mark) returns only what was mixed after the mark, so each check hears
                // just its own key.
                long mark = plugin.CaptureFrames;
                plugin.Key(Piano, "90 3C 64");
                plugin.Key(Piano, "80 3C 00");
                Thread.Sleep(500);
                Assert.True(Plugin.Peak(plugin.Capture(mark)) < 0.001f, "silent at volume 0");

                // Call 23 turns on the PC speaker at volume 80; after that, a held C4 must peak
                // above 0.05.
                Assert.Equal(0, (int)c.Call(23, new { speakerPc = true, virtualPianoSoundVolume = "80" })["data"]["code"]);
                mark = plugin.CaptureFrames;
                plugin.Key(Piano, "90 3C 64");
                Thread.Sleep(500);
                Assert.True(Plugin.Peak(plugin.Capture(mark)) > 0.05f, "the key is heard");
            }
        }
    }
}
