using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Midi;

namespace FenviRen.Midi
{
    /// <summary>
    /// Reads a MIDI file's tempo map and the instruments its channels play. Bytes that are not a MIDI
    /// file throw.
    /// </summary>
    public static class MidiInfoScanner
    {
        public static MidiInfoResult Scan(byte[] midiBytes)
        {
            MidiFile midiFile = new MidiFile(new MemoryStream(midiBytes), false);
            MidiInfoResult result = new MidiInfoResult();
            // All tracks in time order; OrderBy is stable, so events at one tick keep their order.
            var events = midiFile.Events.SelectMany(track => track).OrderBy(e => e.AbsoluteTime).ToList();

            foreach (TempoEvent tempo in events.OfType<TempoEvent>())
            {
                result.TempoMap.Add(new Dictionary<string, object>
                {
                    { "quarterPos", (double)tempo.AbsoluteTime / midiFile.DeltaTicksPerQuarterNote },
                    { "bpm", 60000000.0 / tempo.MicrosecondsPerQuarterNote },
                });
            }

            // NAudio numbers channels 1-16; the page uses 0-15.
            int[] program = new int[16];
            int?[] firstNoteProgram = new int?[16];
            foreach (var e in events)
            {
                int ch = e.Channel - 1;
                if (ch < 0 || ch > 15) continue;
                if (e is PatchChangeEvent patch) program[ch] = patch.Patch;
                else if (e.CommandCode == MidiCommandCode.NoteOn && ((NoteEvent)e).Velocity > 0 && firstNoteProgram[ch] == null)
                    firstNoteProgram[ch] = program[ch];
            }
            for (int ch = 0; ch < 16; ch++)
            {
                if (firstNoteProgram[ch] != null)
                    result.Instruments.Add(new Dictionary<string, object> { { "channel", ch }, { "program", firstNoteProgram[ch].Value } });
            }
            return result;
        }
    }
}
