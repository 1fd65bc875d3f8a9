/*
 * Returns the installation ID together with the plugin version, creating and storing a new GUID
 * the first time. It also flags MidiMonitoring to force a reload.
 */
using System;
using System.Collections.Generic;
using FenviRen.DB;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;

namespace FenviRen.Flows
{
    class GetPluginInformationFlow : IBaseFlow
    {
        public override object process(Object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            Dictionary<object, object> response = new Dictionary<object, object>();
            try
            {
                // The reload flag is set before any DB work, so it stays set even when the ID
                // cannot be read or stored.
                MidiMonitoring.isForceReload = true;

                string installationId = InstallationHelper.getInstallationID();
                // An empty string means no ID is stored yet.
                if ("" == installationId)
                {
                    installationId = Guid.NewGuid().ToString();
                    if (!InstallationHelper.insertNewInstallationID(installationId))
                    {
                        throw new Exception();
                    }
                }

                response.Add("installationId", installationId);
                response.Add("message", "SUCCESS");
                response.Add("code", Constants.SUCCESS_CODE);
                response.Add("version", Constants.PLUGIN_VERSION_VALUE);
            }
            catch (Exception)
            {
                // On failure the version is still sent, with an empty installationId.
                response.Add("installationId", "");
                response.Add("message", "Can not create or get installation ID");
                response.Add("code", Constants.UNSUCCESS_CODE);
                response.Add("version", Constants.PLUGIN_VERSION_VALUE);
            }
            return response;
        }
    }
}
