// Stand-in for SoundTouch.Net (not served): a time-stretch by overlap-add of Hann windows. Output
// lasts the input's length divided by Tempo, at the same pitch; frames can be received as soon as
// they are ready and the rest after Flush.
using System;
using System.Collections.Generic;

namespace SoundTouch
{
    public enum SettingId
    {
        UseQuickSeek,
    }

    public class SoundTouchProcessor
    {
        private readonly List<float> input = new List<float>();   // interleaved frames not yet dropped
        private readonly List<float> output = new List<float>();  // finished frames, interleaved
        private float[] overlap = new float[0];                   // second half of the last window
        private double windowStart;                                // analysis position in input, frames
        private long framesIn, framesOut;
        private int window, hop;

        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public double Tempo { get; set; } = 1.0;
        public double Pitch { get; set; } = 1.0;

        public bool SetSetting(SettingId settingId, int value) { return true; }

        public void PutSamples(ReadOnlySpan<float> samples, int numFrames)
        {
            for (int i = 0; i < numFrames * Channels; i++) input.Add(samples[i]);
            framesIn += numFrames;
            Process();
        }

        public int ReceiveSamples(Span<float> outBuffer, int maxFrames)
        {
            int frames = Math.Min(maxFrames, output.Count / Channels);
            for (int i = 0; i < frames * Channels; i++) outBuffer[i] = output[i];
            output.RemoveRange(0, frames * Channels);
            framesOut += frames;
            return frames;
        }

        /// <summary>Pads the input with silence so every window is played, then trims to input / Tempo.</summary>
        public void Flush()
        {
            if (window == 0) return;
            input.AddRange(new float[window * Channels]);
            Process();
            output.AddRange(overlap);
            overlap = new float[window / 2 * Channels];
            long keep = (long)Math.Round(framesIn / Tempo) - framesOut;
            if (keep < 0) keep = 0;
            if (output.Count > keep * Channels) output.RemoveRange((int)keep * Channels, output.Count - (int)keep * Channels);
        }

        private void Process()
        {
            if (window == 0)
            {
                window = Math.Max(64, SampleRate / 25) & ~1;   // 40 ms
                hop = window / 2;
                overlap = new float[hop * Channels];
            }
            int ch = Channels;
            while ((int)windowStart + window <= input.Count / ch)
            {
                int start = (int)windowStart;
                // Hann windows at half overlap add up to one, so a steady tone keeps its level.
                for (int f = 0; f < window; f++)
                {
                    float w = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * f / window));
                    for (int c = 0; c < ch; c++)
                    {
                        float v = input[(start + f) * ch + c] * w;
                        if (f < hop) output.Add(overlap[f * ch + c] + v);
                        else overlap[(f - hop) * ch + c] = v;
                    }
                }
                windowStart += hop * Tempo;
                int drop = (int)windowStart;
                input.RemoveRange(0, drop * ch);
                windowStart -= drop;
            }
        }
    }
}
