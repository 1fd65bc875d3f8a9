/*
 * Puts the application into single-connection device-setting mode by setting the shared APP_STATE
 * to DEVICESETTING_SINGLECONNECTION and reporting success. Nothing from the payload is read. The
 * state stays set until another flow changes it; StopSettingDeviceFlow and StopWaitModeFlow, for
 * example, reset it to NORMAL. The cast of data sits outside the try, so a payload that is not a
 * dictionary throws to the caller.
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
    public class StartSettingDeviceSingleConnectionFlow: IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            
            try
            {
                FenviRenFlow.APP_STATE = Constants.DEVICESETTING_SINGLECONNECTION;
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
