using System.Collections.Generic;
using FenviRen.Global_Object;
using FenviRen.Log;
using FenviRen.Utility;


namespace FenviRen.Midi
{
    /// <summary>
    /// Kết quả parse MIDI: tempo map và danh sách instrument.
    /// </summary>

    public class MidiInfoResult
    {

        /// <summary>
        /// Each entry is a loose key-value map, so the keys read by consumers are not checked at
        /// compile time.
        /// </summary>
        public List<Dictionary<string, object>> TempoMap = new List<Dictionary<string, object>>();

        public List<Dictionary<string, object>> Instruments = new List<Dictionary<string, object>>();

    }
}
