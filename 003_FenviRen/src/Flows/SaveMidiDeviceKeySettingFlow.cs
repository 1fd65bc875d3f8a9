/*
 * Saves the lowest and highest keys of the currently selected MIDI device. The two notes arrive as
 * JSON and are converted to key numbers by WhiteNoteConverter. The numbers are written into both
 * the device's database record and the in-memory current device, and the record is then saved
 * through DeviceHelper.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class SaveMidiDeviceKeySettingFlow: IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                Dictionary<object, object> dicData = (Dictionary<object, object>)data;
                
                // Both notes must be JSON objects with pitch and octave. Any parse error is
                // returned as the message with code -1.
                var objLowestNote = JsonConvert.DeserializeObject<NoteObject>(dicData["LowestNote"].ToString());
                var objHighestNote = JsonConvert.DeserializeObject<NoteObject>(dicData["HighestNote"].ToString());

                var lowestNum = WhiteNoteConverter.convertWhiteNoteToNumber(objLowestNote.pitch, objLowestNote.octave);
                var highestNum = WhiteNoteConverter.convertWhiteNoteToNumber(objHighestNote.pitch, objHighestNote.octave);
                
                // The device is looked up by the current device's name. If no device is selected,
                // the null access throws and the reply carries that exception's text.
                var deviceObj = DeviceHelper.getDeviceByID(FenviRenFlow.currentMidiDevice.deviceName);
                if (deviceObj == null)
                    throw new Exception("Device did not available in database");

                // The database record holds the numbers as strings, while the in-memory device
                // holds them as integers.
                deviceObj.lowestNote = lowestNum.ToString();
                deviceObj.highestNote = highestNum.ToString();

                // The in-memory device is updated before the database write, so a failed update
                // still leaves the new range in memory.
                FenviRenFlow.currentMidiDevice.lowestNote = lowestNum;
                FenviRenFlow.currentMidiDevice.highestNote = highestNum;

                if (!DeviceHelper.updateDevice(deviceObj))
                    throw new Exception();

                {
                    returnData.Add("message", "SUCCESS");
                    returnData.Add("code", Constants.SUCCESS_CODE);
                }
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
                returnData.Add("message", ex.Message);
                returnData.Add("code", Constants.UNSUCCESS_CODE);
            }

            return returnData;
        }
    }
}
