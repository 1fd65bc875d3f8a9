using System.IO;

namespace FenviRen.Properties
{
    /// <summary>
    /// Resources embedded in the plug-in: the PFX its secure WebSocket server starts with, a
    /// self-signed certificate for localhost and 127.0.0.1 exported with CertManager.CertPassword.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] monster2026
        {
            get
            {
                using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("FenviRen.Properties.monster2026.pfx"))
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
