/*
 * Stores one practice-minutes record for the requesting client. seconds, rednote and songID are
 * required. predict, tempo and the start and end measure and tick are optional and are stored as
 * empty strings when absent. The record is stamped with the current timestamp, which
 * GetPracticeMinutesFlow compares against when purging old records.
 */
using System;
using System.Collections.Generic;
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class SavePracticeMinutesFlow:IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                // A missing or null required value throws here, outside the inner try, so the
                // outer catch returns the exception text with the failure code.
                string seconds = dicData["seconds"].ToString();
                string rednote = dicData["rednote"].ToString();
                string songID = dicData["songID"].ToString();
                string predict = "";
                string tempo = "";
                string startMeasure = "";
                string startTick = "";
                string endMeasure = "";
                string endTick = "";
                
                try
                {
                    // Optional values are read in order, and the first missing key stops the
                    // reading. For example, if tempo is absent, startMeasure, startTick,
                    // endMeasure and endTick also stay empty even when they were sent.
                    predict = dicData["predict"].ToString();
                    tempo = dicData["tempo"].ToString();
                    startMeasure = dicData["startMeasure"].ToString();
                    startTick = dicData["startTick"].ToString();
                    endMeasure = dicData["endMeasure"].ToString();
                    endTick = dicData["endTick"].ToString();
                }
                catch (Exception ignored)
                {
                    LoggerManager.logError(ignored.Message??"");
                }
                
                // Required values that are present but empty are rejected with a validation
                // message instead of an exception.
                if (seconds == "" || rednote == "" || songID == "")
                {
                    returnData.Add("message", "Seconds value or rednote value is NULL. Invalid data.");
                    returnData.Add("code", Constants.UNSUCCESS_CODE);
                }
                else
                {
                    PracticeMinutes pM = new PracticeMinutes();
                    // The client comes from the request envelope, not from the payload.
                    pM.clientID = requestData.clientID;
                    pM.rednote = rednote;
                    pM.seconds = seconds;
                    pM.songID = songID;
                    pM.predict = predict;
                    pM.tempo = tempo;
                    pM.startMeasure = startMeasure;
                    pM.startTick = startTick;
                    pM.endMeasure = endMeasure;
                    pM.endTick = endTick;
                    pM.timestamp = Utility.Utility.getTimeStamp();
                    
                    if (!PracticeMinutesHelper.insertNewPracticeMinute(pM))
                    {
                        throw new Exception("Can not save data ta DB");
                    }
                    returnData.Add("message", "SUCCESS");
                    returnData.Add("code", Constants.SUCCESS_CODE);
                }
            }
            catch (Exception ex)
            {
                returnData.Add("message", ex.Message);
                returnData.Add("code", Constants.UNSUCCESS_CODE);
            }

            return returnData;
        }
    }
}
