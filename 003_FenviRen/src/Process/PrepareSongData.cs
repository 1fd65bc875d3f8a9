/*
 * Handles a prepare request for playback. Under the shared transition gate it stops current
 * playback, clears song state, and copies timing, range, count-off and audio settings from the
 * request data into the static SongObject. When audio with stems is requested, a worker thread
 * downloads and prepares them while the request thread waits; any failure there turns audio off.
 * Without audio, the encrypted cached MIDI file is decrypted, its events are grouped by converted
 * time, and the start and end indexes are found before the MIDI bank is prepared. The result
 * dictionary holds a duration (ticks times tick spacing) and a success or failure code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IrrKlang;
using NAudio.Midi;
using Newtonsoft.Json;
using FenviRen.Flows;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.StemsPlayer;
using FenviRen.Utility;
using static FenviRen.FenviRenFlow;

namespace FenviRen.Process
{
    /// <summary>
    /// Holds the incoming request; jsonRequest must be set before execute runs, because execute
    /// reads jsonRequest.data directly.
    /// </summary>
    class PrepareSongData
    {
        public BaseRequestJSonObject jsonRequest;

        /// <summary>
        /// Runs the whole prepare inside the lock on PlaySongLogic.TransitionGate, so a stop or
        /// start cannot interleave with the state being rebuilt. Any exception is caught at the end
        /// and becomes UNSUCCESS_CODE with duration 0; this covers a missing key, a failed parse
        /// and a failed MIDI load. The failure branch adds no message key.
        /// </summary>
        public Dictionary<object, object> execute()
        {
            Dictionary<object, object> execData = new Dictionary<object, object>();
            lock (PlaySongLogic.TransitionGate)
            {
                try
                {
                    // Tear down any previous playback before prepping new data.
                    PlaySongLogic.StopActivePlayback();

                    // The reset comes before parsing, so every field set below starts from fresh
                    // collections and no tempo map from an earlier song survives.
                    resetSongObject();

                    Dictionary<object, object> data = jsonRequest.data;
                    // timeSignature, tempo and the range keys below are required: a missing key
                    // makes the dictionary indexer throw KeyNotFoundException, which lands in the
                    // outer catch.
                    TimeSignatureObject timeSignatureObj = JsonConvert.DeserializeObject<TimeSignatureObject>(data["timeSignature"].ToString());
                    SongObject.playBeat = timeSignatureObj.beats;
                    SongObject.playBeatType = timeSignatureObj.beatType;
                    SongObject.playTempo = int.Parse(data["tempo"].ToString());

                    // Tempo map — only used to drive ms-scheduling when enabled
                    bool _tempoMapEnable = false;
                    // The flag defaults to false. A missing key, a null value, or text that
                    // bool.TryParse rejects all leave it false.
                    if (data.ContainsKey("isTempoMapEnable") && data["isTempoMapEnable"] != null)
                    {
                        bool.TryParse(data["isTempoMapEnable"].ToString(), out _tempoMapEnable);
                    }
                    SongObject.isTempoMapEnable = _tempoMapEnable;
                    // Missing or null maps become empty lists, never null, so later consumers can
                    // iterate without null checks.
                    SongObject.tempoMap = data.ContainsKey("tempoMaps") && data["tempoMaps"] != null
                        ? JsonConvert.DeserializeObject<List<WebTempo>>(data["tempoMaps"].ToString())
                        : new List<WebTempo>();
                    SongObject.timeSignatureMap = data.ContainsKey("timeSignatureMap") && data["timeSignatureMap"] != null
                        ? JsonConvert.DeserializeObject<List<WebTimeSig>>(data["timeSignatureMap"].ToString())
                        : new List<WebTimeSig>();

                    SongObject.playStartMeasure = int.Parse(data["startMeasure"].ToString());
                    SongObject.playEndMeasure = int.Parse(data["endMeasure"].ToString());
                    SongObject.playStartBeat = int.Parse(data["startBeat"].ToString());
                    SongObject.playEndBeat = int.Parse(data["endBeat"].ToString());
                    // These times are later compared against the converted event times by
                    // getIndexOfMidiAtTime to pick the start and end indexes.
                    SongObject.playStartTime = double.Parse(data["startTime"].ToString());
                    SongObject.playEndTime = double.Parse(data["endTime"].ToString());
                    SongObject.play8Note = int.Parse(data["startPosition"].ToString());
                    SongObject.playSongID = data["songId"].ToString();
                    // MSGSLatency is optional: a missing or non-numeric value is swallowed, and
                    // SongObject.MSGSLatency keeps whatever it held before, since resetSongObject
                    // does not touch it.
                    try
                    {
                        SongObject.MSGSLatency = int.Parse(data["MSGSLatency"].ToString());

                    }
                    catch (Exception ex)
                    {

                    }

                    // The sum is zeroed here because it is accumulated below, and resetSongObject
                    // does not clear it.
                    SongObject.totalCountOffTime = 0;
                    // Audio settings are optional as a group: if audioFiles or isPlayAudio is
                    // missing or malformed, the prepare falls back to MIDI with an empty stem
                    // list.
                    try
                    {
                        var listAudioData = data["audioFiles"];
                        var listAudio = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(listAudioData.ToString());
                        SongObject.listAudio = listAudio;
                        SongObject.isAudioPlaying = bool.Parse(data["isPlayAudio"].ToString());
                    }
                    catch (Exception ex)
                    {
                        SongObject.isAudioPlaying = false;
                        SongObject.listAudio = new List<Dictionary<string, object>> { };
                        Console.WriteLine("[StemsDownloader]" + ex.Message);
                    }
                    // A count of -1 in this log line marks a null listAudio.
                    LoggerManager.logInfo($"[Prepare] songID={SongObject.playSongID} isAudioPlaying={SongObject.isAudioPlaying} listAudio={(SongObject.listAudio != null ? SongObject.listAudio.Count : -1)}");

                    // tickSpacing and listCountOffSound are mandatory. Any failure in this block,
                    // including one inside prepareCountOff, is rethrown as a generic exception and
                    // fails the whole prepare.
                    try
                    {
                        SongObject.playTickSpacing = double.Parse(data["tickSpacing"].ToString());
                        SongObject.listCountOff = JsonConvert.DeserializeObject<ArrayList>(data["listCountOffSound"].ToString());
                        try
                        {
                            SongObject.listCountOffTime = new ArrayList();
                            // Example: listCountOffTime [500, 500, 250] gives totalCountOffTime
                            // 1250. An empty list instead uses count-off length times tick
                            // spacing, so 4 entries at 500 give 2000.
                            SongObject.listCountOffTime = JsonConvert.DeserializeObject<ArrayList>(data["listCountOffTime"].ToString());

                            //has time
                            if (SongObject.listCountOffTime != null && SongObject.listCountOffTime.Count > 0)
                            {
                                for (int i = 0; i < SongObject.listCountOffTime.Count; i++)
                                {
                                    SongObject.totalCountOffTime += double.Parse(SongObject.listCountOffTime[i].ToString());
                                }
                            }
                            else
                            {
                                SongObject.totalCountOffTime = SongObject.listCountOff.Count * SongObject.playTickSpacing;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A missing or bad listCountOffTime falls back to the tick spacing.
                            SongObject.totalCountOffTime = SongObject.listCountOff.Count * SongObject.playTickSpacing;
                            LoggerManager.logInfo("Load count off fail! " + ex.Message);
                        }

                        // When the request sends no count-off list, prepareCountOff overwrites
                        // playTickSpacing, so the duration returned by execute then uses the
                        // plugin-computed spacing.
                        prepareCountOff();
                    }
                    catch (Exception ex)
                    {
                        LoggerManager.logError("Can not find LIST_COUNTOFF or TICK_SPACING");
                        throw new Exception("Can not find LIST_COUNTOFF or TICK_SPACING");
                    }

                    // Stems are attempted only when audio was requested and at least one file is
                    // listed.
                    if (SongObject.isAudioPlaying && SongObject.listAudio.Count > 0)
                    {
                        // Download stems in a dedicated thread
                        var downloadThread = new Thread(() =>
                        {
                            try
                            {
                                // Chạy Download
                                var stems = StemsDownloader.Download(
                                    SongObject.listAudio, 
                                    SongObject.playSongID, 
                                    (name, idx, pct) => StemsPlayer.Logger.Log($"{name} {pct * 100:F0}%")
                                );
                                LoggerManager.logInfo("[Prepare] downloadThread: Download tra ve " + (stems?.Count.ToString() ?? "null"));
                                // Xử lý kết quả Download
                                if (stems == null || System.Linq.Enumerable.Any(stems, p => p == null))
                                {

                                    StemsPlayer.Logger.Log("[StemsDownloader] Download failed or incomplete");
                                    LoggerManager.logInfo("[StemsDownloader] Download failed or incomplete");

                                    // Chỉ đánh dấu Failed, việc load MIDI để fallback sẽ do luồng Prepare lo
                                    SongObject.isAudioPlaying = false;

                                }

                                // Prepare StemsPlayer if download was successful
                                if (SongObject.isAudioPlaying)
                                {
                                    StemsPlayer.Logger.Log("[StemsDownloader] Download complete - " + stems.Count + " files");
                                    Exception prepError = null;
                                    bool prepDone = false;
                                    // The callback stores any exception in prepError, which is
                                    // checked as soon as PrepareWithSongId returns; a non-null
                                    // error turns audio off.
                                    StemsPlayer.StemsPlayer.Shared.PrepareWithSongId(
                                        SongObject.playSongID, 
                                        SongObject.playTempo, 
                                        ex => { prepError = ex; prepDone = true; }
                                    );
                                    if (prepError != null)
                                    {
                                        StemsPlayer.Logger.Log("[StemsPlayer] Prepare failed: " + prepError.Message);
                                        LoggerManager.logInfo("[StemsPlayer] Prepare failed: " + prepError.Message);
                                        SongObject.isAudioPlaying = false;
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                StemsPlayer.Logger.Log("[StemsDownloader] Error: " + ex.Message);
                                LoggerManager.logInfo("[StemsDownloader] Error: " + ex.Message);
                                SongObject.isAudioPlaying = false;
                            }
                        });
                        downloadThread.IsBackground = true;
                        downloadThread.Start();
                        downloadThread.Join();
                        LoggerManager.logInfo("[Prepare] downloadThread joined, isAudioPlaying=" + SongObject.isAudioPlaying);
                    }

                    // Reached both when audio was never requested and when the stem path failed. A
                    // missing cache file or a failed decrypt throws here and fails the prepare.
                    if (!SongObject.isAudioPlaying)
                    {
                        if (!loadMidiFile()) throw new Exception("Can not load Midi file");
                        PlaySongLogic.PrepareMidiBank();
                    }
                    // Duration is tick count times spacing, so 4 ticks at 500 give 2000.
                    // playNumberOfTicks is set only by prepareCountOff.
                    execData.Add("duration", SongObject.playNumberOfTicks * SongObject.playTickSpacing);
                    execData.Add("code", Constants.SUCCESS_CODE);
                    execData.Add("isSetDevice", 0);
                    execData.Add("message", "PREPARE DATA SUCCESS");

                }
                catch (Exception ex)
                {
                    LoggerManager.logInfo(ex.Message);
                    execData.Add("duration", 0);
                    execData.Add("code", Constants.UNSUCCESS_CODE);
                    execData.Add("isSetDevice", "ERROR OCCURED WHEN PROCESSING");
                }
            }
            return execData;
        }


        /// <summary>
        /// Clears each shared collection and then replaces it, so any holder of the old instance
        /// sees it empty while new work gets a fresh one. countOffSoundCollection, the play-range
        /// fields and totalCountOffTime are left untouched.
        /// </summary>
        private void resetSongObject()
        {
            SongObject.audioGrapCollection.Clear();
            SongObject.audioGrapCollection = new Dictionary<Object, Object>();

            SongObject.midiData.Clear();
            SongObject.midiData = new ArrayList();

            SongObject.sortedKeys.Clear();
            SongObject.sortedKeys = new ArrayList();

            SongObject.playCountOffList.Clear();
            SongObject.playCountOffList = new List<ISoundSource>();

            SongObject.listCountOff = new ArrayList();

            // Clear tempo-map state so a previous song's map doesn't bleed in.
            SongObject.isTempoMapEnable = false;
            SongObject.tempoMap = new List<WebTempo>();
            SongObject.timeSignatureMap = new List<WebTimeSig>();
        }

        /// <summary>
        /// Chooses between two count-off sources. A non-empty listCountOff from the request is
        /// turned directly into sounds and PCM indexes, and its length sets playNumberOfTicks.
        /// Otherwise the tick count is derived from the start beat and meter, and the tick spacing
        /// is recomputed from the tempo.
        /// </summary>
        private void prepareCountOff()
        {
            // Nếu webapp cung cấp danh sách countoff, nghĩa là webapp đã thực hiện tính toán luôn
            if (SongObject.listCountOff.Count > 0)
            {
                LoggerManager.logInfo("Count off is controlled by Webapp");

                SongObject.playCountOffList = Utility.Utility.generateCountOffSoundWithTicks(SongObject.listCountOff, SongObject.countOffSoundCollection);

                // Generate PCM indexes from the same count-off list as playCountOffList.
                SongObject.playCountOffIndexes = Utility.Utility.generateCountOffIndexesWithTicks(SongObject.listCountOff);

                // There is one tick per generated sound, so the duration returned by execute
                // equals count-off length times tick spacing.
                SongObject.playNumberOfTicks = SongObject.playCountOffList.Count;

                LoggerManager.logInfo(string.Format("[CountOff] Prepared {0} irrKlang ticks, {1} PCM indexes",
                    SongObject.playCountOffList.Count, SongObject.playCountOffIndexes.Count));
            }
            else
            {
                LoggerManager.logInfo("Count off is controlled by Plugin");

                // Nếu webapp không cung cấp, nghĩa là plugin phải tính toán theo cách cũ
                bool isCompoundBeat = Utility.Utility.isCompoundWithBeat(SongObject.playBeat, SongObject.playBeatType);
                int division = 1;
                float numberOfBeatWillPlay = 0;

                int TEMPO_CHECK_DIVISION = 100;

                // A compound meter, as judged by isCompoundWithBeat, with a tempo above 100 counts
                // with division 2. At exactly 100 the division stays 1.
                if (isCompoundBeat && SongObject.playTempo > TEMPO_CHECK_DIVISION)
                {
                    division += 1;
                }

                numberOfBeatWillPlay = Utility.Utility.getNumberCountOfBeatWithStartBeat(
                                                                            SongObject.playStartBeat
                                                                            , SongObject.playBeat
                                                                            , SongObject.playBeatType ,
                                                                            division);
                // For 4/4, numberOfBeatWillPlay is ignored and the tick count comes from the chart
                // below, keyed by start beat and play8Note. Any start beat other than 1–3 uses the
                // beat-4 row, and any play8Note other than 1–3 uses the last column.
                if (SongObject.playBeat == 4 && SongObject.playBeatType == 4)
                {
                    // +============================================================================+
                    // |                           Start Beat Chart                                 |
                    // +============================================================================+
                    // |   Start Beat  |   Start Note 1/8  |  # Of Tick |            From              |
                    // +============================================================================+
                    // |       1       |        1/8        |     4      |                              |
                    // |       1       |        2/8        |     5      |                              |
                    // |       1       |        3/8        |     5      |                              |
                    // |       1       |        4/8        |     5      |                              |
                    // +============================================================================+
                    // |       2       |        1/8        |     5      |                              |
                    // |       2       |        2/8        |     6      |                              |
                    // |       2       |        3/8        |     6      |                              |
                    // |       2       |        4/8        |     6      |                              |
                    // +============================================================================+
                    // |       3       |        1/8        |     6      | (2/4) play beat is unchecked |
                    // |       3       |        2/8        |     3      | (2/4) play beat is unchecked |
                    // |       3       |        3/8        |     3      | (2/4) play beat is unchecked |
                    // |       3       |        4/8        |     3      | (2/4) play beat is unchecked |
                    // +============================================================================+
                    // |       4       |        1/8        |     3      |                              |
                    // |       4       |        2/8        |     4      |                              |
                    // |       4       |        3/8        |     4      |                              |
                    // |       4       |        4/8        |     4      |                              |
                    // +============================================================================+

                    if (SongObject.playStartBeat == 1)
                    {
                        if (SongObject.play8Note == 1)
                        {
                            SongObject.playNumberOfTicks = 4;
                        }
                        else if (SongObject.play8Note == 2)
                        {
                            SongObject.playNumberOfTicks = 5;
                        }
                        else if (SongObject.play8Note == 3)
                        {
                            SongObject.playNumberOfTicks = 5;
                        }
                        else
                        {
                            SongObject.playNumberOfTicks = 5;
                        }
                    }
                    else if (SongObject.playStartBeat == 2)
                    {
                        if (SongObject.play8Note == 1)
                        {
                            SongObject.playNumberOfTicks = 5;
                        }
                        else if (SongObject.play8Note == 2)
                        {
                            SongObject.playNumberOfTicks = 6;
                        }
                        else if (SongObject.play8Note == 3)
                        {
                            SongObject.playNumberOfTicks = 6;
                        }
                        else
                        {
                            SongObject.playNumberOfTicks = 6;
                        }
                    }
                    else if (SongObject.playStartBeat == 3)
                    {
                        if (SongObject.play8Note == 1)
                        {
                            SongObject.playNumberOfTicks = 6;
                        }
                        else if (SongObject.play8Note == 2)
                        {
                            // For start beat 3, the count drops from 6 ticks to 3 once play8Note
                            // is past 1, as the chart shows.
                            SongObject.playNumberOfTicks = 3;
                        }
                        else if (SongObject.play8Note == 3)
                        {
                            SongObject.playNumberOfTicks = 3;
                        }
                        else
                        {
                            SongObject.playNumberOfTicks = 3;
                        }
                    }
                    else
                    {
                        if (SongObject.play8Note == 1)
                        {
                            SongObject.playNumberOfTicks = 3;
                        }
                        else if (SongObject.play8Note == 2)
                        {
                            SongObject.playNumberOfTicks = 4;
                        }
                        else if (SongObject.play8Note == 3)
                        {
                            SongObject.playNumberOfTicks = 4;
                        }
                        else
                        {
                            SongObject.playNumberOfTicks = 4;
                        }
                    }
                }
                else
                {
                    // For other meters, a whole beat count n gives n − 1 ticks and a fractional
                    // count is truncated: 4.0 gives 3, and 3.5 also gives 3.
                    if (Math.IEEERemainder(numberOfBeatWillPlay, 1) == 0)
                    {
                        SongObject.playNumberOfTicks = (int)numberOfBeatWillPlay - 1;
                    }
                    else
                    {
                        SongObject.playNumberOfTicks = (int)numberOfBeatWillPlay;
                    }
                }

                // The spacing is cast to int, so any fraction from getTickSpacingWithTempo is
                // dropped, and the result replaces the tickSpacing sent in the request.
                SongObject.playTickSpacing = (int)Utility.Utility.getTickSpacingWithTempo(SongObject.playTempo,
                                                                                          SongObject.playBeat,
                                                                                          SongObject.playBeatType);
                SongObject.playCountOffList = Utility.Utility.generateCountOffSoundWithTicks(SongObject.playNumberOfTicks,
                    (int)SongObject.playTickSpacing,
                    SongObject.playBeat,
                    SongObject.playBeatType,
                    SongObject.playStartBeat,
                    SongObject.countOffSoundCollection);
            }
        }

        /// <summary>
        /// Reads the song's encrypted cache file, decrypts it with SaveMidiCacheFlow.pwd and parses
        /// it with NAudio. It then fills SongObject.midiData with one MidiPlayList per distinct
        /// event time across all tracks. It always returns true; failures surface as exceptions.
        /// </summary>
        private bool loadMidiFile()
        {
            byte[] midiBytesEncrypt = System.IO.File.ReadAllBytes(Utility.Utility.strMidiCacheFolderPath(SongObject.playSongID));
            byte[] midiBytes = Utility.Utility.Decrypt(midiBytesEncrypt, SaveMidiCacheFlow.pwd);
            System.IO.Stream ms = new System.IO.MemoryStream(midiBytes);
            MidiFile midiFile = new MidiFile(ms, false);

            // ─────────── LOAD MIDI BEGIN ───────────
            // ---- Tempo map setup ----
            List<TempoEntry> tempoEntries = Utility.TempoMapTime.BuildTempos(
                SongObject.isTempoMapEnable,
                SongObject.tempoMap,
                midiFile.DeltaTicksPerQuarterNote,
                SongObject.playTempo);

            // Events from every track are merged by time: events from different tracks that
            // convert to the same time share one MidiPlayList.
            for (int track = 0; track < midiFile.Events.Count(); track++)
            {
                double midiEventTime = 0;

                foreach (NAudio.Midi.MidiEvent evt in midiFile.Events[track])
                {
                    // Meta events are skipped, so they never reach the playback lists.
                    if (evt.CommandCode == MidiCommandCode.MetaEvent)
                    {
                        continue;
                    }
                    // Each event's absolute tick is converted through tempoEntries on its own, so
                    // midiEventTime carries nothing over from the previous event.
                    midiEventTime = Utility.TempoMapTime.TickToMs(evt.AbsoluteTime, tempoEntries, midiFile.DeltaTicksPerQuarterNote);
                    try
                    {
                        if (evt.CommandCode == MidiCommandCode.NoteOn)
                        {
                            NoteEvent noEvt = (NoteEvent)evt;
                            // The cast sits inside a try, so an event that cannot be read as a
                            // NoteEvent only gets logged.
                            if (noEvt.Velocity > maxVolumeInMidiFile)
                            {
                                maxVolumeInMidiFile = noEvt.Velocity;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerManager.logInfo(ex.Message);
                    }

                    // A linear search per event finds an existing list at the same time; equality
                    // uses isDoubleEqual rather than ==.
                    int indexExist = indexOfStartTime(midiEventTime);

                    if (indexExist == -1)
                    {
                        MidiPlayList list = new MidiPlayList();
                        list.time = midiEventTime;
                        list.messages.Add(evt);
                        SongObject.midiData.Add(list);
                    }
                    else
                    {
                        MidiPlayList tempList = (MidiPlayList)SongObject.midiData[indexExist];
                        tempList.messages.Add(evt);
                    }
                }
            }

            // The sort uses MidiPlayList's own comparison. The index lookups below walk forward
            // comparing each entry with the next, so they rely on midiData being in ascending time
            // order.
            SongObject.midiData.Sort();
            SongObject.playStartIndex = getIndexOfMidiAtTime(SongObject.playStartTime);
            SongObject.playEndIndex = getIndexOfMidiAtTime(SongObject.playEndTime);
            // ─────────── LOAD MIDI END ───────────

            return true;
        }


        /// <summary>
        /// Returns the first list whose time matches within isDoubleEqual, or -1 when none does,
        /// including when midiData is empty.
        /// </summary>
        private int indexOfStartTime(double startTime)
        {
            for (int i = 0; i < SongObject.midiData.Count; i++)
            {
                MidiPlayList temp = (MidiPlayList)SongObject.midiData[i];
                if (Utility.Utility.isDoubleEqual(temp.time, startTime))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Maps a time to the nearest list index. An exact match, or a time before the current
        /// entry, returns that entry. A time between two entries returns the closer one, with ties
        /// going to the later entry. A time past the end returns the last index. Example: with
        /// times 0, 500 and 1000, time 700 is 200 from 500 and 300 from 1000, so the result is
        /// index 1. An empty midiData returns 0.
        /// </summary>
        private Int32 getIndexOfMidiAtTime(double time)
        {
            int i = 0;
            while (i < SongObject.midiData.Count)
            {
                MidiPlayList current = (MidiPlayList)SongObject.midiData[i];
                // The last-index check comes before reading i + 1, so next never reads past the
                // end of midiData.
                if (Utility.Utility.isDoubleEqual(current.time, time) || i == SongObject.midiData.Count - 1 || time < current.time)
                {
                    return i;
                }
                MidiPlayList next = (MidiPlayList)SongObject.midiData[i + 1];
                if (current.time < time && time < next.time)
                {
                    if (time - current.time < next.time - time)
                        return i;
                    else
                        return i + 1;
                }
                i++;
            }
            return 0;
        }


    }
}
