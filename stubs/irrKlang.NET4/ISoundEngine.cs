// Stand-in for irrKlang.NET4 (a sound engine that is not served): the plug-in only registers its
// count-off files as sound sources (the sound itself plays from CountOffPcmCache through the mixer)
// and may silence an ISound.
using System.IO;

namespace IrrKlang
{
    public class ISoundEngine
    {
        /// <summary>A source for a file that exists, null otherwise.</summary>
        public ISoundSource AddSoundSourceFromFile(string fileName)
        {
            return File.Exists(fileName) ? new ISoundSource() : null;
        }
    }

    public class ISoundSource
    {
        internal ISoundSource() { }
    }

    public class ISound
    {
        public float Volume { get; set; } = 1f;
    }
}
