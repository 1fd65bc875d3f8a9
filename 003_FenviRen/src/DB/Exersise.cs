/*
 * SQLite-mapped Exersise row keyed by exersiseId, holding a lastModifiedDate string.
 */
namespace FenviRen.DB
{
    using SQLite;

    public class Exersise
    {
        [PrimaryKey]
        public string exersiseId { get; set; }

        public string lastModifiedDate { get; set; }
    }
}
