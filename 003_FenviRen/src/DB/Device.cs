/*
 * SQLite-mapped Device row keyed by deviceName; every field is a string except the isLatest flag.
 */
namespace FenviRen.DB
{
    using SQLite;

    public class Device
    {
        /// <summary>
        /// As the primary key, deviceName must be unique, so a second insert with the same name
        /// fails.
        /// </summary>
        [PrimaryKey]
        public string deviceName { get; set; }

        public string lastPlayingTime { get; set; }

        public string createdDate { get; set; }

        public string modifiedDate { get; set; }

        public string lowestNote { get; set; }

        public bool isLatest { get; set; }

        public string highestNote { get; set; }
    }
}
