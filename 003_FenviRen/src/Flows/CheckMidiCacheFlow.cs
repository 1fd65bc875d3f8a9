/*
 * Answers whether a song's MIDI file is cached locally. The id is validated as a file name, and
 * both the encrypted cache file and the song's DB row must exist. The bytes are then decrypted
 * with the password shared with SaveMidiCacheFlow and rescanned. The reply carries the stored
 * last-modified value plus the tempo map and instruments, the same keys SaveMidiCacheFlow returns.
 */
using FenviRen.DB;
using FenviRen.JSON_Objects;
using System;
using System.Collections.Generic;
using FenviRen.Global_Object;
using System.IO;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class CheckMidiCacheFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> jsonData = (Dictionary<object, object>)data;
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                // Rejecting ".", ".." and invalid file-name characters keeps the id from pointing
                // the cache path at another folder.
                checkFileNamePart(jsonData["id"].ToString());
                string fileName = Utility.Utility.strMidiCacheFolderPath(jsonData["id"].ToString());
                if (!File.Exists(fileName))
                    throw new Exception("MIDI file was not cached yet!");

                Song song = SongHelper.getSongByID(jsonData["id"].ToString());
                if (song == null)
                    throw new Exception("THIS SONG IS NOT SAVED TO DATABASE");
                byte[] encrypted = File.ReadAllBytes(fileName);
                // Decryption must use the same pwd that SaveMidiCacheFlow encrypted with, or the
                // scanner receives unusable bytes.
                byte[] decrypted = Utility.Utility.Decrypt(encrypted, SaveMidiCacheFlow.pwd);
                MidiInfoResult midiInfoResult = MidiInfoScanner.Scan(decrypted);
                response.Add("lastMidiModified", song.lastModifiedDate);
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
                response.Add("tempoMapMidi", midiInfoResult.TempoMap);
                response.Add("instruments", midiInfoResult.Instruments);
            }
            catch (Exception e)
            {
                // Any failure, including a missing file or DB row, puts the exception message into
                // the reply.
                LoggerManager.logInfo(e.Message);
                response.Add("message", e.Message);
                response.Add("code", Constants.SUCCESS_CODE);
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
