/*
 * Shared literal values: string keys that name fields, integer application-state and result codes,
 * and three numeric sound values. Being const, each value is copied at compile time into the code
 * that uses it, so changing one requires recompiling every assembly that reads it.
 */
namespace FenviRen.Global_Object
{
    public static class Constants
    {
        public const string ACCOMPANIMENT_VOLUME = "accompanimentVolume";
        public const string BEAT = "beats";
        public const string BEAT_TYPE = "beatType";
        public const string CLIENTID = "clientID";
        public const string CODE = "code";
        /// <summary>
        /// CountOffPlayer.Play stores COUNTOFF in FenviRenFlow.APP_STATE once the trigger time is
        /// reached; with NORMAL, PLAYMIDI, DEVICESETTING, WAIT4MEMODE,
        /// DEVICESETTING_SINGLECONNECTION and PREPAREPLAYINGDATA it covers the values 0 through 6,
        /// each used once, so a new state needs an unused number.
        /// </summary>
        public const int COUNTOFF = 1;
        public const string COUNTOFF_VOLUME = "countOffVolume";
        public const string DEVICE_CAP = "Device";
        public const string DEVICE_NAME = "deviceName";
        public const string DEVICECOUNT = "deviceCount";
        public const int DEVICESETTING = 3;
        public const int DEVICESETTING_SINGLECONNECTION = 5;
        public const string DURATION = "duration";
        public const string ENCRYPTIONKEY = "EncryptionKey";
        public const string END_BEAT = "endBeat";
        public const string END_MEASURE = "endMeasure";
        public const string ENDTICK = "endTick";
        public const string EVENT_LIST = "eventList";
        /// <summary>
        /// The value is spelled exerciseId, unlike the exersiseId column of the Exersise table.
        /// </summary>
        public const string EXERSISE_ID = "exerciseId";
        public const string FAIL_MESSAGE = "ERROR OCCURED WHEN PROCESSING";
        /// <summary>
        /// goSound, setSound and tickSound hold the consecutive values 0x1b, 0x1a and 0x19, that is
        /// 27, 26 and 25.
        /// </summary>
        public const int goSound = 0x1b;
        public const string HIGHEST_NOTE = "HighestNote";
        public const string ID = "id";
        public const string INSTALLATION_ID = "installationId";
        public const string IS_SET_DEVICE = "isSetDevice";
        public const string IS_SPEAKER = "speakerPc";
        public const string ISNOTEON = "isNoteOn";
        public const string LATENCY = "latency";
        public const string LAST_MIDI_MODIFIED = "lastMidiModified";
        public const string LAST_XML_MODIFIED = "lastXmlModified";
        public const string LIST_COUNTOFF = "listCountOffSound";
        public const string LIST_COUNTOFF_TIME = "listCountOffTime";
        public const string LOWEST_NOTE = "LowestNote";
        public const string MESSAGE = "message";
        public const string METRONOME_VOLUME = "metronomeVolume";
        public const string MIDI_FILE = "midiFile";
        public const int NORMAL = 0;
        public const string NOTATION = "notation";
        public const string NOTE = "note";
        public const string NOTE_LIST = "noteList";
        public const string OCTAVE = "octave";
        public const string PERCENT = "percent";
        public const string PIANO_HIGHEST_NOTE = "PianoHighestNote";
        public const string PIANO_LOWEST_NOTE = "PianoLowestNote";
        public const string PIANOSERVICENAME = "ElneNor";
        public const string PITCH = "pitch";
        public const int PLAYMIDI = 2;
        public const string PLUGIN_VERSION_VALUE = "0.0.12.3";
        public const string PLUGINVERSION = "pluginVersion";
        public const int PREPAREPLAYINGDATA = 6;
        public const string PREDICT = "predict";
        public const string PREPARE_DATA_SUCCESS = "PREPARE DATA SUCCESS";
        public const string REDNOTE = "rednote";
        public const string SECONDS = "seconds";
        public const int setSound = 0x1a;
        public const string SONG_END_TIME = "endTime";
        /// <summary>
        /// SONG_ID and SONGID hold different strings, songId and songID, so they are not
        /// interchangeable in any comparison by exact text.
        /// </summary>
        public const string SONG_ID = "songId";
        public const string SONG_STARTED_TIME = "startTime";
        public const string SONGID = "songID";
        public const string SPEAKER_VELOCITY = "virtualPianoSoundVolume";
        public const string STARTED_BEAT = "startBeat";
        public const string STARTED_MEASURE = "startMeasure";
        public const string STARTPOSITION = "startPosition";
        public const string STARTTICK = "startTick";
        public const string STATUS = "status";
        /// <summary>
        /// SUCCESS_CODE 0 and UNSUCCESS_CODE -1 form a separate pair of result codes; SUCCESS_CODE
        /// shares the value 0 with NORMAL, so a 0 alone does not tell the two sets apart.
        /// </summary>
        public const int SUCCESS_CODE = 0;
        public const string TEMPO = "tempo";
        public const int tickSound = 0x19;
        public const string TICK_SPACING = "tickSpacing";
        public const string TIME = "time";
        public const string TIME_SIGNATURE = "timeSignature";
        public const string TIMEOUTVALUE = "timeoutValue";
        public const string TOKEN = "token";
        public const int UNSUCCESS_CODE = -1;
        public const string VERSION_STRING = "version";
        public const int WAIT4MEMODE = 4;
    }
}
