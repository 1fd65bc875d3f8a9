/*
 * SQLite-mapped Installation row keyed by installationId, with created and modified dates held as
 * strings.
 */
namespace FenviRen.DB
{
    using SQLite;

    public class Installation
    {
        [PrimaryKey]
        public string installationId { get; set; }

        public string createdDate { get; set; }

        public string modifiedDate { get; set; }
    }
}
