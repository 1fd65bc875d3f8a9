/*
 * Runs the plug-in under test as its own Mono process, with a fresh HOME, keyboard folder, capture
 * file and manifest address, and talks to it over secure WebSocket clients. Start launches the
 * executable through a shell and then polls with a throwaway Client until a call succeeds. Connect
 * hands out Clients that Dispose closes before it kills matching processes and deletes the
 * temporary tree. Tests feed keys by appending lines to keyboard files, and read results back from
 * the log and from the WAV capture while the plug-in is still writing them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenviRen.Tests
{
    /// <summary>
    /// One plug-in process started from the build output with a new HOME, a keyboard folder, an
    /// audio capture file and a certificate manifest address on this machine.
    /// </summary>
    public sealed class Plugin : IDisposable
    {
        /// <summary>
        /// Every Client dials this one fixed port, so only one plug-in can listen at a time, which
        /// fits the assembly-level switch that turns off parallel tests.
        /// </summary>
        public const int Port = 47531;
        public static readonly string BinDir = FindBin();
        /// <summary>
        /// A new GUID per instance gives each plug-in its own tree, so one test's HOME, database
        /// and logs are not seen by the next.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fenviren-test-" + Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Root, "home");
        public string Keyboards => Path.Combine(Root, "keyboards");
        public string CapturePath => Path.Combine(Root, "capture.wav");
        public string DataDir => Path.Combine(Home, "FenviRen");
        /// <summary>
        /// Read afresh on each access, with sharing that works while the plug-in holds the file
        /// open; an absent file reads as empty text.
        /// </summary>
        public string LogText => ReadShared(Path.Combine(DataDir, "log.txt"));
        public string ConsoleText => ReadShared(Path.Combine(Root, "console.txt"));
        private Process process;
        private readonly List<Client> clients = new List<Client>();

        /// <summary>
        /// Directory.CreateDirectory also creates Root; each named keyboard starts as an empty
        /// file, the same as calling PlugKeyboard later.
        /// </summary>
        public Plugin(string manifestUrl = "http://127.0.0.1:9/manifest.json", params string[] keyboards)
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Keyboards);
            foreach (var k in keyboards) PlugKeyboard(k);
            ManifestUrl = manifestUrl;
        }

        public string ManifestUrl { get; }

        /// <summary>
        /// Starts a program from the build output with this plug-in's environment; its console
        /// output goes to a file in Root, out of the test report.
        /// </summary>
        public Process Run(string exe, string args = "", bool redirectInput = false)
        {
            // exec makes the shell replace itself with mono, so the returned Process is the
            // program itself; >> appends, so several runs share one console file, and args go in
            // unquoted for the shell to split.
            string command = "exec mono '" + Path.Combine(BinDir, exe) + "' " + args + " >> '" + Path.Combine(Root, "console.txt") + "' 2>&1";
            var info = new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = BinDir,
                RedirectStandardInput = redirectInput,
            };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["FENVIREN_MIDI_DIR"] = Keyboards;
            info.EnvironmentVariables["FENVIREN_AUDIO_CAPTURE"] = CapturePath;
            info.EnvironmentVariables["FENVIREN_CERT_MANIFEST_URL"] = ManifestUrl;
            // Dropping these inherited variables keeps folder lookups that use them from pointing
            // outside the new HOME.
            foreach (var v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "MONO_REGISTRY_PATH" }) info.EnvironmentVariables.Remove(v);
            return Process.Start(info);
        }

        /// <summary>Starts the plug-in and waits until it answers ping.</summary>
        public Plugin Start(string args = "")
        {
            process = Run("FenviRenPlugin.exe", args);
            WaitForPing();
            return this;
        }

        public void WaitForPing()
        {
            // Each try opens a throwaway Client and calls method 1; a failed connect or a missing
            // reply throws, and the filter retries after 300 ms until the 30 seconds pass, when
            // the exception reaches the caller.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    using (var probe = new Client()) probe.Call(1);
                    return;
                }
                catch (Exception) when (DateTime.UtcNow < until) { Thread.Sleep(300); }
            }
        }

        public Client Connect()
        {
            var c = new Client();
            clients.Add(c);
            return c;
        }

        /// <summary>
        /// Plugging creates an empty file and unplugging deletes it; Key appends lines to the same
        /// file.
        /// </summary>
        public void PlugKeyboard(string name) { File.WriteAllText(Path.Combine(Keyboards, name), ""); }
        public void UnplugKeyboard(string name) { File.Delete(Path.Combine(Keyboards, name)); }

        /// <summary>A key on the keyboard file: three hex bytes, e.g. "90 3C 64".</summary>
        public void Key(string keyboard, string message) { File.AppendAllText(Path.Combine(Keyboards, keyboard), message + "\n"); }

        /// <summary>Waits until the monitoring worker has opened a keyboard (current device named).</summary>
        public void WaitForKeyboard(Client c, string deviceName)
        {
            // Polls method 7 until data.deviceName matches, for up to the default 15 seconds, then
            // pauses another 300 ms.
            Until(() => (string)c.Call(7)["data"]["deviceName"] == deviceName, "current device " + deviceName);
            Thread.Sleep(300);
        }

        /// <summary>Frames written to the capture so far (44100 Hz stereo float).</summary>
        public long CaptureFrames => Capture(0).Length / 2;

        /// <summary>The captured samples from a frame on, interleaved stereo.</summary>
        public float[] Capture(long fromFrame)
        {
            byte[] bytes = File.Exists(CapturePath) ? ReadSharedBytes(CapturePath) : new byte[0];
            int data = 0;
            // Walks RIFF chunks after the 12-byte file header; each chunk has a 4-byte id and a
            // 4-byte size, and the next one starts 8 + size bytes later. A missing file or no data
            // chunk yet gives no samples.
            for (int i = 12; i + 8 <= bytes.Length; i += 8 + BitConverter.ToInt32(bytes, i + 4))
                if (bytes[i] == 'd' && bytes[i + 1] == 'a' && bytes[i + 2] == 't' && bytes[i + 3] == 'a') { data = i + 8; break; }
            if (data == 0) return new float[0];
            // Eight bytes per frame, so frame 100 with data at 44 starts at byte 844; the chunk's
            // size field is ignored and samples run to the end of the file.
            long start = data + fromFrame * 8;
            // A start past the end makes the difference negative, which is clamped to 0; a
            // trailing partial float is dropped by the division.
            int count = (int)Math.Max(0, (bytes.Length - start) / 4);
            var samples = new float[count];
            if (count > 0) Buffer.BlockCopy(bytes, (int)start, samples, 0, count * 4);
            return samples;
        }

        public static float Peak(float[] samples) { return samples.Length == 0 ? 0 : samples.Max(s => Math.Abs(s)); }

        /// <summary>
        /// The condition is tested before the deadline, so one that turns true on the last poll
        /// still passes.
        /// </summary>
        public static void Until(Func<bool> condition, string what, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public static string ReadShared(string path)
        {
            return File.Exists(path) ? System.Text.Encoding.UTF8.GetString(ReadSharedBytes(path)) : "";
        }

        private static byte[] ReadSharedBytes(string path)
        {
            // ReadWrite and Delete sharing let the open succeed while the plug-in still has the
            // file open for writing.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                f.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public void Dispose()
        {
            foreach (var c in clients) c.Dispose();
            // The plug-in, and one that the launcher started, run with this HOME.
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // Each entry in environ ends in a NUL, so HOME must match this path exactly,
                    // not a longer one that starts with it. Processes that exit or can't be read
                    // during the scan throw and are skipped.
                    if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("FenviRenPlugin.exe")
                        && File.ReadAllText(Path.Combine(dir, "environ")).Contains("HOME=" + Home + "\0"))
                        Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                }
                catch (Exception) { }
            }
            process?.WaitForExit(5000);
            // Only IOException is swallowed; other failures reach the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static string FindBin()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "FenviRen.slnx"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "bin");
        }
    }

    /// <summary>A page's wss connection: requests in the page's envelope, replies matched by method.</summary>
    public sealed class Client : IDisposable
    {
        private readonly WebSocket socket = new WebSocket("wss://127.0.0.1:" + Plugin.Port + "/");
        private readonly BlockingCollection<JObject> replies = new BlockingCollection<JObject>();
        public readonly BlockingCollection<JObject> Pushed = new BlockingCollection<JObject>();
        public string ServerThumbprint { get; private set; }
        public string ClientId = "client-1";
        public string Token = "token-1";
        public string Lang = "en";

        public Client()
        {
            socket.Log.Output = (d, s) => { };
            socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            socket.SslConfiguration.ServerCertificateValidationCallback = (s, cert, chain, errors) => { ServerThumbprint = cert.GetCertHashString(); return true; };
            // Messages that carry methodName are replies for Call and NextReply; all others queue
            // in Pushed.
            socket.OnMessage += (s, e) =>
            {
                var message = JObject.Parse(e.Data);
                (message["methodName"] != null ? replies : Pushed).Add(message);
            };
            // If the handshake fails the state is not Open and the constructor throws, which
            // WaitForPing treats as not ready yet.
            socket.Connect();
            if (socket.ReadyState != WebSocketState.Open) throw new InvalidOperationException("wss connection failed");
        }

        public JObject Call(int method, object data = null, int timeoutMs = 15000)
        {
            // functionId echoes the method, so method 1 is sent as f1; data defaults to an empty
            // object.
            Send(JsonConvert.SerializeObject(new { methodName = method, clientID = ClientId, token = Token, lang = Lang, functionId = "f" + method, data = data ?? new { } }));
            JObject reply;
            // Replies are taken in arrival order, so one left unread after an earlier timeout
            // comes back here and fails the method check.
            if (!replies.TryTake(out reply, timeoutMs)) throw new TimeoutException("No reply to method " + method);
            Assert.Equal(method, (int)reply["methodName"]);
            return reply;
        }

        public void Send(string text) { socket.Send(text); }

        public JObject NextReply(int timeoutMs)
        {
            JObject reply;
            return replies.TryTake(out reply, timeoutMs) ? reply : null;
        }

        public JObject NextPush(int timeoutMs)
        {
            JObject push;
            return Pushed.TryTake(out push, timeoutMs) ? push : null;
        }

        public void Dispose() { if (socket.ReadyState == WebSocketState.Open) socket.Close(); }
    }
}
