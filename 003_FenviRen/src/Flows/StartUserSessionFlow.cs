/*
 * Starts a session for the request's client. The user row is loaded or created with defaults and
 * stored as FenviRenFlow.currentUser. The reply carries the current device, its lowest and highest
 * keys as pitch and octave, and the user's speaker settings.
 */
using System;
using System.Collections.Generic;
using NAudio.Midi;
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Utility;
using FenviRen.Midi;

namespace FenviRen.Flows
{
    public class StartUserSessionFlow : IBaseFlow
    {
        public override object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                // The client ID comes from the request envelope, not the data dictionary.
                User user = UserHelper.getUserByID(requestData.clientID);
                if (user == null)
                {
                    // Create new DB Client
                    user = new User();
                    user.userId = requestData.clientID;
                    // A new user starts with the PC speaker off and volume "0", with created and
                    // modified dates both set to now.
                    user.token = requestData.token;
                    user.speakerPc = false;
                    user.createdDate = Utility.Utility.strCurrentDate();
                    user.modifiedDate = Utility.Utility.strCurrentDate();
                    user.speakerPcVelocity = "0";

                    if (!UserHelper.insertNewUser(user))
                    {
                        throw new Exception("cAN NOT INSERT USER TO DATABASE");
                    }
                }
                // The shared current user is set only after a lookup hit or a successful insert.
                FenviRenFlow.currentUser = user;
                Dictionary<object, object> device = new Dictionary<object, object>();
                // With no device name, Device is sent as an empty dictionary and both piano note
                // keys are left out.
                if (FenviRenFlow.currentMidiDevice.deviceName != "" && FenviRenFlow.currentMidiDevice.deviceName != null)
                {
                    device.Add("id", FenviRenFlow.currentMidiDevice.deviceName);
                    device.Add("deviceName", FenviRenFlow.currentMidiDevice.deviceName);
                    // deviceCount here comes from NAudio's MidiIn.NumberOfDevices, not from the
                    // shared device list that GetCurrentDeviceFlow counts.
                    device.Add("deviceCount",  MidiIn.NumberOfDevices);

                    Dictionary<object, object> lowestNote = new Dictionary<object, object>();
                    Dictionary<object, object> highestNote = new Dictionary<object, object>();
                    // The stored lowest and highest note numbers go through the same
                    // WhiteNoteConverter used for live notes.
                    WhiteNote lowestWhiteNote = WhiteNoteConverter.getWhiteNote(FenviRenFlow.currentMidiDevice.lowestNote);
                    WhiteNote highWhiteNote = WhiteNoteConverter.getWhiteNote(FenviRenFlow.currentMidiDevice.highestNote);

                    lowestNote.Add("pitch", lowestWhiteNote.pitch);
                    lowestNote.Add("octave", lowestWhiteNote.octave);
                    response.Add("PianoLowestNote", lowestNote);

                    highestNote.Add("pitch", highWhiteNote.pitch);
                    highestNote.Add("octave", highWhiteNote.octave);
                    response.Add("PianoHighestNote", highestNote);
                }

                response.Add("Device", device);
                response.Add("speakerPc", user.speakerPc);
                response.Add("virtualPianoSoundVolume", user.speakerPcVelocity);
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
            }
            catch (Exception e)
            {
                // Keys added before the failure stay in the reply.
                response.Add("message", e.Message);
                response.Add("code", Constants.UNSUCCESS_CODE);
            }
            return response;
        }
    }
}
