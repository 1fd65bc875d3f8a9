/*
 * Row type for the PracticeMinutes table that PracticeMinutesHelper reads and deletes; every field
 * is text except timestamp, a long, so the age purge compares it numerically.
 */
namespace FenviRen.DB
{
    public class PracticeMinutes
    {
        public string clientID { get; set; }
        public string songID { get; set; }
        public string seconds { get; set; }
        public string rednote { get; set; }
        public string predict { get; set; }
        public string tempo { get; set; }
        public string startMeasure { get; set; }
        public string startTick { get; set; }
        public string endMeasure { get; set; }
        public string endTick { get; set; }

        public long timestamp { get; set; }
    }
}
