/*
 * Each test instance serves stem files over HTTP on a free loopback port and counts requests per
 * file name. It then sends the plug-in a song section whose two audio links point at that server.
 * The tests check the cache file names, that files are downloaded only once, how long the captured
 * audio plays, which frequency dominates it, and the fallback to MIDI when a download is bad.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenviRen.Tests
{
    /// <summary>Audio stems: downloaded from a server on loopback, cached, stretched and played.</summary>
    public class StemsTests : IDisposable
    {
        private readonly HttpListener server = new HttpListener();
        private readonly ConcurrentDictionary<string, int> hits = new ConcurrentDictionary<string, int>();
        private readonly string baseUrl;

        public StemsTests()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // for HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            server.Prefixes.Add(baseUrl);
            server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                // After Dispose stops the listener, GetContext throws and the serving thread ends.
                try { ctx = server.GetContext(); } catch (Exception) { return; }
                string name = ctx.Request.Url.AbsolutePath.Trim('/');
                // Counted before the body is built, so every request is counted, including ones
                // for bad files.
                hits.AddOrUpdate(name, 1, (k, n) => n + 1);
                // small.mp3 is the first 2000 bytes of a440.mp3 and text.mp3 is 8000 'x' bytes;
                // any other name is read from the data folder.
                byte[] body = name == "small.mp3" ? File.ReadAllBytes(Path.Combine(data, "a440.mp3")).Take(2000).ToArray()
                    : name == "text.mp3" ? new byte[8000].Select(b => (byte)'x').ToArray()
                    : File.ReadAllBytes(Path.Combine(data, name));
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() { server.Stop(); }

        private object Stems(int tempo, string first = "a440.mp3", string second = "e660.mp3")
        {
            return new
            {
                isPlayAudio = true,
                endTime = 4000,
                audioFiles = new[]
                {
                    new { index = 0, instrument_id = 5, instrument_name = "Piano", tempo, link = baseUrl + first, last_modified = "2026-10-01T08:00:00Z" },
                    new { index = 1, instrument_id = 7, instrument_name = "Strings", tempo, link = baseUrl + second, last_modified = "2026-10-02T08:00:00Z" },
                },
            };
        }

        private static string[] Cached(Plugin plugin)
        {
            // Names are sorted, so instrument 5's file comes before instrument 7's.
            return Directory.GetFiles(Path.Combine(plugin.DataDir, "Cache", "song-1")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        /// <summary>Power of one frequency in the left channel (Goertzel).</summary>
        private static double Power(float[] stereo, double frequency)
        {
            // Runs a second-order recurrence over the left channel only (even indices), with coeff
            // = 2cos(2πf/44100).
            double coeff = 2 * Math.Cos(2 * Math.PI * frequency / 44100), s1 = 0, s2 = 0;
            for (int i = 0; i < stereo.Length; i += 2) { double s0 = stereo[i] + coeff * s1 - s2; s2 = s1; s1 = s0; }
            // Divided by the frame count; both powers compared in a test come from the same
            // buffer, so their ratio is unaffected.
            return (s1 * s1 + s2 * s2 - coeff * s1 * s2) / (stereo.Length / 2.0);
        }

        [Fact]
        public void Stems_are_cached_once_and_play_stretched_to_the_songs_tempo()
        {
            Client c;
            using (var plugin = PlaybackTests.StartWithSong(out c))
            {
                Assert.Equal(0, (int)PlaybackTests.Prepare(c, "song-1", 1, 100, Stems(120), tempo: 60)["code"]);
                var files = Cached(plugin);
                Assert.Equal(2, files.Length);
                Assert.Matches(@"^5_120_[0-9a-f]{8}\.mp3$", files[0]);
                Assert.Matches(@"^7_120_[0-9a-f]{8}\.mp3$", files[1]);
                // A second prepare with the same stems must reuse the cache, so each count stays
                // at 1.
                PlaybackTests.Prepare(c, "song-1", 1, 100, Stems(120), tempo: 60);
                Assert.Equal(1, hits["a440.mp3"]);
                Assert.Equal(1, hits["e660.mp3"]);

                // Only the second instrument is heard.
                c.Call(55, new { audioVolumes = new[] { new { instrumentId = 5, volume = 0 } } });
                long mark = plugin.CaptureFrames;
                c.Call(12, new { songId = "song-1" });
                c.Call(15);
                Thread.Sleep(5500);
                float[] played = plugin.Capture(mark);
                // Loud frames are those whose left sample exceeds 0.05; the span from the first to
                // the last gives the heard length.
                var loud = Enumerable.Range(0, played.Length / 2).Where(f => Math.Abs(played[f * 2]) > 0.05f).ToArray();
                double seconds = (loud.Last() - loud.First()) / 44100.0;
                // Two-second files at 120 BPM, played at 60 BPM, last twice as long.
                Assert.InRange(seconds, 3.7, 4.3);
                // 88200 interleaved floats are 44100 frames, so this is the first second after the
                // sound begins.
                float[] middle = played.Skip(loud.First() * 2).Take(44100 * 2).ToArray();
                Assert.True(Power(middle, 660) > 20 * Power(middle, 440), "instrument 5 is silent, 7 plays");
            }
        }

        [Fact]
        public void Stop_ends_the_stems()
        {
            Client c;
            using (var plugin = PlaybackTests.StartWithSong(out c))
            {
                PlaybackTests.Prepare(c, "song-1", 1, 100, Stems(120), tempo: 60);
                c.Call(12, new { songId = "song-1" });
                c.Call(15);
                Thread.Sleep(700);
                // 8820 frames are the last 0.2 seconds written at 44100 Hz.
                Assert.True(Plugin.Peak(plugin.Capture(plugin.CaptureFrames - 8820)) > 0.05f, "the stems play");
                c.Call(10);
                long mark = plugin.CaptureFrames;
                Thread.Sleep(1500);
                // After method 10, no sample captured over the next 1.5 seconds may exceed 0.001.
                Assert.True(Plugin.Peak(plugin.Capture(mark)) < 0.001f, "the stems stopped");
            }
        }

        [Fact]
        public void A_second_play_while_the_first_waits_still_plays_the_stems()
        {
            Client c;
            using (var plugin = PlaybackTests.StartWithSong(out c))
            {
                PlaybackTests.Prepare(c, "song-1", 4, 250, Stems(120), tempo: 60);
                long mark = plugin.CaptureFrames;
                c.Call(12, new { songId = "song-1" });
                Thread.Sleep(100);
                c.Call(12, new { songId = "song-1" });
                Thread.Sleep(2500);
                Assert.True(Plugin.Peak(plugin.Capture(mark)) > 0.05f, "the stems play");
            }
        }

        [Fact]
        public void An_empty_section_ends_the_song()
        {
            Client c;
            using (var plugin = PlaybackTests.StartWithSong(out c))
            {
                var section = JObject.FromObject(Stems(120));
                // Equal start and end times make the section empty, yet the prepare must still
                // return code 0.
                section["startTime"] = 1000;
                section["endTime"] = 1000;
                Assert.Equal(0, (int)PlaybackTests.Prepare(c, "song-1", 1, 100, section, tempo: 60)["code"]);
                c.Call(12, new { songId = "song-1" });
                Plugin.Until(() => plugin.LogText.Contains("song ended, stop requested=False"), "the song to end");
            }
        }

        [Fact]
        public void A_changed_tempo_renames_the_cached_file_instead_of_downloading()
        {
            Client c;
            using (var plugin = PlaybackTests.StartWithSong(out c))
            {
                PlaybackTests.Prepare(c, "song-1", 1, 100, Stems(120), tempo: 60);
                // The expected names swap the tempo part of each cached name from 120 to 100.
                var renamed = Cached(plugin).Select(n => n.Replace("_120_", "_100_")).ToArray();
                Assert.Equal(0, (int)PlaybackTests.Prepare(c, "song-1", 1, 100, Stems(100), tempo: 60)["code"]);
                Assert.Equal(renamed, Cached(plugin));
                Assert.Equal(1, hits["a440.mp3"]);
                Assert.Equal(1, hits["e660.mp3"]);
            }
        }

        [Fact]
        public void A_small_or_non_mp3_download_falls_back_to_the_midi_file()
        {
            Client c;
            using (var plugin = PlaybackTests.StartWithSong(out c))
            {
                foreach (var bad in new[] { "small.mp3", "text.mp3" })
                {
                    // Each bad link must still prepare with code 0 and be fetched exactly once.
                    Assert.Equal(0, (int)PlaybackTests.Prepare(c, "song-1", 1, 100, Stems(120, second: bad), tempo: 120)["code"]);
                    Assert.Equal(1, hits[bad]);
                }
                // Checked on the last downloadThread line; Last throws if no such line was logged.
                Assert.Contains("isAudioPlaying=False", plugin.LogText.Split('\n').Last(l => l.Contains("downloadThread joined")));
                // No file for instrument 7 may stay in the cache.
                Assert.DoesNotContain(Cached(plugin), n => n.StartsWith("7_"));
                long mark = plugin.CaptureFrames;
                c.Call(12, new { songId = "song-1" });
                c.Call(15);
                Thread.Sleep(1000);
                Assert.True(Plugin.Peak(plugin.Capture(mark)) > 0.05f, "the MIDI file plays");
            }
        }
    }
}
