/*
 * Caches exercise notation per exercise and language. After both path parts pass the file-name
 * check, any old file is deleted and the notation text is encrypted and written. The exercise's DB
 * row is then inserted or gets the new last-modified value. CheckXMLCacheFlow reads the same file
 * back.
 */
using FenviRen.DB;
using FenviRen.JSON_Objects;
using System;
using System.Collections.Generic;
using FenviRen.Log;
using System.IO;
using FenviRen.Global_Object;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class SaveXMLCacheFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> jsonData = (Dictionary<object, object>)data;
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                checkFileNamePart(jsonData["exerciseId"].ToString());
                checkFileNamePart(requestData.lang);
                if (File.Exists(Utility.Utility.strXMLCacheFolderPath(jsonData["exerciseId"].ToString(), requestData.lang)))
                {
                    // The old file is deleted before encryption and writing, so if either fails no
                    // cached notation remains for this exercise and language.
                    File.Delete(Utility.Utility.strXMLCacheFolderPath(jsonData["exerciseId"].ToString(), requestData.lang));
                }
                // A missing notation key throws after the old file is already gone.
                string notationCrypt = jsonData["notation"].ToString();
                notationCrypt = Utility.Utility.Encrypt(notationCrypt);
                File.WriteAllText(Utility.Utility.strXMLCacheFolderPath(jsonData["exerciseId"].ToString(), requestData.lang), notationCrypt);

                // One DB row per exercise id serves every language, so saving any language updates
                // the shared last-modified value.
                Exersise exercise = ExersiseHelper.getExersiseByID(jsonData["exerciseId"].ToString());
                if (exercise == null)
                {
                    exercise = new Exersise();
                    exercise.exersiseId = jsonData["exerciseId"].ToString();
                    exercise.lastModifiedDate = jsonData["lastXmlModified"].ToString();
                    ExersiseHelper.insertNewExersise(exercise);
                }
                else
                {
                    exercise.lastModifiedDate = jsonData["lastXmlModified"].ToString();
                    ExersiseHelper.updateExersise(exercise);
                }
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception e)
            {
                LoggerManager.logInfo(e.Message);
                // Unlike the MIDI save, the raw exception message is returned to the caller.
                response.Add("message", e.Message);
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
