/*
 * Replies with the plugin version and FenviRenFlow.startTimeStamp only, with no message or code
 * keys; an exception leaves an empty dictionary.
 */
using FenviRen.JSON_Objects;
using System;
using System.Collections.Generic;
using FenviRen.Global_Object;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class PingFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                response.Add("pluginVersion", Constants.PLUGIN_VERSION_VALUE);
                // startTimeStamp is read from shared state, not computed here.
                response.Add("startTimeStamp", FenviRenFlow.startTimeStamp);
            }
            catch (Exception)
            {
            }
            return response;
        }
    }
}
