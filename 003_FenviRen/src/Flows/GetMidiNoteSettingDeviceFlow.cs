/*
 * Reports the first MIDI note buffered while a device is being set up, together with the current
 * device, and then empties the buffer. All of it runs under the lock on
 * FenviRenFlow.listMidiEvents, the same lock StartSettingDeviceFlow and StopPlayMidiFlow take when
 * clearing it.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Utility;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    public class GetMidiNoteSettingDeviceFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> response = new Dictionary<object, object>();
            Dictionary<object, object> note = new Dictionary<object, object>();
            lock (FenviRenFlow.listMidiEvents)
            {
                try
                {
                    if (FenviRenFlow.listMidiEvents.Count > 0)
                    {
                        response.Add("id", FenviRenFlow.currentMidiDevice.id);
                        response.Add("deviceName", FenviRenFlow.currentMidiDevice.deviceName);
                        MidiEvent me = (MidiEvent)FenviRenFlow.listMidiEvents[0];
                        
                        // Velocity 0 to 127 becomes a truncated percentage: 64 gives 64/127*100 =
                        // 50.39, reported as 50, and 127 gives 100.
                        response.Add("percent", (int)(me.note.Velocity / 127f * 100));

                        WhiteNote wnote = WhiteNoteConverter.getWhiteNote(me.note.NoteNumber);
                        note.Add("pitch", wnote.pitch);
                        note.Add("octave", wnote.octave);
                        response.Add("note", note);
                        response.Add("message", "SUCCESS");
                        response.Add("code", Constants.SUCCESS_CODE);
                    }
                    else
                    {
                        response.Add("message", "DO NOT HAVE MIDI MESSAGE");
                        response.Add("code", Constants.UNSUCCESS_CODE);
                    }
                }
                catch (Exception e)
                {
                    response.Add("message", e.Message);
                    response.Add("code", Constants.UNSUCCESS_CODE);
                }
                // The buffer is cleared even after an error or when it held several notes, so each
                // call sees only notes pressed since the previous one.
                FenviRenFlow.listMidiEvents.Clear();
            }
            return response;
        }
    }
}
