// Stand-in for NAudio.Wasapi (Windows Core Audio, COM only): one active default render endpoint,
// "Stub speakers", that plays in real time on its own thread. Every WasapiOut mixes into it; what it
// plays goes to the loopback captures and, where FENVIREN_AUDIO_CAPTURE names a file, into that WAV.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }
    public enum Role { Console, Multimedia, Communications }
    [Flags] public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }
    public enum AudioClientShareMode { Shared, Exclusive }
    [Flags] public enum AudioClientStreamFlags { None = 0 }

    public class MMDeviceEnumerator : IDisposable
    {
        /// <summary>
        /// In this stub every flow and role yields the same render device, unlike NAudio, where
        /// Capture gives the default input endpoint.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) { return new MMDevice(); }
        /// <summary>
        /// Here the flow and state filters are ignored and exactly one device is returned, whereas
        /// NAudio lists only the endpoints that match them.
        /// </summary>
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) { return new[] { new MMDevice() }; }
        public void Dispose() { }
    }

    public class MMDevice : IDisposable
    {
        public string ID { get { return "{0.0.0.00000000}.{stub-speakers}"; } }
        public string FriendlyName { get { return "Stub speakers"; } }
        public DeviceState State { get { return DeviceState.Active; } }
        public AudioClient AudioClient { get { return new AudioClient(); } }
        public AudioEndpointVolume AudioEndpointVolume { get { return Endpoint.Volume; } }
        public void Dispose() { }
    }

    public class AudioClient
    {
        private long bufferDuration;
        public WaveFormat MixFormat { get { return Endpoint.Format; } }
        public void GetDevicePeriod(out long defaultDevicePeriod, out long minimumDevicePeriod)
        {
            defaultDevicePeriod = Endpoint.PeriodMs * 10000L;
            minimumDevicePeriod = defaultDevicePeriod;
        }
        /// <summary>
        /// This stub only keeps the buffer duration; the share mode, flags and format are ignored
        /// and nothing is checked, unlike the real client, which sets up a WASAPI stream.
        /// </summary>
        public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration, long periodicity, WaveFormat waveFormat, Guid audioSessionGuid)
        {
            this.bufferDuration = bufferDuration;
        }
        public long StreamLatency { get { return Endpoint.PeriodMs * 10000L; } }
        public int BufferSize { get { return (int)(bufferDuration * Endpoint.Format.SampleRate / 10000000L); } }
    }

    /// <summary>Mute silences what the speakers (the capture file) get; loopback still hears the mix.</summary>
    public class AudioEndpointVolume
    {
        public bool Mute { get; set; }
    }

    /// <summary>The one render endpoint and its real-time clock.</summary>
    internal static class Endpoint
    {
        public const int PeriodMs = 10;
        public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
        public static readonly AudioEndpointVolume Volume = new AudioEndpointVolume();
        private static readonly List<WasapiOut> outputs = new List<WasapiOut>();
        private static readonly List<WasapiLoopbackCapture> captures = new List<WasapiLoopbackCapture>();
        private static Thread thread;

        public static void Add(WasapiOut o) { lock (outputs) { if (!outputs.Contains(o)) outputs.Add(o); Start(); } }
        public static void Remove(WasapiOut o) { lock (outputs) outputs.Remove(o); }
        public static void Add(WasapiLoopbackCapture c) { lock (outputs) { captures.Add(c); Start(); } }
        public static void Remove(WasapiLoopbackCapture c) { lock (outputs) captures.Remove(c); }

        private static void Start()
        {
            if (thread != null) return;
            thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "StubSpeakers" };
            thread.Start();
        }

        private static void Run()
        {
            string capturePath = Environment.GetEnvironmentVariable("FENVIREN_AUDIO_CAPTURE");
            WaveFileWriter writer = string.IsNullOrEmpty(capturePath) ? null : new WaveFileWriter(capturePath, Format);
            int chunk = Format.SampleRate * PeriodMs / 1000;
            float[] mix = new float[chunk * 2];
            byte[] bytes = new byte[mix.Length * 4];
            var clock = Stopwatch.StartNew();
            long played = 0;
            while (true)
            {
                long due = clock.ElapsedTicks * Format.SampleRate / Stopwatch.Frequency;
                if (due - played < chunk) { Thread.Sleep(2); continue; }
                Array.Clear(mix, 0, mix.Length);
                WasapiOut[] active;
                WasapiLoopbackCapture[] listeners;
                lock (outputs) { active = outputs.ToArray(); listeners = captures.ToArray(); }
                foreach (var o in active) o.MixInto(mix, chunk);
                Buffer.BlockCopy(mix, 0, bytes, 0, bytes.Length);
                foreach (var c in listeners) c.Hand(bytes);
                if (writer != null)
                {
                    if (Volume.Mute) Array.Clear(bytes, 0, bytes.Length);
                    writer.Write(bytes, 0, bytes.Length);
                    writer.Flush();
                }
                played += chunk;
            }
        }
    }
}
