/*
 * Keeps a MIDI input open from a background loop and holds the SFZ synthesis pieces used for
 * playback. StartListenMidiDeviceInput warms up the sound banks, then checks the device count
 * every 500 ms and calls MidiInOut.Load when the count changes or isForceReload is set.
 * SfizzGmBank maps program numbers from a GMBank.json file to .sfz files. It keeps one sfizz synth
 * per channel, loads them on demand and mixes all loaded channels into stereo blocks under one
 * lock. StRing passes rendered frames between threads through counters that only grow, reduced
 * modulo its capacity.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LoggerManager = FenviRen.Log.LoggerManager;
using System.Threading;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using NAudio.Midi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using IrrKlang;

namespace FenviRen.Midi
{
    public class MidiMonitoring
    {
        /// <summary>
        /// MidiInOut sets this flag when opening the input fails with a memory allocation error.
        /// The loop then reloads on its next pass, ignoring both the count check and the 800 ms
        /// throttle, and clears the flag.
        /// </summary>
        public static bool isForceReload = false;
        public static void StartListenMidiDeviceInput()
        {
            // One MidiInOut instance is reused for every reload, so its monitoring flag carries
            // over across device changes.
            MidiInOut midiInOut = new MidiInOut();

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += (object o, DoWorkEventArgs args) =>
            {
                // Bank warmup and sample loading run once, on the worker thread and before the
                // polling loop starts.
                FenviRen.Process.PlaySongLogic.WarmupBankAtStartup();
                LoadMidiSounds.loadLivePiano();
                LoadMidiSounds.loadCountOffFiles();
                LoadMidiSounds.initMappingCountoffWithFE();
                
                // -1 never equals a real device count, and MinValue makes the 800 ms check pass,
                // so the first pass always loads.
                int currentCount = -1;
                System.DateTime lastTestMidiDevice = System.DateTime.MinValue;
                while (true)
                {
                    try 
                    {
                        
                        int NumberOfDevices = NAudio.Midi.MidiIn.NumberOfDevices;
                        // True once more than 800 ms have passed since the last reload; a changed
                        // count reloads at most once per 800 ms unless forced.
                        bool isDisconnectDevice = (System.DateTime.Now - lastTestMidiDevice).TotalMilliseconds > 800;
                        if (((NumberOfDevices != currentCount) && isDisconnectDevice) || FenviRen.Midi.MidiMonitoring.isForceReload)
                        {
                            lastTestMidiDevice = System.DateTime.Now;
                            currentCount = NumberOfDevices;
                            // Waits 400 ms before Load whenever at least one device is reported.
                            if(NumberOfDevices >0)
                                System.Threading.Thread.Sleep(400);
                            midiInOut.Load();
                            System.Console.WriteLine("MIDI_IN_OUT_FenviRenFlow.listDevices:" + FenviRenFlow.listDevices.Count.ToString() + " currentCount = " +
                                NAudio.Midi.MidiIn.NumberOfDevices.ToString());
                            // The count is read again after Load, so a change that happened during
                            // the wait and the load is absorbed here and does not cause another
                            // reload.
                            currentCount = NAudio.Midi.MidiIn.NumberOfDevices;
                            FenviRen.Midi.MidiMonitoring.isForceReload = false;
                        }
                        // Outside playback and count-off, the count-off engine is checked on every
                        // pass.
                        if (FenviRenFlow.APP_STATE != Global_Object.Constants.PLAYMIDI && FenviRenFlow.APP_STATE != Global_Object.Constants.COUNTOFF)
                        {
                            FenviRen.CountOffPlayer.CountOffPlayer.EnsureEngine(null);
                        }
                    }
                    catch(System.Exception ex)
                    {
                        LoggerManager.logInfo(ex.Message);
                    }
                    System.Threading.Thread.Sleep(500); // 0.5s
                }
               
            };
            worker.ProgressChanged += (object o, ProgressChangedEventArgs args) =>
            {
                LoggerManager.logInfo(args.ProgressPercentage.ToString());
            };
            // Reached only if DoWork ends, which happens when one of the warmup calls before the
            // loop throws, because the loop catches every exception inside it.
            worker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs args) =>
            {
              
                LoggerManager.logInfo("RunWorkerCompletedEventHandler");
            };
            worker.RunWorkerAsync();
        }
    }
    /// <summary>
    /// One time slot of MIDI events. CompareTo orders slots by time so that a list of them can be
    /// sorted; an argument of another type throws InvalidCastException at the cast.
    /// </summary>
    class MidiPlayList : System.IComparable
    {
        public double time = 0.0;
        public int CompareTo(object obj)
        {
            MidiPlayList other = (MidiPlayList)obj;
            return this.time.CompareTo(other.time);
        }
        public List<NAudio.Midi.MidiEvent> messages = new List<NAudio.Midi.MidiEvent>();
    }
    /// <summary>
    /// SFZ-based synthesizer using the SFizz library.
    /// Loads .sfz instrument definitions and renders them to stereo float32.
    /// </summary>
    public sealed class SfizzGmBank : System.IDisposable
    {
        private const int CHANNELS = 16;
        /// <summary>
        /// Channel 9 (the tenth MIDI channel) resolves through the percussion map; every other
        /// channel uses the melodic map.
        /// </summary>
        private const int DRUM_CH  = 9;
        /// <summary>
        /// The most frames one render call produces; it sizes the pinned temp buffers and is the
        /// block size given to each synth.
        /// </summary>
        private const int MAX_BLOCK = 1024;

        private readonly int _sr;
        private string _baseDir;

        public bool Ok { get; private set; }
        public string LastError { get; private set; }

        private readonly System.Collections.Generic.Dictionary<int, string> _melodic    = new System.Collections.Generic.Dictionary<int, string>();
        private readonly System.Collections.Generic.Dictionary<int, string> _percussion = new System.Collections.Generic.Dictionary<int, string>();

        /// <summary>
        /// Per-channel state, indexed 0 to 15: the native synth handle (IntPtr.Zero until first
        /// created), the path last loaded successfully (null after a failed load), the selected
        /// program, and note-on/off counts used only for diagnostics.
        /// </summary>
        private readonly System.IntPtr[] _synth      = new System.IntPtr[CHANNELS];
        private readonly string[]         _loadedPath = new string[CHANNELS];
        private readonly int[]            _program    = new int[CHANNELS];
        private readonly int[]            _dbgOn      = new int[CHANNELS];
        private readonly int[]            _dbgOff     = new int[CHANNELS];

        /// <summary>
        /// Every member that touches the per-channel arrays or the native handles takes this lock,
        /// so program changes, notes and Render on different threads run one at a time.
        /// </summary>
        private readonly object _loadLock = new object();

        // Temp render buffers — both pre-pinned so we only pass raw IntPtr to native
        private GCHandle _hL, _hR;          // pinned float[1024]
        private GCHandle _hPtrs;             // pinned IntPtr[2] = {L, R}
        private IntPtr            _chanPtrsAddr;      // cached ptr for output_map
        private readonly float[]  _tmpL = new float[MAX_BLOCK];
        private readonly float[]  _tmpR = new float[MAX_BLOCK];

        /// <summary>
        /// Construction never throws. On a missing file, bad JSON or no usable melodic entries, Ok
        /// stays false, LastError holds the reason and the buffers stay unpinned. The .sfz paths
        /// are taken relative to the JSON file's folder.
        /// </summary>
        public SfizzGmBank(string gmBankJsonPath, int sampleRate)
        {
            _sr = sampleRate;
            try
            {
                if (string.IsNullOrEmpty(gmBankJsonPath) || !System.IO.File.Exists(gmBankJsonPath))
                { LastError = "Không thấy GMBank.json: " + gmBankJsonPath; return; }

                _baseDir = System.IO.Path.GetDirectoryName(gmBankJsonPath);

                JObject root = JObject.Parse(System.IO.File.ReadAllText(gmBankJsonPath));
                LoadSection(root["melodic"]    as JArray, _melodic);
                LoadSection(root["percussion"] as JArray, _percussion);
                // Percussion may be empty, but melodic needs at least one entry, because it serves
                // every non-drum channel.
                if (_melodic.Count == 0) { LastError = "GMBank.json không có mục 'melodic' hợp lệ"; return; }

                // Pin render buffers ONCE for the lifetime of the bank
                _hL    = GCHandle.Alloc(_tmpL, GCHandleType.Pinned);
                _hR    = GCHandle.Alloc(_tmpR, GCHandleType.Pinned);
                // sfizz_render_block takes a pointer to an array of channel pointers, so this
                // two-element array of the pinned left and right addresses is pinned too and its
                // address is cached.
                IntPtr[] ptrs = { _hL.AddrOfPinnedObject(), _hR.AddrOfPinnedObject() };
                _hPtrs = GCHandle.Alloc(ptrs, GCHandleType.Pinned);
                _chanPtrsAddr = _hPtrs.AddrOfPinnedObject();

                Ok = true;
            }
            catch (System.Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Reads entries that have "program" and "sfz" keys. An entry missing either key, or with
        /// an empty sfz string, is skipped, and a repeated program number keeps the last entry.
        /// </summary>
        private static void LoadSection(JArray arr, System.Collections.Generic.Dictionary<int, string> map)
        {
            if (arr == null) return;
            foreach (JToken e in arr)
            {
                JToken pt = e["program"], st = e["sfz"];
                if (pt == null || st == null) continue;
                int p = (int)pt; string s = (string)st;
                if (!string.IsNullOrEmpty(s)) map[p] = s;
            }
        }

        /// <summary>
        /// Looks up the channel's current program, falls back to program 0 of the same map, and
        /// returns null if neither exists, e.g. program 40 on channel 9 with no percussion entry
        /// for 40 or 0. Forward slashes become the platform's path separator.
        /// </summary>
        private string ResolveSfz(int ch)
        {
            System.Collections.Generic.Dictionary<int, string> map = (ch == DRUM_CH) ? _percussion : _melodic;
            string rel;
            if (!map.TryGetValue(_program[ch], out rel))
                if (!map.TryGetValue(0, out rel)) return null;
            return System.IO.Path.Combine(_baseDir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Creates the channel's synth on first use and loads a file only when the resolved path
        /// differs from the one already loaded. A failed load keeps the synth but nulls the path,
        /// so note and render calls skip the channel and the next call tries the load again.
        /// </summary>
        private void EnsureLoaded(int ch)
        {
            // Callers hold _loadLock; reentrant acquire is fine.
            lock (_loadLock) {
            string path = ResolveSfz(ch);
            if (path == null) return;
            if (_synth[ch] != IntPtr.Zero && _loadedPath[ch] == path) return;

            if (_synth[ch] == IntPtr.Zero)
            {
                _synth[ch] = SfizzNative.sfizz_create_synth();
                if (_synth[ch] == IntPtr.Zero) return;
                SfizzNative.sfizz_set_sample_rate(_synth[ch], _sr);
                SfizzNative.sfizz_set_samples_per_block(_synth[ch], MAX_BLOCK);
            }

            bool ok = SfizzNative.sfizz_load_file(_synth[ch], path);
            _loadedPath[ch] = ok ? path : null;
            if (!ok) FenviRen.Midi.DbgSfizz.Push("load_file FAIL ch=" + ch + " prog=" + _program[ch] + " path=" + path);
            else if (FenviRen.Midi.DbgSfizz.Verbose) FenviRen.Midi.DbgSfizz.Push("load_file OK ch=" + ch + " prog=" + _program[ch]);
            } // _loadLock
        }

        /// <summary>
        /// Sets the program and loads its file right away, so the channel's first NoteOn finds it
        /// already loaded.
        /// </summary>
        public void PreloadProgram(int ch, int program)
        {
            if (ch < 0 || ch >= CHANNELS) return;
            lock (_loadLock) {
                _program[ch] = program;
                EnsureLoaded(ch);
            }
        }

        /// <summary>
        /// Only records the program; EnsureLoaded swaps the file on the channel's next NoteOn or
        /// preload.
        /// </summary>
        public void Program(int ch, int prog)
        {
            if (ch < 0 || ch >= CHANNELS) return;
            lock (_loadLock) {
                _program[ch] = prog;
            }
        }

        /// <summary>
        /// Out-of-range channels are ignored. Each synth serves one MIDI channel, so it is always
        /// sent channel 0.
        /// </summary>
        public void NoteOn(int ch, int key, int vel)
        {
            if (ch < 0 || ch >= CHANNELS) return;
            lock (_loadLock) {
                EnsureLoaded(ch);
                if (_synth[ch] != IntPtr.Zero && _loadedPath[ch] != null) {
                    SfizzNative.sfizz_send_note_on(_synth[ch], 0, key, vel);
                    _dbgOn[ch]++;
                }
            }
        }

        /// <summary>
        /// Does not call EnsureLoaded, so the release goes to whatever file is loaded now. When the
        /// channel has no loaded file, the release is logged through DbgSfizz instead of sent.
        /// </summary>
        public void NoteOff(int ch, int key)
        {
            if (ch < 0 || ch >= CHANNELS) return;
            lock (_loadLock) {
                if (_synth[ch] != IntPtr.Zero && _loadedPath[ch] != null) {
                    SfizzNative.sfizz_send_note_off(_synth[ch], 0, key, 0);
                    _dbgOff[ch]++;
                } else {
                    FenviRen.Midi.DbgSfizz.Push("note-off BỎ ch=" + ch + " key=" + key
                        + " synthNull=" + (_synth[ch] == IntPtr.Zero) + " pathNull=" + (_loadedPath[ch] == null));
                }
            }
        }

        public void Cc(int ch, int cc, int val)
        {
            if (ch < 0 || ch >= CHANNELS) return;
            lock (_loadLock) {
                if (_synth[ch] != IntPtr.Zero && _loadedPath[ch] != null)
                    SfizzNative.sfizz_send_cc(_synth[ch], 0, cc, val);
            }
        }

        /// <summary>
        /// value14 is the 14-bit MIDI bend, 0 to 16383 with 8192 at centre. Subtracting 8192 gives
        /// the signed value passed to sfizz, e.g. 16383 becomes 8191 and 0 becomes -8192.
        /// </summary>
        public void PitchBend(int ch, int value14)
        {
            if (ch < 0 || ch >= CHANNELS) return;
            lock (_loadLock) {
                if (_synth[ch] != IntPtr.Zero && _loadedPath[ch] != null)
                    SfizzNative.sfizz_send_pitch_wheel(_synth[ch], 0, value14 - 8192);
            }
        }

        /// <summary>
        /// Logs every channel whose note-ons outnumber its note-offs. Then it sends sustain off,
        /// sostenuto off, all sounds off and all notes off to each created synth, whether or not
        /// its file loaded. The counters are not reset here.
        /// </summary>
        public void AllNotesOff()
        {
            lock (_loadLock) {
            for (int i = 0; i < CHANNELS; i++) {
                int hanging = _dbgOn[i] - _dbgOff[i];
                if (hanging > 0) FenviRen.Midi.DbgSfizz.Push("STOP còn dư ch" + i + "=" + hanging + " (on=" + _dbgOn[i] + " off=" + _dbgOff[i] + ")");
            }
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                if (_synth[ch] == System.IntPtr.Zero) continue;
                // sfizz honours all-notes-off per CC 123
                SfizzNative.sfizz_send_cc(_synth[ch], 0, 64, 0);   // sustain
                SfizzNative.sfizz_send_cc(_synth[ch], 0, 66, 0);   // sostenuto
                SfizzNative.sfizz_send_cc(_synth[ch], 0, 120, 0);  // all sounds off
                SfizzNative.sfizz_send_cc(_synth[ch], 0, 123, 0);  // all notes off
            }
            }
        }

        /// <summary>
        /// Silences the synths like AllNotesOff, and also resets every channel's program to 0 and
        /// clears the counters. Synths and loaded files are kept, so a channel reloads only if its
        /// next resolved path differs.
        /// </summary>
        public void ResetForNewPlay()
        {
            lock (_loadLock) {
            for (int i = 0; i < CHANNELS; i++) {
                int hanging = _dbgOn[i] - _dbgOff[i];
                if (hanging > 0) FenviRen.Midi.DbgSfizz.Push("PLAY MỚI kế thừa dư ch" + i + "=" + hanging);
            }
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                _program[ch] = 0;
                _dbgOn[ch] = 0; _dbgOff[ch] = 0;
                if (_synth[ch] != System.IntPtr.Zero)
                {
                    SfizzNative.sfizz_send_cc(_synth[ch], 0, 64, 0);
                    SfizzNative.sfizz_send_cc(_synth[ch], 0, 66, 0);
                    SfizzNative.sfizz_send_cc(_synth[ch], 0, 120, 0);
                    SfizzNative.sfizz_send_cc(_synth[ch], 0, 123, 0);
                }
            }
            } // _loadLock
        }

        /// <summary>
        /// Builds a channel-to-program map of the channels with a loaded file, under the lock so
        /// the copy is consistent.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, int> GetActiveChannels()
        {
            lock (_loadLock) {
                var result = new System.Collections.Generic.Dictionary<int, int>();
                for (int ch = 0; ch < CHANNELS; ch++) {
                    if (_synth[ch] != System.IntPtr.Zero && _loadedPath[ch] != null) {
                        result[ch] = _program[ch];
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Scans the events in order and tracks the latest program change per channel (status 0xCn,
        /// program in D1). At each channel's first note-on with nonzero velocity, it loads the
        /// program in effect at that moment. Channels without a note-on are not loaded, a channel
        /// without a prior program change loads program 0, and later program changes are not loaded
        /// here.
        /// </summary>
        public void PreloadInitial(StEvent[] events)
        {
            if (events == null) return;
            lock (_loadLock) {
            // One slot per channel: the low nibble of the status byte gives channels 0 to 15.
            int[] snap = new int[CHANNELS];
            bool[] done = new bool[CHANNELS];
            for (int i = 0; i < events.Length; i++)
            {
                // E.g. status 0xC3 gives hi 0xC0 on channel 3, and status 0x95 gives hi 0x90 on
                // channel 5.
                int hi = events[i].Status & 0xF0;
                int ch = events[i].Status & 0x0F;
                if (hi == 0xC0) { snap[ch] = events[i].D1; }
                else if (hi == 0x90 && events[i].D2 > 0 && !done[ch])
                {
                    _program[ch] = snap[ch];
                    EnsureLoaded(ch);
                    done[ch] = true;
                }
            }
            }
        }

        /// <summary>
        /// Clears the first frames of both outputs, renders each loaded channel into the shared
        /// pinned buffers and adds it in, so the channels are summed. A request above 1024 is cut
        /// to 1024 frames and only those are written; both outputs must hold at least that many.
        /// </summary>
        public void Render(float[] left, float[] right, int frames)
        {
            lock (_loadLock) {
            if (frames > MAX_BLOCK) frames = MAX_BLOCK;
            System.Array.Clear(left, 0, frames);
            System.Array.Clear(right, 0, frames);

            for (int ch = 0; ch < CHANNELS; ch++)
            {
                if (_synth[ch] == System.IntPtr.Zero || _loadedPath[ch] == null) continue;

                // Pinned pointers already cached — no IntPtr[] alloc, no GCHandle per frame.
                SfizzNative.sfizz_render_block(_synth[ch], _chanPtrsAddr, 2, frames);

                for (int i = 0; i < frames; i++) { left[i] += _tmpL[i]; right[i] += _tmpR[i]; }
            }
            } // _loadLock
        }

        /// <summary>
        /// Plays keys 24 to 96 in steps of 6 (13 keys) at velocity 100 on each loaded synth and
        /// renders half a second in blocks into the temp buffers, then throws that audio away. It
        /// then releases the keys, sends all sounds off and all notes off, and renders one more
        /// block to flush the voices. At 48000 Hz that is 24000 frames: 23 full blocks and one of
        /// 448.
        /// </summary>
        public void WarmRender()
        {
            lock (_loadLock) {
            int warmFrames = _sr / 2;          // 0.5 seconds of render

            // Trigger notes across the keyboard on each loaded channel
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                if (_synth[ch] == System.IntPtr.Zero || _loadedPath[ch] == null) continue;
                for (int k = 24; k <= 96; k += 6)
                    SfizzNative.sfizz_send_note_on(_synth[ch], 0, k, 100);
            }

            // Render WarmFrames through the pinned-pointer block renderer
            for (int off = 0; off < warmFrames; off += MAX_BLOCK)
            {
                int blk = Math.Min(MAX_BLOCK, warmFrames - off);
                for (int ch = 0; ch < CHANNELS; ch++)
                {
                    if (_synth[ch] == System.IntPtr.Zero || _loadedPath[ch] == null) continue;
                    SfizzNative.sfizz_render_block(_synth[ch], _chanPtrsAddr, 2, blk);
                }
            }

            // Stop & flush all voices
            for (int ch = 0; ch < CHANNELS; ch++)
            {
                if (_synth[ch] == System.IntPtr.Zero || _loadedPath[ch] == null) continue;
                for (int k = 24; k <= 96; k += 6)
                    SfizzNative.sfizz_send_note_off(_synth[ch], 0, k, 0);
                SfizzNative.sfizz_send_cc(_synth[ch], 0, 120, 0);
                SfizzNative.sfizz_send_cc(_synth[ch], 0, 123, 0);
                SfizzNative.sfizz_render_block(_synth[ch], _chanPtrsAddr, 2, MAX_BLOCK);
            }
            } // _loadLock
        }

        /// <summary>
        /// Frees each native synth and unpins the buffers. The IsAllocated checks mean a second
        /// call, or a call after a failed constructor, skips the unpinning.
        /// </summary>
        public void Dispose()
        {
            lock (_loadLock) {
            for (int ch = 0; ch < CHANNELS; ch++)
                if (_synth[ch] != System.IntPtr.Zero)
                {
                    try { SfizzNative.sfizz_free(_synth[ch]); } catch { }
                    _synth[ch] = IntPtr.Zero; _loadedPath[ch] = null;
                }

            if (_hPtrs.IsAllocated) _hPtrs.Free();
            if (_hL.IsAllocated) _hL.Free();
            if (_hR.IsAllocated) _hR.Free();
            }
        }

        /// <summary>
        /// Resolve the .sfz path for a program number without loading it.
        /// Returns null if gmBankJson is invalid or no entry exists for this program.
        /// </summary>
        public static string ResolveSfzPath(string gmBankJsonPath, int program)
        {
            // Parses the file on every call and looks only in the melodic map, with the same
            // program-0 fallback as ResolveSfz. Unlike the constructor, it does not catch JSON
            // errors; they reach the caller.
            if (string.IsNullOrEmpty(gmBankJsonPath) || !System.IO.File.Exists(gmBankJsonPath)) return null;
            string baseDir = System.IO.Path.GetDirectoryName(gmBankJsonPath);
            var melodic = new System.Collections.Generic.Dictionary<int, string>();
            JObject root = JObject.Parse(System.IO.File.ReadAllText(gmBankJsonPath));
            LoadSection(root["melodic"] as JArray, melodic);
            string rel;
            if (!melodic.TryGetValue(program, out rel))
                if (!melodic.TryGetValue(0, out rel)) return null;
            return System.IO.Path.Combine(baseDir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }
    }
    /// <summary>
    /// Stereo ring buffer of interleaved float frames with one writer and one reader.
    /// </summary>
    internal sealed class StRing
    {
        /// <summary>
        /// Holds capFrames stereo frames interleaved left then right, so frame n lives at indices
        /// 2n and 2n+1.
        /// </summary>
        private readonly float[] _buf;
        private readonly int _cap;
        /// <summary>
        /// Counts of frames ever written and read. They only grow until Reset, the slot is the
        /// count modulo capacity, and write minus read is the number of frames buffered.
        /// </summary>
        private long _write;
        private long _read;

        public StRing(int capFrames)
        {
            _cap = capFrames;
            _buf = new float[capFrames * 2L];
        }

        public int CapFrames { get { return _cap; } }

        /// <summary>
        /// Free frames are capacity minus buffered frames, e.g. capacity 4096 with write 5000 and
        /// read 3000 gives 2096.
        /// </summary>
        public int Space
        {
            get
            {
                long used = System.Threading.Thread.VolatileRead(ref _write) - System.Threading.Thread.VolatileRead(ref _read);
                return _cap - (int)used;
            }
        }

        public bool IsEmpty
        {
            get { return System.Threading.Thread.VolatileRead(ref _write) == System.Threading.Thread.VolatileRead(ref _read); }
        }

        /// <summary>
        /// Empties the buffer by zeroing both counters; the stored samples are not cleared.
        /// </summary>
        public void Reset()
        {
            System.Threading.Thread.VolatileWrite(ref _write, 0L);
            System.Threading.Thread.VolatileWrite(ref _read, 0L);
        }

        /// <summary>
        /// Copies frames from separate left and right arrays into consecutive slots, wrapping at
        /// capacity, then publishes the new write count with a volatile write after the samples are
        /// stored. Space is not checked, so the caller must write no more than Space frames or
        /// unread frames are overwritten.
        /// </summary>
        public void WriteFromMono(float[] srcL, float[] srcR, int frames)
        {
            long write = System.Threading.Thread.VolatileRead(ref _write);
            for (int i = 0; i < frames; i++)
            {
                int slot = (int)((write + i) % _cap);
                _buf[slot * 2] = srcL[i];
                _buf[slot * 2 + 1] = srcR[i];
            }
            System.Threading.Thread.VolatileWrite(ref _write, write + frames);
        }

        /// <summary>
        /// Copies at most the buffered frames into dst, interleaved and scaled by gain, starting at
        /// sample index dstSampleOffset. It then advances the read count by the number copied and
        /// returns it, which may be below frames (0 when empty); the rest of dst is left untouched.
        /// </summary>
        public int ReadWithGain(float[] dst, int dstSampleOffset, int frames, float gain)
        {
            long read = System.Threading.Thread.VolatileRead(ref _read);
            long write = System.Threading.Thread.VolatileRead(ref _write);
            int count = (int)Math.Min((long)frames, write - read);
            for (int i = 0; i < count; i++)
            {
                int slot = (int)((read + i) % _cap);
                int outIndex = dstSampleOffset + i * 2;
                dst[outIndex] = _buf[slot * 2] * gain;
                dst[outIndex + 1] = _buf[slot * 2 + 1] * gain;
            }
            System.Threading.Thread.VolatileWrite(ref _read, read + count);
            return count;
        }
    }
}
