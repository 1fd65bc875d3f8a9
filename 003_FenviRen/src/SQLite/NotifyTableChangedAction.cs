/*
 * Explicit values 0, 1 and 2 fix each change kind's integer code.
 */
namespace SQLite
{
    public enum NotifyTableChangedAction
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }
}
