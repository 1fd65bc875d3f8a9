/*
 * Prepares song data ahead of playback and returns PrepareSongData's own result, with playback
 * details added. It marks APP_STATE as PREPAREPLAYINGDATA and reopens MIDI output device 0 if none
 * is open. It then runs PrepareSongData with the request and adds the count-off duration and
 * whether a MIDI device is selected.
 */
using System;
using System.Collections.Generic;
using NAudio.Midi;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Process;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class PreparePlayingDataFlow : IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            FenviRenFlow.APP_STATE = Constants.PREPAREPLAYINGDATA;

            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                if (MidiInOut.midiOut == null)
                {
                    try
                    {
                        LoggerManager.logInfo("MidiOut==NULL.. init it again");
                        // A failure to open the device is only logged, and preparation still runs
                        // without MIDI output.
                        MidiInOut.midiOut = new MidiOut(0);
                    }
                    catch (Exception ex)
                    {
                        LoggerManager.logInfo(ex.Message);
                    }
                }
                var pd = new PrepareSongData();
                pd.jsonRequest = requestData;
                returnData = pd.execute();
				// A null result becomes an empty dictionary with no code entry. The code check
				// that follows then throws KeyNotFoundException, and the catch reports failure.
				if (returnData == null) returnData = new Dictionary<object, object>();
				returnData["duration"] = SongObject.totalCountOffTime;
				var isSetDevice = (FenviRenFlow.currentMidiDevice != null &&
				                   FenviRenFlow.currentMidiDevice.deviceName != null &&
				                   FenviRenFlow.currentMidiDevice.deviceName.Trim() != "");

				// The value is 1 when the current device has a non-blank name. It is 0 when there
				// is no device, no name, or a name made only of whitespace.
				returnData["isSetDevice"] = isSetDevice ? 1 : 0;
                // A failed preparation keeps its code -1.
                if (Convert.ToInt32(returnData["code"]) == Constants.SUCCESS_CODE) returnData["message"] = "SUCCESS";
            }
            catch (Exception e)
            {
                LoggerManager.logInfo(e.Message);
                returnData["message"] = "MIDI DID NOT SAVED";
                returnData["code"] = Constants.UNSUCCESS_CODE;
            }
            
            return returnData;
        }

    }
}
