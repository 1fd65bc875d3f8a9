/*
 * Blocks the request thread until playback has started, then reports the latency held in
 * SongObject. It polls the shared APP_STATE every 100 ms and gives up after 10 seconds. The reply
 * therefore comes either once the state is PLAYMIDI or about 10 seconds later, and in both cases
 * it carries whatever SongObject.latency holds at that moment.
 */
using System;
using System.Collections.Generic;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class GetLatencyFlow:IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            
            try
            {
                var beginDate = DateTime.UtcNow;
                while(true)
                {
                    // Elapsed time is measured in UTC, so time-zone or daylight-saving changes do
                    // not stretch the wait. At 100 ms per pass, the loop checks roughly 100 times
                    // before the timeout.
                    if (FenviRenFlow.APP_STATE == Constants.PLAYMIDI || (DateTime.UtcNow - beginDate).TotalSeconds > 10)
                    {
                        Console.WriteLine("GetLatencyFlow break....");
                        break;
                    }
                    
                    System.Threading.Thread.Sleep(100);
                }
                returnData.Add("latency", SongObject.latency);
                returnData.Add("message", "SUCCESS");
                returnData.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
                returnData.Add("message", "MIDI DID NOT SAVED");
                returnData.Add("code", Constants.SUCCESS_CODE);
            }
            return returnData;
        }
    }
}
