/*
 * Reads, inserts and updates User rows keyed by userId; every path releases the connection through
 * DBConnection.releaseSQLITEConnection, and caught exceptions are logged and mapped to null or
 * false.
 */
namespace FenviRen.DB
{
    using FenviRen.Log;
    using System;
    using System.Linq;

    public class UserHelper
    {
        public static User getUserByID(string userID)
        {
            try
            {
                // Returns the first user whose userId equals the argument once the connection is
                // released; no match or a query exception returns null.
                foreach (User user in DBConnection.Instance.Table<User>().Where(v => v.userId.Equals(userID)))
                {
                    DBConnection.releaseSQLITEConnection();
                    return user;
                }
            }
            catch (Exception exception)
            {
                LoggerManager.logInfo(exception.Message);
            }
            DBConnection.releaseSQLITEConnection();
            return null;
        }

        public static bool insertNewUser(User user)
        {
            try
            {
                // True only when exactly one row is added; a duplicate userId throws, and the
                // catch logs it before releasing and returning false.
                if (DBConnection.Instance.Insert(user) == 1)
                {
                    DBConnection.releaseSQLITEConnection();
                    return true;
                }
                DBConnection.releaseSQLITEConnection();
                return false;
            }
            catch (Exception exception)
            {
                LoggerManager.logInfo(exception.Message);
                DBConnection.releaseSQLITEConnection();
                return false;
            }
        }

        public static bool updateUser(User user)
        {
            try
            {
                // Update locates the row by the userId primary key and never inserts, so an
                // unsaved user yields zero rows and false.
                if (DBConnection.Instance.Update(user) == 1)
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
