/*
 * Stops playback and returns the MIDI notes played during it. Stem, count-off and metronome
 * playback are cancelled through their flags, and PlaySongLogic is asked to stop. The flow then
 * polls FenviRenFlow.isStopMusic before resetting the app state and turning each buffered event
 * into a pitch, octave and time entry. FenviRenFlow.isWaitingToStop keeps two stops from
 * overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using FenviRen.JSON_Objects;
using FenviRen.Global_Object;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.CountOffPlayer;
using FenviRen.Players;
using FenviRen.StemsPlayer;
using FenviRen.Utility;
using FenviRen.Process;

namespace FenviRen.Flows
{
    public class StopPlayMidiFlow : IBaseFlow
    {
        public override object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            LoggerManager.logInfo("Stop playing piano..");
            Dictionary<object, object> response = new Dictionary<object, object>();
            ArrayList arrEventList = new ArrayList();
            bool isStopping = false;
            try
            {
                // Stop any audio (stems) playback if running and cancel pending
                // stems, count-off and metronome playback.
                if (SongObject.isAudioPlaying)
                {
                    StemsPlayer.StemsPlayer.Shared.Stop();
                }
                // The cancel flags are set before the in-progress check, so even a rejected second
                // stop still cancels pending playback.
                StemsPlayer.StemsPlayer.Shared.CancelPending = true;
                CountOffPlayer.CountOffPlayer.IsCancelled = true;
                MetronomePlayer.IsCancelled = true;

                // A second stop arriving while one is in progress fails here; isWaitingToStop is
                // reset after the catch by the stop that set it, so the flag never stays set.
                if (FenviRenFlow.isWaitingToStop)
                {
                    throw new Exception("Application is waiting to stop!");
                }
                FenviRenFlow.isWaitingToStop = true;
                isStopping = true;
                PlaySongLogic.RequestStop();
                int count = 0;
                // Wait for song OS thread to exit (up to 500ms)
                while (!FenviRenFlow.isStopMusic)
                {
                    Thread.Sleep(5);
                    count++;
                    // The loop sleeps 5 ms and gives up after 101 passes, about 505 ms, so the
                    // stop continues even if the song thread never reports.
                    if (count > 100 || FenviRenFlow.isStopMusic) break;
                }

                // A fixed 200 ms pause follows the poll, so a stop takes at least 200 ms and up to
                // roughly 700 ms.
                Thread.Sleep(200);

                FenviRenFlow.APP_STATE = Constants.NORMAL;
                
                if (FenviRenFlow.listMidiEvents.Count > 0)
                {
                    // Each event becomes its own entry holding a one-element noteList and the
                    // event's pressTime, so notes pressed together appear as separate entries.
                    foreach (MidiEvent me in FenviRenFlow.listMidiEvents)
                    {
                        ArrayList arrNoteList = new ArrayList();
                        Dictionary<object, object> note = new Dictionary<object, object>();

                        WhiteNote wnote = WhiteNoteConverter.getWhiteNote(me.note.NoteNumber);
                        note.Add("pitch", wnote.pitch);
                        note.Add("octave", wnote.octave);
                        arrNoteList.Add(note);

                        Dictionary<object, object> eventObject = new Dictionary<object, object>();
                        eventObject.Add("noteList", arrNoteList);
                        eventObject.Add("time", me.pressTime);
                        arrEventList.Add(eventObject);
                    }
                }
                response.Add("eventList", arrEventList);
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
                // The buffer is emptied after the reply is built, so the next stop does not report
                // these notes again.
                lock (FenviRenFlow.listMidiEvents)
                {
                    FenviRenFlow.listMidiEvents.Clear();
                }
            }
            catch (Exception e)
            {
                LoggerManager.logInfo(e.Message);
                // On failure eventList is still present; it is empty unless the error came partway
                // through the conversion.
                response.Add("eventList", arrEventList);
                response.Add("message", e.Message);
                response.Add("code", Constants.UNSUCCESS_CODE);
            }
            if (isStopping) FenviRenFlow.isWaitingToStop = false;
            return response;
        }
    }
}
