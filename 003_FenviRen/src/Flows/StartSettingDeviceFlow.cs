/*
 * Switches the shared app state to device setting and empties the buffered MIDI events under their
 * lock, so GetMidiNoteSettingDeviceFlow reports only notes pressed after this call.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    public class StartSettingDeviceFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                FenviRenFlow.APP_STATE = Constants.DEVICESETTING;

                lock (FenviRenFlow.listMidiEvents)
                {
                    FenviRenFlow.listMidiEvents.Clear();
                }
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception e)
            {
                // On failure the message is empty and the error is only logged.
                LoggerManager.logInfo(e.Message);
                response.Add("message", "");
                response.Add("code", Constants.UNSUCCESS_CODE);
            }
            return response;
        }
    }
}
