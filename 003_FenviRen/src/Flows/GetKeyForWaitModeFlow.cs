/*
 * Answers with the fixed message CONNECTED and the success code, reads nothing from the request
 * and changes no state. The cast of data sits outside any try, so a payload that is not a
 * dictionary throws to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;

namespace FenviRen.Flows
{
    public class GetKeyForWaitModeFlow:IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            
            ArrayList listActivatedNode = new ArrayList();
            
            returnData.Add("message", "CONNECTED");
            returnData.Add("code", Constants.SUCCESS_CODE);
            
            return returnData;
        }
    }
}
