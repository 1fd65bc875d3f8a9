/*
 * Handles a request to wipe every practice-minutes record of the requesting client, identified by
 * the clientID carried on the request envelope rather than in the payload. The reset is delegated
 * to PracticeMinutesHelper. A false result is turned into an exception, so the single catch block
 * logs its text and returns it as the message.
 */
using System;
using System.Collections.Generic;
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class ClearPracticeMinutesFlowByClientID:IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                Dictionary<object, object> dicData = (Dictionary<object, object>)data;
                
                if (!PracticeMinutesHelper.resetPracticeMinutesByClientID(requestData.clientID))
                {
                    throw new Exception("Can not delete record with data: " + requestData.clientID);
                }

                returnData.Add("message", "SUCCESS");
                returnData.Add("code", Constants.SUCCESS_CODE);

            }
            catch (Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
                returnData.Add("message", ex.Message);
                returnData.Add("code", Constants.SUCCESS_CODE);
            }

            return returnData;
        }
    }
}
