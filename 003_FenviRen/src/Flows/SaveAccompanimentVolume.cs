/*
 * Applies volume changes from the client to three targets: the master accompaniment volume,
 * per-channel MIDI instrument volumes through PlaySongLogic, and per-instrument audio stem volumes
 * through the shared StemsPlayer. Each part of the payload is optional and handled on its own, but
 * at least one must be present. Changes take effect as they are read, so if a later part fails,
 * earlier parts stay applied while the reply reports failure.
 */
using Newtonsoft.Json;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Process;
using FenviRen.StemsPlayer;
using System;
using System.Collections.Generic;

namespace FenviRen.Flows
{
    // Save accompaniment volume: accepts 'accompanimentVolume' (master), 'instrumentVolumes' (per-channel), 'audioVolumes' (per-instrument)
    public class SaveAccompanimentVolume : IBaseFlow
    {
        /// <summary>
        /// Key lookups in the payload and in each list item are case-sensitive.
        /// </summary>
        private const string INSTRUMENT_VOLUMES = "instrumentVolumes";
        private const string AUDIO_VOLUMES = "audioVolumes";
        private const string KEY_CHANNEL = "channel";
        private const string KEY_INSTRUMENT_ID = "instrumentId";
        private const string KEY_VOLUME = "volume";

        override public Object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> dicData = (Dictionary<object, object>)data;
            Dictionary<object, object> returnData = new Dictionary<object, object>();
            try
            {
                bool didSomething = false;
                if (dicData.ContainsKey("accompanimentVolume") && dicData["accompanimentVolume"] != null)
                {
                    // Unlike the list entries, the master volume is validated, not clamped. A
                    // value of 101 or -1 fails the whole request, and non-numeric text fails in
                    // int.Parse.
                    int vol = int.Parse(dicData["accompanimentVolume"].ToString());
                    if (vol < 0 || vol > 100)
                    {
                        throw new Exception("ACCOMPANIMENT volume must be 0..100");
                    }
                    SongObject.volume = vol;
                    // Scale to 0..1
                    StemsPlayer.StemsPlayer.Shared.SetMasterVolume(vol / 100.0f);
                    // The MIDI side receives the unscaled 0..100 value, while the stems get
                    // vol/100; for example, 75 becomes 0.75f.
                    PlaySongLogic.UpdateVolume(vol);
                    didSomething = true;
                }
                if (dicData.ContainsKey(INSTRUMENT_VOLUMES) && dicData[INSTRUMENT_VOLUMES] != null)
                {
                    // The value's ToString() must produce JSON text for a list of objects, for
                    // example [{"channel":0,"volume":80}].
                    var listInstr = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dicData[INSTRUMENT_VOLUMES].ToString());
                    if (listInstr == null) throw new Exception("instrumentVolumes is not a valid list");
                    foreach (var item in listInstr)
                    {
                        // Items missing a key are skipped silently. An item whose values are not
                        // numeric makes Convert.ToInt32 throw, which fails the request.
                        if (item == null || !item.ContainsKey(KEY_CHANNEL) || !item.ContainsKey(KEY_VOLUME)) continue;
                        int channel = Convert.ToInt32(item[KEY_CHANNEL]);
                        int vol = Convert.ToInt32(item[KEY_VOLUME]);
                        // Only MIDI channels 0 through 15 are accepted, and other channels are
                        // skipped rather than clamped. Below, a volume of 130 becomes 100 and -5
                        // becomes 0.
                        if (channel < 0 || channel > 15) continue;
                        // Clamp to 0..100
                        if (vol < 0) vol = 0;
                        if (vol > 100) vol = 100;
                        PlaySongLogic.SetInstrumentVolume(channel, vol);
                    }
                    // This is set even when every item was skipped, so an empty list still counts
                    // as volume data.
                    didSomething = true;
                }
                if (dicData.ContainsKey(AUDIO_VOLUMES) && dicData[AUDIO_VOLUMES] != null)
                {
                    var listAudio = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dicData[AUDIO_VOLUMES].ToString());
                    if (listAudio == null) throw new Exception("audioVolumes is not a valid list");
                    foreach (var item in listAudio)
                    {
                        if (item == null || !item.ContainsKey(KEY_INSTRUMENT_ID) || !item.ContainsKey(KEY_VOLUME)) continue;
                        // Instrument ids are passed on without a range check. The clamped volume
                        // is scaled to 0..1, so 40 becomes 0.4f.
                        int instrumentId = Convert.ToInt32(item[KEY_INSTRUMENT_ID]);
                        int vol = Convert.ToInt32(item[KEY_VOLUME]);
                        if (vol < 0) vol = 0;
                        if (vol > 100) vol = 100;
                        StemsPlayer.StemsPlayer.Shared.SetVolumeForInstrumentId(vol / 100.0f, instrumentId);
                    }
                    didSomething = true;
                }
                if (!didSomething)
                {
                    throw new Exception("No volume data: need 'accompanimentVolume', 'instrumentVolumes' or 'audioVolumes'");
                }
                returnData.Add("message", "SUCCESS");
                returnData.Add("code", Constants.SUCCESS_CODE);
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
