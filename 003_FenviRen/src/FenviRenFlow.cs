/*
 * Receives JSON requests over a WebSocket session, looks up a handler by the request's numeric
 * methodName in Flows.Instance, and sends the handler's result back in a response that echoes the
 * request's envelope fields. The static fields below are shared by every session of this behavior.
 * They hold process-wide state such as the keep-alive session ID, the token, APP_STATE and the
 * sound engine with its playing sounds. Method 45 from a lone session, or a close or error on the
 * keep-alive session, resets keepAliveSessionID and token to empty and APP_STATE to NORMAL.
 */
#pragma warning disable 108
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;

using WebSocketSharp;
using WebSocketSharp.Server;

using FenviRen.Log;
using FenviRen.Global_Object;
using FenviRen.Utility;

using FenviRen.DB;
using FenviRen.Midi;
using FenviRen.JSON_Objects;

using NAudio;
using NAudio.Wave;

using IrrKlang;
using System.IO;

namespace FenviRen
{
    /// <summary>
    /// WebSocketSharp creates one instance per connected session, so ID and State refer to the
    /// current session while the static fields are seen by all of them.
    /// </summary>
    public class FenviRenFlow : WebSocketBehavior
    {
        public static DateTime lastPlayMidi = System.DateTime.UtcNow;
        public static int maxVolumeInMidiFile = 0;
        public static int startTimeStamp = 0;
        public static WebSocketBehavior a;
        public static bool isBrowserCall = false;
        public static string token = "";
        public static int APP_STATE = Constants.NORMAL;
        public static string keepAliveSessionID = "";
        public static System.Collections.ArrayList listDevices = new System.Collections.ArrayList();
        public static System.Collections.ArrayList listMidiEvents = new System.Collections.ArrayList();
        public static bool isPlayMidiMessage = false;

        /// <summary>
        /// Created once when the type is first used, and shared by all sessions.
        /// </summary>
        public static ISoundEngine engine = new ISoundEngine();
        public static Dictionary<int, ISoundSource> listWAVMidiFiles = new Dictionary<int, ISoundSource>();
        public static User currentUser = new User();
        public static MidiDevice currentMidiDevice = new MidiDevice();
        public static Dictionary<int, ISound> listPlayingWave = new Dictionary<int, ISound>();
        public static Dictionary<int, int> listPlayingWaveCount = new Dictionary<int, int>();
        public static DateTime baseTime = System.DateTime.UtcNow;
        public static float valueVolume = 0.0f;
        public static bool isStopMusic = false;
        public static bool isWaitingToStop = false;

        /// <summary>
        /// Fixed at 150 ms; the count-off and the song start set baseTime this much before the
        /// song's start.
        /// </summary>
        public static int midiCoreLatency = 150;


        protected override void OnMessage(MessageEventArgs e)
        {
            // A null parse result is only logged in the else branch below and gets no reply.
            BaseRequestJSonObject requestData = Utility.Utility.parseRequestJson(e.Data);
            if (requestData != null)
            {
                try
                {
                    // If this lookup returns null, the method 45 and 48/53 checks below still run
                    // before the null is turned into an exception.
                    IBaseFlow flow = Global_Object.Flows.Instance[requestData.methodName];
                    // Fewer than two sessions on this service means only the current one is
                    // connected, so the shared keep-alive state is reset only when no other client
                    // is present.
                    if (requestData.methodName == 45 && Sessions.Count < 2)
                    {
                        LoggerManager.logInfo("method 45 request = " + Sessions.Count);
                        keepAliveSessionID = "";
                        token = "";
                        APP_STATE = Constants.NORMAL;
                    }

                    if (requestData.methodName == 48 || requestData.methodName == 53)
                    {
                        // The latest session to send method 48 or 53 replaces any earlier one in
                        // Program.clientConnection.
                        Program.clientConnection = this;
                    }
                    // Only a successful process call produces a reply, and it always carries
                    // SUCCESS_CODE; an exception from process skips the reply and is only logged
                    // by the catch.
                    if (flow != null)
                        composeResponseMessage(flow.process(requestData.data, this.ID, requestData), Constants.SUCCESS_CODE, "SUCCESS", requestData);
                    else
                    {
                        LoggerManager.logInfo("Invalid method ID = " + requestData.methodName);
                        // This bare exception puts only the runtime's default message into the
                        // catch's log line, and the client gets no reply.
                        throw new Exception();

                    }
                }
                catch (Exception ex)
                {
                    LoggerManager.logInfo("FenviRenFlow exception. " + ex.Message + " -- requestData: " + requestData?.ToString());
                }
            }
            else
            {
                LoggerManager.logInfo("Request data is EMPTY!");
            }
        }


        /// <summary>
        /// Builds the reply from the request's envelope, so the client gets back its own
        /// methodName, functionId, token, dates and encoding alongside data; only responseDate,
        /// responseCode and errorMessage are new. Any failure is logged and the reply is dropped.
        /// </summary>
        private void composeResponseMessage(object data, int responseCode, string message, BaseRequestJSonObject requestData)
        {
            try
            {
                BaseResponseJSonObject responseData = new BaseResponseJSonObject();

                responseData.clientID = requestData.clientID;
                responseData.clientSecret = requestData.clientSecret;
                responseData.data = data;
                responseData.methodName = requestData.methodName;
                responseData.expiredDate = requestData.expiredDate;
                responseData.token = requestData.token;
                responseData.installationId = requestData.installationId;
                responseData.encoding = requestData.encoding;
                responseData.requestDate = requestData.requestDate;
                responseData.localRequestDate = requestData.localRequestDate;
                responseData.clientID = requestData.clientID;
                responseData.responseDate = Utility.Utility.strCurrentDate();
                responseData.functionId = requestData.functionId;
                responseData.responseCode = responseCode;
                responseData.errorMessage = message;

                sendResponseMessage(responseData);
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
            }
        }

        /// <summary>
        /// Serializes the response as indented JSON and sends it only while this session is Open;
        /// in any other state the reply is discarded silently.
        /// </summary>
        private void sendResponseMessage(BaseResponseJSonObject response)
        {
            try
            {
                if (this.State == WebSocketState.Open)
                {
                    Send(Newtonsoft.Json.JsonConvert.SerializeObject(response, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            try
            {
                // Only the close of the session registered as keep-alive resets the shared token
                // and APP_STATE; other sessions closing leave them unchanged.
                if (keepAliveSessionID == this.ID)
                {
                    LoggerManager.logInfo("Keep Alive from Front End is disconnected: " + this.ID);
                    keepAliveSessionID = "";
                    token = "";
                    APP_STATE = Constants.NORMAL;
                }
                base.OnClose(e);
            }
            catch(Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
            }
        }

        /// <summary>
        /// A socket error on the keep-alive session clears the shared keep-alive, token and
        /// APP_STATE, as its close does.
        /// </summary>
        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            try
            {
                if (keepAliveSessionID == this.ID)
                {
                    LoggerManager.logInfo("Keep Alive from Front End is disconnected: ");
                    keepAliveSessionID = "";
                    token = "";
                    APP_STATE = Constants.NORMAL;
                }
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
            }
        }
    }
}
