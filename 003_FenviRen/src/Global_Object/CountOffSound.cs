/*
 * Mutable value type pairing an integer soundNO with a soundName string.
 */
namespace FenviRen.Global_Object
{
    public struct CountOffSound
    {
        public int soundNO;
        public string soundName;
    }
}
