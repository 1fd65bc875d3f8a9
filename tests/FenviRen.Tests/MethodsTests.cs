/*
 * Exercises the numbered calls that the plug-in answers from its own state and its SQLite database
 * rather than from devices or sound. Each test starts a fresh plug-in, connects one or more
 * clients and reads each answer from its "data" object. In these tests, "code" is 0 on success and
 * nonzero on a refusal. Several calls are keyed by client id, and the notation cache is also keyed
 * by language, so the tests switch ClientId or Lang to show that another key finds nothing. Some
 * tests open the database file directly to check or plant rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SQLite;
using Xunit;

namespace FenviRen.Tests
{
    /// <summary>The methods that answer from their own code and the database.</summary>
    public class MethodsTests
    {
        [Fact]
        public void Start_session_stores_a_new_client_and_keeps_a_known_ones_settings()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                // Call 2 starts a session; for an unknown client, it stores the client with the
                // speaker off and volume "0".
                var first = c.Call(2)["data"];
                Assert.Equal(0, (int)first["code"]);
                Assert.False((bool)first["speakerPc"]);
                Assert.Equal("0", (string)first["virtualPianoSoundVolume"]);

                // Call 23 saves the speaker and volume for the client, and the next call 2 answers
                // them back, so settings outlast the session.
                Assert.Equal(0, (int)c.Call(23, new { speakerPc = true, virtualPianoSoundVolume = "80" })["data"]["code"]);
                var again = c.Call(2)["data"];
                Assert.True((bool)again["speakerPc"]);
                Assert.Equal("80", (string)again["virtualPianoSoundVolume"]);
            }
        }

        [Fact]
        public void Speaker_setting_needs_a_known_client()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                // Call 23 before any call 2 from this client is refused with the re-login message.
                var unknown = c.Call(23, new { speakerPc = true, virtualPianoSoundVolume = "50" })["data"];
                Assert.Equal(-1, (int)unknown["code"]);
                Assert.Equal("Please re-login to renew your session. Thanks.", (string)unknown["message"]);
            }
        }

        [Fact]
        public void Plugin_information_makes_the_installation_id_once()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                // Call 17 answers the plug-in version and an installation id; the id is a GUID
                // made on the first request and answered unchanged afterwards.
                var first = c.Call(17)["data"];
                Assert.Equal("0.0.12.3", (string)first["version"]);
                Assert.True(Guid.TryParse((string)first["installationId"], out _));
                Assert.Equal((string)first["installationId"], (string)c.Call(17)["data"]["installationId"]);
            }
        }

        [Fact]
        public void Notation_cache_is_kept_per_exercise_and_language()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                // Call 20 reads back the notation that call 19 cached for an exercise id; before
                // any save, it says nothing is cached.
                Assert.Equal("XML file was not cached!", (string)c.Call(20, new { exerciseId = "ex-1" })["data"]["message"]);
                var saved = c.Call(19, new { exerciseId = "ex-1", notation = "<score-partwise/>", lastXmlModified = "2026-11-30" })["data"];
                Assert.Equal(0, (int)saved["code"]);

                var check = c.Call(20, new { exerciseId = "ex-1" })["data"];
                Assert.Equal("<score-partwise/>", (string)check["notation"]);
                Assert.Equal("2026-11-30", (string)check["lastXmlModified"]);
                // With another language, the same exercise misses the cache.
                c.Lang = "vi";
                Assert.Equal("XML file was not cached!", (string)c.Call(20, new { exerciseId = "ex-1" })["data"]["message"]);

                // The message shows that the exercise id is taken as a file name, and ".." is
                // refused with code 1.
                var refused = c.Call(19, new { exerciseId = "..", notation = "x", lastXmlModified = "d" })["data"];
                Assert.Equal(1, (int)refused["code"]);
                Assert.Equal("Invalid file name: ..", (string)refused["message"]);
            }
        }

        [Fact]
        public void Encryption_key_is_saved_and_given_back_per_client()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                // Call 22 reads back the key saved by call 21; with no key saved, or when an empty
                // key is given, the answer is code 1.
                var none = c.Call(22)["data"];
                Assert.Equal(1, (int)none["code"]);
                Assert.Equal("Key did not save!", (string)none["message"]);
                var empty = c.Call(21, new { EncryptionKey = "" })["data"];
                Assert.Equal(1, (int)empty["code"]);
                Assert.Equal("Key did not save!", (string)empty["message"]);

                Assert.Equal(0, (int)c.Call(21, new { EncryptionKey = "k3y-of-client-1" })["data"]["code"]);
                Assert.Equal("k3y-of-client-1", (string)c.Call(22)["data"]["EncryptionKey"]);
                // Keys are stored per client, so client-2 finds none.
                c.ClientId = "client-2";
                Assert.Equal(1, (int)c.Call(22)["data"]["code"]);
            }
        }

        [Fact]
        public void Token_is_held_by_one_page_until_the_keep_alive_session_closes()
        {
            using (var plugin = new Plugin().Start())
            {
                var keepAlive = plugin.Connect();
                var b = plugin.Connect();
                var other = plugin.Connect();
                // Call 31 makes this session the keep-alive one. Call 45 then lets the first page
                // that claims a token keep it, repeats included, and answers 15 to a page with a
                // different token.
                Assert.Equal(0, (int)keepAlive.Call(31)["data"]["code"]);
                Assert.Equal(0, (int)b.Call(45, new { token = "token-A" })["data"]["code"]);
                Assert.Equal(0, (int)b.Call(45, new { token = "token-A" })["data"]["code"]);
                Assert.Equal(15, (int)other.Call(45, new { token = "token-B" })["data"]["code"]);

                // Closing the keep-alive session frees the claim, so the other page's token-B is
                // now accepted.
                keepAlive.Dispose();
                Thread.Sleep(300);
                Assert.Equal(0, (int)other.Call(45, new { token = "token-B" })["data"]["code"]);

                // With fewer than two sessions, 45 starts over: the held token no longer counts.
                b.Dispose();
                other.Dispose();
                Thread.Sleep(300);
                Assert.Equal(0, (int)plugin.Connect().Call(45, new { token = "token-C" })["data"]["code"]);
            }
        }

        [Fact]
        public void Practice_minutes_are_saved_read_and_cleared()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                // Builds a call-50 record; every field is a string, and only the song and the
                // tempo vary.
                object Record(string song, string tempo) => new { seconds = "30", rednote = "2", songID = song, predict = "1", tempo, startMeasure = "1", startTick = "0", endMeasure = "4", endTick = "0" };
                Assert.Equal(0, (int)c.Call(50, Record("s1", "90"))["data"]["code"]);
                Assert.Equal(0, (int)c.Call(50, Record("s1", "120"))["data"]["code"]);
                Assert.Equal(0, (int)c.Call(50, Record("s2", "90"))["data"]["code"]);
                // Empty seconds is refused with -1; the message shows rednote is checked the same
                // way.
                var invalid = c.Call(50, new { seconds = "", rednote = "1", songID = "s1" })["data"];
                Assert.Equal(-1, (int)invalid["code"]);
                Assert.Equal("Seconds value or rednote value is NULL. Invalid data.", (string)invalid["message"]);

                var s1 = (JArray)c.Call(49, new { songID = "s1" })["data"];
                // The tempos are compared after an ordinal string sort, in which "120" comes
                // before "90".
                Assert.Equal(new[] { "120", "90" }, s1.Select(r => (string)r["tempo"]).OrderBy(t => t));
                Assert.All(s1, r => Assert.Equal("client-1", (string)r["clientID"]));
                c.ClientId = "client-2";
                Assert.Empty((JArray)c.Call(49, new { songID = "s1" })["data"]);
                c.ClientId = "client-1";

                // A record four days old is dropped when minutes are read.
                using (var db = new SQLiteConnection(Path.Combine(plugin.DataDir, "db", "fenviRen.db")))
                {
                    // Seconds from the origin the test takes for the timestamp column, minus 4 ×
                    // 24 × 3600 = 345,600.
                    long fourDaysAgo = (long)DateTime.UtcNow.Subtract(new DateTime(1986, 6, 11)).TotalSeconds - 4 * 24 * 3600;
                    db.Execute("INSERT INTO PracticeMinutes (clientID, songID, seconds, rednote, tempo, timestamp) VALUES (?, ?, ?, ?, ?, ?)", "client-1", "s1", "5", "0", "60", fourDaysAgo);
                }
                // Reading s1 still gives two records, not three, because the planted old record is
                // removed by the read.
                Assert.Equal(2, ((JArray)c.Call(49, new { songID = "s1" })["data"]).Count);

                // Call 51 deletes one song's records at one tempo, which leaves the 120 record;
                // call 52 then deletes the records of every song.
                Assert.Equal("SUCCESS", (string)c.Call(51, new { songID = "s1", tempo = "90" })["data"]["message"]);
                Assert.Equal("120", (string)((JArray)c.Call(49, new { songID = "s1" })["data"]).Single()["tempo"]);
                Assert.Equal("SUCCESS", (string)c.Call(52)["data"]["message"]);
                Assert.Empty((JArray)c.Call(49, new { songID = "s1" })["data"]);
                Assert.Empty((JArray)c.Call(49, new { songID = "s2" })["data"]);
            }
        }

        [Fact]
        public void Unknown_methods_and_bodies_that_are_not_json_get_no_reply()
        {
            using (var plugin = new Plugin().Start())
            {
                var c = plugin.Connect();
                // Method 99 has no handler; neither it nor the non-JSON text gets a reply within a
                // second, and the plug-in still answers call 1 afterwards.
                c.Send("{\"methodName\": 99, \"clientID\": \"client-1\", \"data\": {}}");
                c.Send("this is not json");
                Assert.Null(c.NextReply(1000));
                Assert.Equal("0.0.12.3", (string)c.Call(1)["data"]["pluginVersion"]);
            }
        }
    }
}
