/*
 * Reads, inserts and updates Exersise rows keyed by exersiseId, releasing the connection through
 * DBConnection.releaseSQLITEConnection on each path; caught exceptions are logged and become null
 * or false.
 */
namespace FenviRen.DB
{
    using FenviRen.Log;
    using System;
    using System.Linq;

    public class ExersiseHelper
    {
        public static Exersise getExersiseByID(string exersiseID)
        {
            try
            {
                // Returns the first row whose exersiseId equals the argument; an empty result and
                // a failed query both fall through to null.
                foreach (Exersise exersise in DBConnection.Instance.Table<Exersise>().Where(v => v.exersiseId.Equals(exersiseID)))
                {
                    DBConnection.releaseSQLITEConnection();
                    return exersise;
                }
            }
            catch (Exception exception)
            {
                LoggerManager.logInfo(exception.Message);
            }
            DBConnection.releaseSQLITEConnection();
            return null;
        }

        public static bool insertNewExersise(Exersise exersise)
        {
            try
            {
                // True only when Insert adds one row; an exersiseId already stored throws and is
                // reported as false.
                if (DBConnection.Instance.Insert(exersise) == 1)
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

        public static bool updateExersise(Exersise exersise)
        {
            try
            {
                // Update matches on the exersiseId primary key, so an object with no stored row
                // changes nothing and returns false rather than inserting.
                if (DBConnection.Instance.Update(exersise) == 1)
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
