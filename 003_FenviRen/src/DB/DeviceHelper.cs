/*
 * Static reads and writes on the Device table through DBConnection.Instance, each calling
 * DBConnection.releaseSQLITEConnection on success, on no match and after a caught exception. Query
 * exceptions are logged through LoggerManager.logInfo and turned into null, false or a list, so
 * callers cannot tell a missing row from a failed query.
 */
namespace FenviRen.DB
{
    using FenviRen.Log;
    using FenviRen.Utility;
    using System;
    using System.Collections;
    using System.Linq;

    public class DeviceHelper
    {
        public static Device getDeviceByID(string deviceID)
        {
            try
            {
                // Only the first match is returned, and the connection is released before
                // returning; deviceName is the primary key, so there is at most one match.
                foreach (Device device in DBConnection.Instance.Table<Device>().Where(v => v.deviceName.Equals(deviceID)))
                {
                    DBConnection.releaseSQLITEConnection();
                    return device;
                }
            }
            catch (Exception exception)
            {
                LoggerManager.logInfo(exception.Message);
            }
            DBConnection.releaseSQLITEConnection();
            return null;
        }

        public static ArrayList getAllDevices()
        {
            ArrayList list = new ArrayList();
            try
            {
                foreach (Device device in DBConnection.Instance.Table<Device>())
                {
                    list.Add(device);
                }
                // If enumeration throws partway, the catch path below still returns the rows
                // gathered so far, so the list can be incomplete.
                DBConnection.releaseSQLITEConnection();
                return list;
            }
            catch (Exception exception)
            {
                LoggerManager.logInfo(exception.Message);
            }
            DBConnection.releaseSQLITEConnection();
            return list;
        }

        public static bool insertNewDevice(Device device)
        {
            try
            {
                // Insert returns the count of rows added, so true means exactly one new row; an
                // existing deviceName throws and ends up as false.
                if (DBConnection.Instance.Insert(device) == 1)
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

        public static bool updateDevice(Device device)
        {
            try
            {
                // Update matches on the deviceName key and never inserts, so a device not yet
                // stored changes nothing and returns false.
                if (DBConnection.Instance.Update(device) == 1)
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

        public static bool resetIsLatest()
        {
            try
            {
                // Clears isLatest on every row in one statement; true is returned only when
                // Execute reports exactly one changed row, so an empty table gives 0 and false.
                if (DBConnection.Instance.Execute("UPDATE Device SET isLatest = 0") == 1)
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
