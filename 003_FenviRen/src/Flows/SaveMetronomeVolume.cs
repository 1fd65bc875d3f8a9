/*
 * Stores the metronome volume from the client and applies it at once to the shared
 * MetronomePlayer. The value is kept in SongObject as an integer and handed to the player divided
 * by 100.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Players;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    // Save metronome volume
    public class SaveMetronomeVolume : IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                // The request key is metronomeVolume. Parse errors and a missing key return the
                // exception text with the failure code.
                int volume = int.Parse(dicData["metronomeVolume"].ToString());
                if (volume < 0)
                {
                    throw new Exception("Metronome volume cannot be negative");
                }

                SongObject.metronomeVolume = volume;
                
                // 80 becomes 0.8f, and because only negatives are rejected, 150 becomes 1.5f.
                MetronomePlayer.Shared.Volume = (SongObject.metronomeVolume)/ 100.0f;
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
