/*
 * Holds a note as a pitch name and an octave number, read from JSON.
 */
namespace FenviRen.Global_Object
{
    public class NoteObject
    {
        public string pitch { get; set; }
        public int octave { get; set; }
    }
}
