/*
 * Plain data holders for MIDI input: a device record with its index and note range, and two press
 * or release event records that carry a pressTime.
 */
namespace FenviRen.Midi
{
    public class MidiDevice
    {
        public string id { get; set; }
        public string deviceName { get; set; }
        public int deviceIndex { get; set; }
        public int lowestNote { get; set; }
        public int highestNote { get; set; }
    }

    public class MidiEventWait4Me
    {
        public string pitch { get; set; }
        public int octave { get; set; }
        public int pressTime { get; set; }
        /// <summary>
        /// An int flag rather than bool: 1 for a press, 0 for a release.
        /// </summary>
        public int isNoteOn { get; set; }
    }

    public class MidiEvent
    {
        /// <summary>
        /// Holds the whole NAudio note event, while MidiEventWait4Me keeps pitch and octave as
        /// separate fields.
        /// </summary>
        public NAudio.Midi.NoteEvent note { get; set; }
        public int pressTime { get; set; }
        public int isNoteOn { get; set; }
    }
}
