/*
 * Caches a song's MIDI data sent as base64. The bytes are scanned for tempo map and instruments,
 * encrypted with pwd and written to the song's cache file. The song's DB row is then inserted, or
 * its last-modified value is updated. CheckMidiCacheFlow later reads the same file with the same
 * pwd.
 */
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Midi;
using FenviRen.Utility;
using System;
using System.Collections.Generic;
using System.IO;

namespace FenviRen.Flows
{
    public class SaveMidiCacheFlow : IBaseFlow
    {
        /// <summary>
        /// Shared symmetric password for MIDI cache files; changing it leaves files written earlier
        /// unreadable by CheckMidiCacheFlow.
        /// </summary>
        public static string pwd = "<MIDI_CACHE_PASSWORD>";
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> jsonData = (Dictionary<object, object>)data;
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                checkFileNamePart(jsonData["id"].ToString());
                // decode base64 to bytes
                byte[] decoded = Convert.FromBase64String(jsonData["midiFile"].ToString());

                MidiInfoResult midiInfoResult = MidiInfoScanner.Scan(decoded);
                if (File.Exists(Utility.Utility.strMidiCacheFolderPath(jsonData["id"].ToString())))
                {
                    // The old file is removed only after decoding and the scan, so invalid base64
                    // or a failed scan keeps it.
                    File.Delete(Utility.Utility.strMidiCacheFolderPath(jsonData["id"].ToString()));
                }

                byte[] encryptedMidi = Utility.Utility.Encrypt(decoded, pwd);
                File.WriteAllBytes(Utility.Utility.strMidiCacheFolderPath(jsonData["id"].ToString()), encryptedMidi);

                // The file is already on disk when this DB step runs, so an exception here leaves
                // the new file in place.
                Song song = SongHelper.getSongByID(jsonData["id"].ToString());
                if (song == null)
                {
                    song = new Song();
                    song.songId = jsonData["id"].ToString();
                    // lastMidiModified is stored as given; a missing key throws after the file was
                    // written.
                    song.lastModifiedDate = jsonData["lastMidiModified"].ToString();
                    SongHelper.insertNewSong(song);
                }
                else
                {
                    song.lastModifiedDate = jsonData["lastMidiModified"].ToString();
                    SongHelper.updateNewSong(song);
                }
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
                // tempoMapMidi and instruments come from the scan of the decoded bytes, so the
                // caller gets them in this same reply.
                response.Add("tempoMapMidi", midiInfoResult.TempoMap);
                response.Add("instruments", midiInfoResult.Instruments);
            }
            catch (Exception e)
            {
                Log.LoggerManager.logInfo(e.Message);
                // The reply hides the exception text, which goes only to the log.
                response.Add("message", "MIDI did not save!");
                response.Add("code", 1);
            }
            return response;
        }

        private static void checkFileNamePart(string value)
        {
            if (value != null && (value == "." || value == ".." || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                throw new Exception("Invalid file name: " + value);
        }
    }
}
