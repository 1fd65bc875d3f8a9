/*
 * Holds one note as a pitch string and an octave number.
 */
namespace FenviRen.Midi
{
    public class WhiteNote
    {
        public string pitch;
        public int octave;
    }
}
