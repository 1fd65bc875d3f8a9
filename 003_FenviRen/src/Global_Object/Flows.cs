/*
 * Holds the lookup table that maps numeric request codes to the flow object that handles each
 * request. The table is built on the first access to Instance and reused afterwards, so every
 * request with a given code runs through the same flow object. Any state a flow keeps between
 * calls is therefore shared by all clients. Codes missing from the table, such as 8, 11 or 13,
 * have no handler here.
 */
using System.Collections.Generic;

namespace FenviRen.Global_Object
{
    /// <summary>
    /// Only the static Instance property is reachable, because the private constructor keeps the
    /// class from being created.
    /// </summary>
    public class Flows
    {
        /// <summary>
        /// This is null until the first read of Instance, and then holds the filled table.
        /// </summary>
        private static Dictionary<int, IBaseFlow> instance;

        private Flows() { }

        public static Dictionary<int, IBaseFlow> Instance
        {
            get
            {
                // Filling happens once, while the field is still null. Later reads return the same
                // dictionary, including any changes a caller has made to it.
                if (Flows.instance == null)
                {
                    Flows.instance = new Dictionary<int, IBaseFlow>();

                    // Each code is added with Add, so a repeated code would throw
                    // ArgumentException on first access. The field would then hold a partly filled
                    // table, because it is assigned before the adds.
                    Flows.instance.Add(1, new FenviRen.Flows.PingFlow());
                    Flows.instance.Add(2, new FenviRen.Flows.StartUserSessionFlow());
                    Flows.instance.Add(3, new FenviRen.Flows.GetListDevicesFlow());
                    Flows.instance.Add(4, new FenviRen.Flows.UserSelectDeviceFlow());
                    Flows.instance.Add(5, new FenviRen.Flows.CheckMidiCacheFlow());
                    Flows.instance.Add(6, new FenviRen.Flows.SaveMidiCacheFlow());
                    Flows.instance.Add(7, new FenviRen.Flows.GetCurrentDeviceFlow());
                    Flows.instance.Add(9, new FenviRen.Flows.PreparePlayingDataFlow());
                    Flows.instance.Add(10, new FenviRen.Flows.StopPlayMidiFlow());
                    Flows.instance.Add(12, new FenviRen.Flows.PlayMidiSongFlow());
                    Flows.instance.Add(14, new FenviRen.Flows.SaveMidiDeviceKeySettingFlow());
                    Flows.instance.Add(15, new FenviRen.Flows.GetLatencyFlow());
                    Flows.instance.Add(17, new FenviRen.Flows.GetPluginInformationFlow());
                    Flows.instance.Add(19, new FenviRen.Flows.SaveXMLCacheFlow());
                    Flows.instance.Add(20, new FenviRen.Flows.CheckXMLCacheFlow());
                    Flows.instance.Add(21, new FenviRen.Flows.SaveEncryptionKeyFlow());

                    Flows.instance.Add(22, new FenviRen.Flows.GetEncryptionKeyFlow());
                    Flows.instance.Add(23, new FenviRen.Flows.UpdateMidiSettingFlow());
                    Flows.instance.Add(27, new FenviRen.Flows.StartSettingDeviceFlow());
                    Flows.instance.Add(28, new FenviRen.Flows.StopSettingDeviceFlow());
                    Flows.instance.Add(29, new FenviRen.Flows.GetMidiNoteSettingDeviceFlow());

                    Flows.instance.Add(31, new FenviRen.Flows.KeepAliveFlow());
                    Flows.instance.Add(45, new FenviRen.Flows.SaveTokenFlow());

                    // Codes 46 and 47 switch APP_STATE into and out of wait mode.
                    Flows.instance.Add(46, new FenviRen.Flows.PlayWaitModeFlow());
                    Flows.instance.Add(47, new FenviRen.Flows.StopWaitModeFlow());
                    Flows.instance.Add(48, new FenviRen.Flows.GetKeyForWaitModeFlow());
                    Flows.instance.Add(49, new FenviRen.Flows.GetPracticeMinutesFlow());
                    Flows.instance.Add(50, new FenviRen.Flows.SavePracticeMinutesFlow());
                    Flows.instance.Add(51, new FenviRen.Flows.ClearPracticeMinutesFlowBySongID());
                    Flows.instance.Add(52, new FenviRen.Flows.ClearPracticeMinutesFlowByClientID());


                    Flows.instance.Add(53, new FenviRen.Flows.StartSettingDeviceSingleConnectionFlow());
                    Flows.instance.Add(54, new FenviRen.Flows.StopSettingDeviceSingleConnectionFlow());

                    // Save accompaniment volume
                    Flows.instance.Add(55, new FenviRen.Flows.SaveAccompanimentVolume());

                    // Save metronome volume
                    Flows.instance.Add(56, new FenviRen.Flows.SaveMetronomeVolume());

                    // Save count-off volume
                    Flows.instance.Add(59, new FenviRen.Flows.SaveCountOffVolume());

                }
                return Flows.instance;
            }
        }
    }
}
