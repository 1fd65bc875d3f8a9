/*
 * Reads the encryption key cached for a client. The client ID is checked as a file name, the file
 * must exist and be non-empty, and its text is decrypted before it is returned.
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
    public class GetEncryptionKeyFlow : IBaseFlow
    {
        public override Object process(Object data, String socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                checkFileNamePart(requestData.clientID);
                // A missing file, an empty file, an invalid client ID and a decryption error all
                // reach the same catch and give the same reply.
                if (!File.Exists(Utility.Utility.strCacheFolderPath(requestData.clientID)))
                    throw new Exception();

                string keyCrypt = File.ReadAllText(Utility.Utility.strCacheFolderPath(requestData.clientID));
                if (keyCrypt == "")
                {
                    throw new Exception();
                }
                response.Add("EncryptionKey", Utility.Utility.Decrypt(keyCrypt));
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception)
            {
                response.Add("message", "Key did not save!");
                // Failures use the literal code 1 rather than a Constants value.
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
