/*
 * Switches the application into wait mode by recording the current UTC time in
 * FenviRenFlow.baseTime and setting the shared APP_STATE to WAIT4MEMODE, then reports success.
 * StopWaitModeFlow returns the state to NORMAL. Nothing in the payload is read, and the cast of
 * data sits outside the try, so a payload that is not a dictionary throws to the caller.
 */
using System;
using System.Collections.Generic;
using NAudio.Midi;
using Newtonsoft.Json;
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Players;
using FenviRen.Process;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class PlayWaitModeFlow : IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            
            try
            {
				FenviRenFlow.baseTime = DateTime.UtcNow;
				FenviRenFlow.APP_STATE = Constants.WAIT4MEMODE;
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
