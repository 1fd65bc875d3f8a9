/*
 * Keeps one lazily created SQLite connection to fenviRen.db under the user public folder, and
 * every DB helper goes through it and calls releaseSQLITEConnection after each operation.
 */
using System;
using FenviRen.Log;
using SQLite;

namespace FenviRen.DB
{
    public class DBConnection
    {
        private static SQLiteConnection instance;
        private DBConnection()
        {
        }

        public static SQLiteConnection Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SQLiteConnection(System.IO.Path.Combine(FenviRen.Utility.Utility.getUserPublicPath(), "FenviRen", "db", "fenviRen.db"), true);
                }
                return instance;
            }
        }

        public static void releaseSQLITEConnection()
        {
            if (instance != null)
            {
                // Releasing only requests a garbage collection; the cached instance is neither
                // closed nor cleared, so the next Instance call returns the same object.
                GC.Collect();
            }
        }
    }
}
