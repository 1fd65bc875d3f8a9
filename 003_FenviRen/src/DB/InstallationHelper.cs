/*
 * Reads the installationId of the first Installation row and inserts new rows with a raw SQL
 * command. Both methods release the connection afterwards and report failure as an empty string or
 * false.
 */
namespace FenviRen.DB
{
    using FenviRen.Log;
    using FenviRen.Utility;
    using SQLite;
    using System;

    public class InstallationHelper
    {
        public static string getInstallationID()
        {
            string str = "";
            try
            {
                // Only the first row is read; with no rows or on an exception, str keeps its empty
                // initial value.
                foreach (Installation installation in DBConnection.Instance.Table<Installation>())
                {
                    str = installation.installationId;
                    break;
                }
            }
            catch (Exception exception)
            {
                LoggerManager.logInfo(exception.Message);
            }
            DBConnection.releaseSQLITEConnection();
            return str;
        }

        public static bool insertNewInstallationID(string installationID)
        {
            try
            {
                string cmdText = "INSERT INTO Installation (installationId, createdDate, modifiedDate) VALUES(?, ?, ?)";
                SQLiteCommand command = new SQLiteCommand(DBConnection.Instance) {
                    CommandText = cmdText
                };
                // Bound values fill the ? placeholders in order: the id, then createdDate, then
                // modifiedDate, with both dates taken from Utility.strCurrentDate.
                command.Bind(installationID);
                command.Bind(Utility.strCurrentDate());
                command.Bind(Utility.strCurrentDate());
                if (command.ExecuteNonQuery() == 1)
                {
                    DBConnection.releaseSQLITEConnection();
                    return true;
                }
                DBConnection.releaseSQLITEConnection();
                return false;
            }
            catch (Exception)
            {
                // Exceptions here, such as a repeated installationId, are not logged; the method
                // only returns false.
                DBConnection.releaseSQLITEConnection();
                return false;
            }
        }
    }
}
