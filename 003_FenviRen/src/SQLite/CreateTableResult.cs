/*
 * Enum of two outcome values, Created and Migrated, for table creation.
 */
namespace SQLite
{
    public enum CreateTableResult
    {
        Created,
        Migrated,
    }
}
