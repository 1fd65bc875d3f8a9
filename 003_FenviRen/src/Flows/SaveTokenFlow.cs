/*
 * Binds the plugin to one token: the first token saved is kept, the same token may be saved again,
 * and any other token is refused with code 15.
 */
using FenviRen.JSON_Objects;
using System;
using System.Collections.Generic;
using FenviRen.Global_Object;


namespace FenviRen.Flows
{
    public class SaveTokenFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> jsonData = (Dictionary<object, object>)data;
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                // Example: with the token empty, a request with "a" succeeds and stores "a"; "a"
                // again succeeds; "b" then fails.
                if (FenviRenFlow.token == "" || FenviRenFlow.token == jsonData["token"].ToString())
                {
                    FenviRenFlow.token = jsonData["token"].ToString();
                    response.Add("message", "SUCCESS");
                    response.Add("code", Constants.SUCCESS_CODE);
                }
                else
                {
                    response.Add("message", "Plugin just hold 1 connection as same time");
                    response.Add("code", 15);
                }
            }
            catch (Exception e)
            {
                // A missing token entry lands here with the exception message.
                response.Add("message", e.Message);
                response.Add("code", Constants.UNSUCCESS_CODE);
            }
            return response;
        }
    }
}
