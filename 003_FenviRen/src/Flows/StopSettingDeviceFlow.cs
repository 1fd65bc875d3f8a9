/*
 * Ends device setting by returning the shared APP_STATE to NORMAL and, after a 50 ms pause,
 * clearing Program.clientConnection. Nothing in the payload is read.
 */
using System;
using System.Collections.Generic;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Process;

namespace FenviRen.Flows
{
    public class StopSettingDeviceFlow : IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            // The state is reset before the try, so it returns to NORMAL even if the rest of the
            // method fails.
            FenviRenFlow.APP_STATE = Constants.NORMAL;
            Dictionary<object, object> returnData = new Dictionary<object, object>();

            try
            {
                // A short pause before dropping the client connection.
                System.Threading.Thread.Sleep(50);
                Program.clientConnection = null;
                returnData.Add("message", "SUCCESS");
                returnData.Add("code", Constants.SUCCESS_CODE);

            }
            catch (Exception ex)
            {
                returnData.Add("message", "");
                returnData.Add("code", Constants.UNSUCCESS_CODE);
                
            }

            return returnData;
        }
        
    }

    
}
