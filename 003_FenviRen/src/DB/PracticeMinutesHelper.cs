/*
 * Static reads, inserts and deletes over the PracticeMinutes table through the shared DBConnection
 * instance. Each method calls releaseSQLITEConnection on both its success and its error path. An
 * exception is logged by message only, and the method then returns an empty or partial list, or
 * false, instead of throwing.
 */
using System;
using System.Collections;
using SQLite;
using FenviRen.Log;
using FenviRen.Utility;

namespace FenviRen.DB
{
   public class PracticeMinutesHelper
    {
       public static ArrayList getPracticeMinutesByID(string clientId, string songID)
        {
            ArrayList response = new ArrayList();
            try
            {
                // The Where clause is translated to SQL and runs only when the foreach below
                // enumerates it; both IDs must match exactly.
                var temp = DBConnection.Instance.Table<PracticeMinutes>().Where(v => v.clientID.Equals(clientId) && v.songID.Equals(songID));
                foreach (PracticeMinutes obj in temp)
                {
                    response.Add(obj);
                }
                DBConnection.releaseSQLITEConnection();
                return response;
            }
            catch (Exception e)
            {
                LoggerManager.logInfo(e.Message);
                DBConnection.releaseSQLITEConnection();
                // If enumeration fails midway, the rows already added are still returned.
                return response;
            }
        }

        public static bool insertNewPracticeMinute(PracticeMinutes practice)
        {
            try
            {
                // Insert returns the number of rows written; anything other than 1 reports false.
                if (DBConnection.Instance.Insert(practice) == 1)
                {
                    DBConnection.releaseSQLITEConnection();
                    return true;
                }
                else
                {
                    DBConnection.releaseSQLITEConnection();
                    return false;
                }
            }
            catch (Exception e)
            {
                DBConnection.releaseSQLITEConnection();
                LoggerManager.logInfo(e.Message);
                return false;
            }
        }

        public static bool resetPracticeMinutesByClientID(string clientID)
        {
            try
            {
                // Execute returns the affected row count, so any result other than -1 reports
                // true, including 0 when the client has no rows; the client ID is bound through
                // the ? placeholder.
                if (DBConnection.Instance.Execute("DELETE FROM " + typeof(PracticeMinutes).Name + " WHERE  clientID=?", clientID) != -1)
                {
                    DBConnection.releaseSQLITEConnection();
                    return true;
                }
                else
                {
                    DBConnection.releaseSQLITEConnection();
                    return false;
                }
            }
            catch (Exception e)
            {
                DBConnection.releaseSQLITEConnection();
                LoggerManager.logInfo(e.Message);
                return false;
            }
        }

        public static bool resetPracticeMinutesByClientIDandSongID(string clientID, string songID, string tempo)
        {
            try
            {
                // A row is removed only when client, song and tempo all match as strings, so the
                // same song at another tempo keeps its minutes.
                if (DBConnection.Instance.Execute("DELETE FROM " + typeof(PracticeMinutes).Name + " WHERE clientID=? and songID=? and tempo=?", clientID, songID, tempo) != -1)
                {
                    DBConnection.releaseSQLITEConnection();
                    return true;
                }
                else
                {
                    DBConnection.releaseSQLITEConnection();
                    return false;
                }
            }
            catch (Exception e)
            {
                DBConnection.releaseSQLITEConnection();
                LoggerManager.logInfo(e.Message);
                return false;
            }
        }

        /// <summary>
        /// The comparison is strict: with timestamp 1000, a row stamped 999 is deleted and one
        /// stamped 1000 is kept; the long is appended to the SQL text rather than bound.
        /// </summary>
        public static bool deletePracticeMinutesLowerThanTimeStamp(string clientID, long timestamp)
        {
            try
            {
                // Delete record lower
                if (DBConnection.Instance.Execute("DELETE FROM " + typeof(PracticeMinutes).Name + " WHERE timestamp <" + timestamp.ToString()) != -1)
                {
                    DBConnection.releaseSQLITEConnection();
                    return true;
                }
                else
                {
                    DBConnection.releaseSQLITEConnection();
                    return false;
                }
            }
            catch (Exception e)
            {
                DBConnection.releaseSQLITEConnection();
                LoggerManager.logInfo(e.Message);
                return false;
            }
        }
    }
}
