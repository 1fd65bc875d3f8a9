/*
 * Returns the cached notation for an exercise in the request's language. Both parts of the cache
 * path are checked as file names, and the encrypted file and the exercise's DB row must both
 * exist. The file text is then decrypted and sent back with the stored last-modified value.
 */
using FenviRen.DB;
using FenviRen.JSON_Objects;
using System;
using System.Collections.Generic;
using System.IO;
using FenviRen.Log;
using FenviRen.Global_Object;
using FenviRen.Utility;

namespace FenviRen.Flows
{
    public class CheckXMLCacheFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> jsonData = (Dictionary<object, object>)data;
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                checkFileNamePart(jsonData["exerciseId"].ToString());
                // lang comes from the request envelope, not the data dictionary; a null lang
                // passes because checkFileNamePart ignores null.
                checkFileNamePart(requestData.lang);
                if (!File.Exists(Utility.Utility.strXMLCacheFolderPath(jsonData["exerciseId"].ToString(), requestData.lang)))
                    throw new Exception("XML file was not cached!");
                Exersise exercise = ExersiseHelper.getExersiseByID(jsonData["exerciseId"].ToString());
                if (exercise == null)
                    throw new Exception("XML DID NOT SAVE IN DATABASE");

                // The cache file is keyed by exercise id and language, so each language of one
                // exercise is a separate file while the DB row looked up above is shared.
                string notation = File.ReadAllText(Utility.Utility.strXMLCacheFolderPath(jsonData["exerciseId"].ToString(), requestData.lang));
                notation = Utility.Utility.Decrypt(notation);
                response.Add("notation", notation);
                response.Add("lastXmlModified", exercise.lastModifiedDate);
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception e)
            {
                // Failures reply with the raw exception message, such as the missing-file text.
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
