/*
 * Makes the device named in the request the active MIDI device by passing a new MidiDevice that
 * carries only that name to MidiInOut.updateActiveDevice.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    public class UserSelectDeviceFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            // A missing deviceName key throws KeyNotFoundException, which is reported as a save
            // failure with code -1.
            Dictionary<object, object> jsonData = (Dictionary<object, object>)data;
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                // Fields other than deviceName keep their default values when the device is handed
                // over.
                MidiDevice device = new MidiDevice();
                device.deviceName = jsonData["deviceName"].ToString();
                MidiInOut.updateActiveDevice(device);
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception e)
            {
                // The exception text goes only to the log; the caller gets a fixed message.
                LoggerManager.logInfo(e.Message);
                response.Add("message", "MIDI DID NOT SAVED");
                response.Add("code", Constants.UNSUCCESS_CODE);
            }
            return response;
        }
    }
}
