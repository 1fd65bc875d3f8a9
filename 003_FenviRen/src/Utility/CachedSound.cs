using NAudio.Wave;

namespace FenviRen.Utility
{
    // Decoded PCM (float samples) kept in RAM, with its format.
    public class CachedSound
    {
        public float[] AudioData;
        public WaveFormat WaveFormat;
    }
}
