/*
 * Returns the requesting client's practice-minutes records for one song, after first purging that
 * client's older records. Any failure, including a missing songID key, yields an empty ArrayList
 * rather than an error message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class GetPracticeMinutesFlow:IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            try
            {
                Dictionary<object, object> dicData = (Dictionary<object, object>)data;
                 
                // Remove all data after 3 days
                PracticeMinutesHelper.deletePracticeMinutesLowerThanTimeStamp(requestData.clientID, Utility.Utility.getTimeStamp()-3*24*3600);
                
                // The purge runs before this read, so records older than 259200 (3*24*3600)
                // timestamp units never reach the reply.
                return PracticeMinutesHelper.getPracticeMinutesByID(requestData.clientID, dicData["songID"].ToString());
            }
            catch (Exception)
            {
                return new ArrayList();
            }
        }
    }
}
