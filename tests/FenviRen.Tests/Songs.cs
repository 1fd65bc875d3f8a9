using System;
using System.IO;
using NAudio.Midi;

namespace FenviRen.Tests
{
    /// <summary>Small MIDI files made for the tests.</summary>
    public static class Songs
    {
        /// <summary>
        /// 480 ticks a quarter: 120 BPM, then 150 BPM from quarter 2; channel 1 plays program 40,
        /// channel 2 has no program change. Each note lasts a quarter, one after another.
        /// </summary>
        public static byte[] TwoChannels(int notes = 4)
        {
            var events = new MidiEventCollection(1, 480);
            var tempo = events.AddTrack();
            tempo.Add(new TempoEvent(500000, 0));
            tempo.Add(new TempoEvent(400000, 960));
            var track = events.AddTrack();
            track.Add(new PatchChangeEvent(0, 1, 40));
            for (int i = 0; i < notes; i++)
            {
                int channel = i % 2 + 1;
                track.Add(new NoteOnEvent(i * 480, channel, 60 + i, 100, 0));
                track.Add(new NoteEvent(i * 480 + 470, channel, MidiCommandCode.NoteOff, 60 + i, 0));
            }
            foreach (var t in new[] { tempo, track }) t.Add(new MetaEvent(MetaEventType.EndTrack, 0, notes * 480));
            string path = Path.GetTempFileName();
            MidiFile.Export(path, events);
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        public static object Save(string id, byte[] midi)
        {
            return new { id, midiFile = Convert.ToBase64String(midi), lastMidiModified = "2026-12-01 10:00:00" };
        }
    }
}
