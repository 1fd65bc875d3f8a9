/*
 * Stores the count-off volume from the client in SongObject.volumeCountOff. Only negative values
 * are rejected, and there is no upper bound. No player is updated here.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Players;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    // Save count off sound volume
    public class SaveCountOffVolume : IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                // A missing countOffVolume key or non-numeric text throws, and the exception text
                // becomes the reply message with the failure code.
                int volume = int.Parse(dicData["countOffVolume"].ToString());
                if (volume < 0)
                {
                    throw new Exception("Metronome volume cannot be negative");
                }

                SongObject.volumeCountOff = volume;
                returnData.Add("message", "SUCCESS");
                returnData.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
                returnData.Add("message", ex.Message);
                returnData.Add("code", Constants.UNSUCCESS_CODE);
            }

            return returnData;
        }
    }
}
