/*
 * Saves the client's PC speaker switch and virtual piano volume to its user row. It then copies
 * the switch into FenviRenFlow.isPlayMidiMessage and refreshes the shared current user.
 */
using System;
using System.Collections.Generic;
using FenviRen.DB;
using FenviRen.JSON_Objects;
using FenviRen.Global_Object;
using FenviRen.Log;

namespace FenviRen.Flows
{
    public class UpdateMidiSettingFlow : IBaseFlow
    {
        public override object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> input = (Dictionary<object, object>)data;
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                // The global flag changes only after the user is saved, so a failed lookup or
                // update leaves it as it was.
                bool speakerPc = Convert.ToBoolean(input["speakerPc"]);
                // For string input, Convert.ToBoolean above accepts only true or false in any case
                // and throws otherwise, before the user is looked up.
                User user = UserHelper.getUserByID(requestData.clientID);
                if (user == null)
                    throw new Exception("Please re-login to renew your session. Thanks.");
                user.speakerPc = speakerPc;
                // The volume is stored as the string form of whatever was sent, without a range
                // check.
                user.speakerPcVelocity = input["virtualPianoSoundVolume"].ToString();
                if (!UserHelper.updateUser(user))
                    throw new Exception();
                FenviRenFlow.isPlayMidiMessage = speakerPc;
                FenviRenFlow.currentUser = user;
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception e)
            {
                LoggerManager.logInfo(e.Message);
                // The caller receives the exception message, including the re-login text.
                response.Add("message", e.Message);
                response.Add("code", Constants.UNSUCCESS_CODE);
            }
            return response;
        }
    }
}
