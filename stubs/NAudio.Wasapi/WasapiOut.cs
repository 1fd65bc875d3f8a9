// Stand-in for NAudio.Wasapi's players: WasapiOut plays into the stub endpoint (CoreAudio.cs),
// WasapiLoopbackCapture hears what the endpoint plays, and MediaFoundationReader, which NAudio.dll's
// AudioFileReader names, refuses every file because there is no Media Foundation here.
using System;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    public class WasapiOut : IWavePlayer
    {
        private IWaveProvider source;
        private byte[] readBuffer = new byte[0];
        private double sourcePosition;

        /// <summary>
        /// In this stub both constructors ignore their arguments: the device, share mode, event
        /// sync and latency have no effect, and output always goes to the single stub endpoint.
        /// </summary>
        public WasapiOut(AudioClientShareMode shareMode, int latency) { }
        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) { }

        public event EventHandler<StoppedEventArgs> PlaybackStopped;
        public PlaybackState PlaybackState { get; private set; }
        public float Volume { get; set; } = 1f;
        public WaveFormat OutputWaveFormat { get { return source != null ? source.WaveFormat : Endpoint.Format; } }

        public void Init(IWaveProvider waveProvider)
        {
            var f = waveProvider.WaveFormat;
            if (!(f.Encoding == WaveFormatEncoding.IeeeFloat && f.BitsPerSample == 32) && !(f.Encoding == WaveFormatEncoding.Pcm && f.BitsPerSample == 16))
                throw new ArgumentException("Unsupported format: " + f);
            source = waveProvider;
        }

        public void Play()
        {
            if (source == null) throw new InvalidOperationException("Must call Init first");
            PlaybackState = PlaybackState.Playing;
            Endpoint.Add(this);
        }

        public void Pause()
        {
            PlaybackState = PlaybackState.Paused;
            Endpoint.Remove(this);
        }

        public void Stop()
        {
            if (PlaybackState == PlaybackState.Stopped) return;
            PlaybackState = PlaybackState.Stopped;
            Endpoint.Remove(this);
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// Reads one endpoint period from the source at the source's own rate and channel count and
        /// adds it to the stereo mix (nearest sample). A source that returns nothing has ended.
        /// </summary>
        internal void MixInto(float[] mix, int frames)
        {
            var f = source.WaveFormat;
            double next = sourcePosition + (double)frames * f.SampleRate / Endpoint.Format.SampleRate;
            int srcFrames = (int)next - (int)sourcePosition;
            sourcePosition = next;
            if (srcFrames <= 0) return;
            int bytesWanted = srcFrames * f.BlockAlign;
            if (readBuffer.Length < bytesWanted) readBuffer = new byte[bytesWanted];
            int got = source.Read(readBuffer, 0, bytesWanted);
            if (got <= 0) { Stop(); return; }
            int gotFrames = got / f.BlockAlign;
            for (int i = 0; i < frames; i++)
            {
                int s = (int)((long)i * srcFrames / frames);
                if (s >= gotFrames) break;
                float left = Sample(f, s, 0);
                float right = f.Channels > 1 ? Sample(f, s, 1) : left;
                mix[i * 2] += left * Volume;
                mix[i * 2 + 1] += right * Volume;
            }
        }

        private float Sample(WaveFormat f, int frame, int channel)
        {
            int at = frame * f.BlockAlign + channel * (f.BitsPerSample / 8);
            return f.BitsPerSample == 32 ? BitConverter.ToSingle(readBuffer, at) : BitConverter.ToInt16(readBuffer, at) / 32768f;
        }
    }

    public class WasapiLoopbackCapture : IDisposable
    {
        public WaveFormat WaveFormat { get { return Endpoint.Format; } }
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public void StartRecording() { Endpoint.Add(this); }
        public void StopRecording() { Endpoint.Remove(this); }
        public void Dispose() { StopRecording(); }
        /// <summary>
        /// DataAvailable is raised on the endpoint's playback thread with each 10 ms mix chunk.
        /// This stub has no RecordingStopped event, while NAudio's capture has one.
        /// </summary>
        internal void Hand(byte[] played) { DataAvailable?.Invoke(this, new WaveInEventArgs(played, played.Length)); }
    }

    public class MediaFoundationReader : WaveStream
    {
        public MediaFoundationReader(string file) { throw new NotSupportedException("Media Foundation is not available: " + file); }
        public override WaveFormat WaveFormat { get { return null; } }
        public override long Length { get { return 0; } }
        public override long Position { get; set; }
        public override int Read(byte[] buffer, int offset, int count) { return 0; }
    }
}
