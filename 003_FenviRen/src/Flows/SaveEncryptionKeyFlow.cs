/*
 * Stores a client's encryption key: the key text is encrypted and written to the per-client cache
 * file that GetEncryptionKeyFlow reads back and decrypts.
 */
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Utility;
using System;
using System.Collections.Generic;
using System.IO;

namespace FenviRen.Flows
{
    public class SaveEncryptionKeyFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> jsonData = (Dictionary<object, object>)data;
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                string keyCode = jsonData["EncryptionKey"].ToString();
                // An empty key is rejected before the client ID is checked; a missing
                // EncryptionKey entry also throws and gets the same reply.
                if (keyCode == "")
                {
                    throw new Exception();
                }
                checkFileNamePart(requestData.clientID);

                // WriteAllText replaces any earlier key file for this client.
                File.WriteAllText(Utility.Utility.strCacheFolderPath(requestData.clientID), Utility.Utility.Encrypt(keyCode));
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception e)
            {
                // The specific error goes only to the log; on failure the caller sees "Key did not
                // save!" with code 1.
                LoggerManager.logInfo(e.Message);
                response.Add("message", "Key did not save!");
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
