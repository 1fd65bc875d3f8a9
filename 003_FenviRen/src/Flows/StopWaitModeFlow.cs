/*
 * Leaves the wait mode started by PlayWaitModeFlow. It sets APP_STATE back to NORMAL, pauses 50 ms
 * and clears Program.clientConnection. These are the same steps StopSettingDeviceFlow takes,
 * except that here the state change sits inside the try.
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
    public class StopWaitModeFlow: IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            
            try
            {
                FenviRenFlow.APP_STATE = Constants.NORMAL;
                // The pause falls between the state change and the dropping of the connection, so
                // for those 50 ms the state is already NORMAL while the connection is still set.
                System.Threading.Thread.Sleep(50);
                Program.clientConnection = null;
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
