/*
 * Handles a request to wipe the requesting client's practice-minutes records for one song at one
 * tempo. Both songID and tempo must be in the payload. A missing key raises KeyNotFoundException
 * inside the try, and that text, like the text raised for a false reset, is logged and returned as
 * the message.
 */
using System;
using System.Collections.Generic;
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;

namespace FenviRen.Flows
{
    public class ClearPracticeMinutesFlowBySongID:IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                Dictionary<object, object> dicData = (Dictionary<object, object>)data;
                
                // The key here is songID, spelled differently from the songId that
                // PlayMidiSongFlow reads.
                if (!PracticeMinutesHelper.resetPracticeMinutesByClientIDandSongID(requestData.clientID, dicData["songID"].ToString(), dicData["tempo"].ToString()))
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
