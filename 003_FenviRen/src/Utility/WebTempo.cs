/*
 * Data shapes for web tempo and time-signature entries positioned in quarter notes; WebTempo binds
 * to the JSON names quarterPos and bpm.
 */
using Newtonsoft.Json;

namespace FenviRen.Utility
{
    public class WebTempo
    {
        [JsonProperty("quarterPos")] public double QuarterPos { get; set; }
        [JsonProperty("bpm")]         public double Bpm { get; set; }
    }
    public class WebTimeSig
    {
        public double QuarterPos { get; set; }
        public int Beat { get; set; }
        public int BeatType { get; set; }
    }
}
