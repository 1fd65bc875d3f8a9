/*
 * Ends device setting by returning the shared app state to normal and clearing the buffered MIDI
 * events through Utility.clearListMidiEvents.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Utility;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    public class StopSettingDeviceSingleConnectionFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            // The state is reset before the try block, so it returns to normal even when clearing
            // the events fails.
            FenviRenFlow.APP_STATE = Constants.NORMAL;
            
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                Utility.Utility.clearListMidiEvents();
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception)
            {
                response.Add("message", "");
                response.Add("code", Constants.UNSUCCESS_CODE);
            }
            return response;
        }
    }
}
