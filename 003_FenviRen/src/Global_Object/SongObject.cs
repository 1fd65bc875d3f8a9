/*
 * Keeps playback settings and song data as static fields, shared by every flow and every request
 * for as long as the process runs. The flows write volumes here and read latency and the count-off
 * duration back. Each value stays until something overwrites it.
 */
using IrrKlang;
using FenviRen.Utility;
using System;
using System.Collections;
using System.Collections.Generic;

namespace FenviRen.Global_Object
{
    public class SongObject
    {
        public static DateTime playBeginCountOff;
        public static bool isAudioPlaying;
        public static Dictionary<object, object> audioGrapCollection = new Dictionary<object, object>();
        public static ArrayList listChannel = new ArrayList();
        public static ArrayList midiData = new ArrayList();
        public static ArrayList listCountOff = new ArrayList();
        public static ArrayList listCountOffTime = new ArrayList();
        public static ArrayList sortedKeys = new ArrayList();
        public static List<ISoundSource> playCountOffList = new List<ISoundSource>();
        public static Dictionary<int, ISoundSource> countOffSoundCollection =
            new Dictionary<int, ISoundSource>();
        public static Dictionary<string, int> countOffSoundCollectionFrontEnd =
            new Dictionary<string, int>();    

        public static int playBeat = 0;
        public static int playBeatType = 0;
        public static int playTempo = 0;
        public static int playStartMeasure = 0;
        public static int playEndMeasure = 0;
        public static int playStartBeat = 0;
        public static int playEndBeat = 0;
        public static double playStartTime = 0;
        public static double playEndTime = 0;
        public static string playSongID = "";
        public static int playNumberOfTicks = 0;
        public static double playTickSpacing = 0.000;
        public static int playStartIndex = 0;
        public static int playEndIndex = 0;
        public static int play8Note = 0;
        /// <summary>
        /// PreparePlayingDataFlow sends this to the client as duration.
        /// </summary>
        public static double totalCountOffTime = 0;
        public static string playStartDate = "";
        /// <summary>
        /// Master accompaniment volume, 0 to 100 as validated by SaveAccompanimentVolume.
        /// </summary>
        public static int volume =0;
        /// <summary>
        /// Count-off volume. SaveCountOffVolume rejects only negatives, so there is no upper bound.
        /// </summary>
        public static int volumeCountOff=0;
        /// <summary>
        /// GetLatencyFlow returns this to the client once playback starts or its wait times out.
        /// </summary>
        public static float latency = 0f;
        public static double MSGSLatency = 0.0f;
        public static bool isDoneCountOff = false;
        /// <summary>
        /// Metronome volume in percent. MetronomePlayer receives it divided by 100.
        /// </summary>
        public static int metronomeVolume = 0;

        public static List<Dictionary<string, object>> listAudio = new List<Dictionary<string, object>>();
        public static List<int> playCountOffIndexes = new List<int>();

        // Tempo map support
        public static bool isTempoMapEnable = false;
        public static List<WebTempo> tempoMap = new List<WebTempo>();
        public static List<WebTimeSig> timeSignatureMap = new List<WebTimeSig>();
    }
}
