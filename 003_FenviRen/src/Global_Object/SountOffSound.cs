namespace FenviRen.Global_Object
{
    /// <summary>
    /// Pairs a sound number with its name.
    /// </summary>
    public struct sountOffSound
    {
        public int songNO;
        public string songName;
    }
}
