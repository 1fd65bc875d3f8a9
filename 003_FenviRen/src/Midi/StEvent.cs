namespace FenviRen.Midi
{
    public struct StEvent
    {
        public long Sample;   // playback sample position (frame index)
        /// <summary>
        /// Values 0x80..0xEF are channel messages, whose low nibble holds the channel.
        /// </summary>
        public byte Status;   // MIDI status byte (0x80..0xEF)
        public byte D1;       // note number or CC number
        public byte D2;       // velocity / CC value
    }
}
