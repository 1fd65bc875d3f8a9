/*
 * Reads, inserts and updates Song rows keyed by songId, calling
 * DBConnection.releaseSQLITEConnection on each return path; caught exceptions are logged through
 * LoggerManager.logInfo and reported as null or false.
 */
namespace FenviRen.DB
{
    using FenviRen.Log;
    using System;
    using System.Linq;

    public class SongHelper
    {
        public static Song getSongByID(string songID)
        {
            try
            {
                // The first row whose songId equals the argument is returned after the connection
                // is released; no match or a failed query falls through to null.
                foreach (Song song in DBConnection.Instance.Table<Song>().Where(v => v.songId.Equals(songID)))
                {
                    DBConnection.releaseSQLITEConnection();
                    return song;
                }
            }
            catch (Exception exception)
            {
                LoggerManager.logInfo(exception.Message);
            }
            DBConnection.releaseSQLITEConnection();
            return null;
        }

        public static bool insertNewSong(Song song)
        {
            try
            {
                // Insert reports the count of rows added, so true means one new row; a songId
                // already stored throws, is logged and returns false.
                if (DBConnection.Instance.Insert(song) == 1)
                {
                    DBConnection.releaseSQLITEConnection();
                    return true;
                }
                DBConnection.releaseSQLITEConnection();
                return false;
            }
            catch (Exception exception)
            {
                DBConnection.releaseSQLITEConnection();
                LoggerManager.logInfo(exception.Message);
                return false;
            }
        }

        public static bool updateNewSong(Song song)
        {
            try
            {
                // Update rewrites the stored row with the same songId and never inserts, so a song
                // not yet stored gives zero affected rows and false.
                if (DBConnection.Instance.Update(song) == 1)
                {
                    DBConnection.releaseSQLITEConnection();
                    return true;
                }
                DBConnection.releaseSQLITEConnection();
                return false;
            }
            catch (Exception exception)
            {
                DBConnection.releaseSQLITEConnection();
                LoggerManager.logInfo(exception.Message);
                return false;
            }
        }
    }
}
