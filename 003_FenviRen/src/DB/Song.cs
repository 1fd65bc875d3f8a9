/*
 * SQLite-mapped Song row keyed by songId, holding a lastModifiedDate string.
 */
namespace FenviRen.DB
{
    using SQLite;

    public class Song
    {
        [PrimaryKey]
        public string songId { get; set; }

        public string lastModifiedDate { get; set; }
    }
}
