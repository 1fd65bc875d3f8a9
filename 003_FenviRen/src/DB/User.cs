/*
 * SQLite-mapped User row keyed by userId, holding a token, date strings, a speakerPc flag and a
 * speakerPcVelocity string.
 */
namespace FenviRen.DB
{
    using SQLite;

    public class User
    {
        [PrimaryKey]
        public string userId { get; set; }

        public string token { get; set; }

        public string createdDate { get; set; }

        public string modifiedDate { get; set; }

        public string lastAccess { get; set; }

        public bool speakerPc { get; set; }

        public string speakerPcVelocity { get; set; }
    }
}
