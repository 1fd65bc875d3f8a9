/*
 * Pairs a tick position with a BPM value, both doubles, so fractions are allowed.
 */
namespace FenviRen.Utility
{
    public struct TempoEntry
    {
        public double Tick;
        public double Bpm;
    }
}
