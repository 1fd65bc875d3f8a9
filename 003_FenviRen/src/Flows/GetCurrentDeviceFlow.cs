/*
 * Reports the active MIDI device from FenviRenFlow's shared state; the id key carries the device
 * name, and deviceCount is the size of the shared device list.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    public class GetCurrentDeviceFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                response.Add("id", FenviRenFlow.currentMidiDevice.deviceName);
                response.Add("deviceName", FenviRenFlow.currentMidiDevice.deviceName);
                response.Add("deviceCount", FenviRenFlow.listDevices.Count);
            }
            catch (Exception)
            {
                // If reading the shared state throws, keys already added stay in the reply beside
                // message and code.
                response.Add("message", "");
                response.Add("code", Constants.UNSUCCESS_CODE);
            }
            return response;
        }
    }
}
