/*
 * Records the calling socket session as the keep-alive session in FenviRenFlow; a later call from
 * another session replaces it.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    public class KeepAliveFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                Console.WriteLine("socketSessionID: " + socketSessionID);
                FenviRenFlow.keepAliveSessionID = socketSessionID;
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception)
            {
            }
            // If anything throws, the reply is an empty dictionary with no message or code.
            return response;
        }
    }
}
