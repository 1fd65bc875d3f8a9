/*
 * Holds decoded stem audio: a playable track with its instrument id, float sample buffer, format,
 * play position and volume defaulting to 1, plus a bare PCM buffer with its format.
 */
using System;
using NAudio.Dsp;

namespace FenviRen.StemsPlayer
{
    internal class StemTrack
    {
        public int InstrumentId { get; set; }
        public float[] Buffer { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public long PlayPosition { get; set; }
        public float Volume { get; set; } = 1f;
    }

    // Raw float32 PCM buffer
    internal class RawPcmEntry
    {
        public float[] Pcm { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
    }
}
