/*
 * Starts playback of a cached MIDI song. It stamps the play time, clears the stop flag and the
 * shared queue of MIDI events, checks that the song's file exists in the MIDI cache folder, and
 * then hands the request to PlaySongLogic.execute. The response is filled before execute runs, so
 * it reports only whether playback could be started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Midi;
using Newtonsoft.Json;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Process;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    class PlayMidiSongFlow:IBaseFlow
    {
        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            FenviRenFlow.lastPlayMidi = DateTime.Now;
            FenviRenFlow.isStopMusic = false;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                // Locking the shared list object serializes this clear with any other code that
                // locks the same list.
                lock (FenviRenFlow.listMidiEvents)
                {
                    FenviRenFlow.listMidiEvents.Clear();
                }
                
                Dictionary<object, object> dicData = (Dictionary<object, object>)data;
                
                // The payload key is songId. A missing key or a missing file both end in the catch
                // with the failure code.
                if (!File.Exists(Utility.Utility.strMidiCacheFolderPath(dicData["songId"].ToString())))
                    throw new Exception("Midi File does not exist!");
                {
                    // SUCCESS is added before playback starts. If execute throws, the catch
                    // replaces it with the error.
                    returnData.Add("message", "SUCCESS");
                    returnData.Add("code", Constants.SUCCESS_CODE);
                }
                var playAudio = new PlaySongLogic();
                playAudio.jsonRequest = requestData;
                playAudio.execute();
            }
            catch (Exception ex)
            {
                returnData.Remove("message");
                returnData[ex.Message] = "FAILED";
                returnData["code"] = Constants.UNSUCCESS_CODE;
                LoggerManager.logInfo(ex.Message);
            }

            return returnData;
        }
    }
}
