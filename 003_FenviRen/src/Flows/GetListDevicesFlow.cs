/*
 * Returns FenviRenFlow's shared device list object itself, not a message and code dictionary.
 */
using System;

namespace FenviRen.Flows
{
    public class GetListDevicesFlow : FenviRen.Global_Object.IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, FenviRen.JSON_Objects.BaseRequestJSonObject requestData)
        {
            return FenviRenFlow.listDevices;
        }
    }
}
