// Stand-in for NAudio.WinMM's ACM codecs (msacm32, Windows only). AcmMp3FrameDecompressor decodes
// each MP3 frame with the managed NLayer decoder, so NAudio's Mp3FileReader works; the compressed-WAV
// converter that AudioFileReader names refuses, as there is no ACM here.
using System;
using NLayer;

namespace NAudio.Wave
{
    public class AcmMp3FrameDecompressor : IMp3FrameDecompressor
    {
        private readonly MpegFrameDecoder decoder = new MpegFrameDecoder();
        private float[] samples = new float[1152 * 2];

        public AcmMp3FrameDecompressor(WaveFormat sourceFormat)
        {
            OutputFormat = new WaveFormat(sourceFormat.SampleRate, 16, sourceFormat.Channels);
        }

        public WaveFormat OutputFormat { get; private set; }

        public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
        {
            var mpeg = new FrameReader(frame);
            if (samples.Length < frame.SampleCount * 2) samples = new float[frame.SampleCount * 2];
            int count = decoder.DecodeFrame(mpeg, samples, 0);
            // A mono frame in a stereo stream (or the reverse) is not expected from one file.
            for (int i = 0; i < count; i++)
            {
                float v = Math.Max(-1f, Math.Min(1f, samples[i]));
                short s = (short)(v * 32767);
                dest[destOffset + i * 2] = (byte)s;
                dest[destOffset + i * 2 + 1] = (byte)(s >> 8);
            }
            return count * 2;
        }

        public void Reset() { decoder.Reset(); }
        public void Dispose() { }

        /// <summary>NLayer's view of one NAudio frame: header fields, then the bits after the header.</summary>
        private sealed class FrameReader : IMpegFrame
        {
            private readonly Mp3Frame frame;
            private int bitPosition;

            public FrameReader(Mp3Frame frame) { this.frame = frame; Reset(); }

            public int SampleRate { get { return frame.SampleRate; } }
            public int SampleRateIndex { get { return (frame.RawData[2] >> 2) & 3; } }
            public int FrameLength { get { return frame.FrameLength; } }
            public int BitRate { get { return frame.BitRate; } }
            public NLayer.MpegVersion Version
            {
                get
                {
                    switch (frame.MpegVersion)
                    {
                        case NAudio.Wave.MpegVersion.Version1: return NLayer.MpegVersion.Version1;
                        case NAudio.Wave.MpegVersion.Version2: return NLayer.MpegVersion.Version2;
                        case NAudio.Wave.MpegVersion.Version25: return NLayer.MpegVersion.Version25;
                        default: return NLayer.MpegVersion.Unknown;
                    }
                }
            }
            public NLayer.MpegLayer Layer
            {
                get
                {
                    switch (frame.MpegLayer)
                    {
                        case NAudio.Wave.MpegLayer.Layer1: return NLayer.MpegLayer.LayerI;
                        case NAudio.Wave.MpegLayer.Layer2: return NLayer.MpegLayer.LayerII;
                        case NAudio.Wave.MpegLayer.Layer3: return NLayer.MpegLayer.LayerIII;
                        default: return NLayer.MpegLayer.Unknown;
                    }
                }
            }
            public MpegChannelMode ChannelMode { get { return (MpegChannelMode)(int)frame.ChannelMode; } }
            public int ChannelModeExtension { get { return frame.ChannelExtension; } }
            public int SampleCount { get { return frame.SampleCount; } }
            public int BitRateIndex { get { return frame.BitRateIndex; } }
            public bool IsCopyrighted { get { return frame.Copyright; } }
            public bool HasCrc { get { return frame.CrcPresent; } }
            public bool IsCorrupted { get { return false; } }

            public void Reset() { bitPosition = (frame.CrcPresent ? 6 : 4) * 8; }

            public int ReadBits(int bitCount)
            {
                int value = 0;
                byte[] data = frame.RawData;
                for (int i = 0; i < bitCount; i++, bitPosition++)
                {
                    int b = bitPosition >> 3;
                    int bit = b < data.Length ? (data[b] >> (7 - (bitPosition & 7))) & 1 : 0;
                    value = (value << 1) | bit;
                }
                return value;
            }
        }
    }

    /// <summary>
    /// Here only the static CreatePcmStream exists, and it always throws; NAudio's
    /// WaveFormatConversionStream is itself a WaveStream that converts through ACM.
    /// </summary>
    public class WaveFormatConversionStream
    {
        public static WaveStream CreatePcmStream(WaveStream sourceStream)
        {
            throw new NotSupportedException("No ACM codec for " + sourceStream.WaveFormat.Encoding);
        }
    }
}
