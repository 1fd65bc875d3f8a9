/*
 * Plays a song's per-instrument MP3 stems together through one WASAPI output, at a tempo derived
 * from a target BPM. PrepareWithSongId finds the stems in the song's cache folder. It reuses the
 * loaded session when the song, BPM and file names all match; otherwise LoadSync decodes the files
 * in parallel, using a per-path raw PCM cache, into StemTrack buffers and opens the output.
 * PlayAtScheduledTime primes the stems, sleeps and then spins on the performance counter until the
 * start instant, and StartPlayback adds one sample provider per track to the shared mixer. In live
 * mode a background worker refills each stem's ring, while Stop, Reschedule and device changes
 * swap in a fresh mixer and WasapiOut so that old inputs are dropped.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.CoreAudioApi;
using FenviRen.Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FenviRen.StemsPlayer
{
    /// <summary>
    /// Holds one playback session at a time: the loaded tracks, the mixer and output device, the
    /// live stretch providers and the worker thread that feeds them. All of it is instance state of
    /// the single object exposed by Shared.
    /// </summary>
    public class StemsPlayer
    {
        /// <summary>
        /// Lazy in its default mode builds the instance once, on the first read of Shared, even
        /// when several threads read it at the same time.
        /// </summary>
        private static readonly Lazy<StemsPlayer> _instance = new Lazy<StemsPlayer>(() => new StemsPlayer());
        public static StemsPlayer Shared => _instance.Value;

        /// <summary>
        /// Output player for the current mixer. It is replaced each time the mixer is rebuilt, and
        /// it is set to null when creation fails; RebuildOutputIfDeviceChanged treats that null as
        /// a reason to rebuild.
        /// </summary>
        private WasapiOut _wasapi;
        /// <summary>
        /// The single mix bus that every stem provider is added to. ReadFully makes it return
        /// silence when it has no inputs, so the device keeps running between plays.
        /// </summary>
        private MixingSampleProvider _mixer;
        /// <summary>
        /// Float format taken from the first loaded track. It stays null until InitWasapi first
        /// runs, and every later rebuild reuses it.
        /// </summary>
        private WaveFormat _mixerFormat;
        /// <summary>
        /// Endpoint ID of the device the current output was opened on. It is compared with the
        /// current default device to detect a switch.
        /// </summary>
        private string _activeDeviceId;
        /// <summary>
        /// Set by the PlaybackStopped handler, which runs on a thread other than the one calling
        /// Play, so the flag is volatile.
        /// </summary>
        private volatile bool _deviceDirty;
        /// <summary>
        /// _activeSongId and _activeBPM together form the session key that PrepareWithSongId checks
        /// before it reloads anything.
        /// </summary>
        private string _activeSongId;
        private double _activeBPM = 0;
        private double _activeOrigBPM = 0;
        /// <summary>
        /// Live providers primed by SetupLiveForPlay and waiting for StartPlayback to add them to
        /// the mixer. StartPlayback takes the list and clears this field.
        /// </summary>
        private List<StemLiveSampleProvider> _pendingLive;
        private Thread _stWorker;
        private volatile bool _stWorkerRun;
        /// <summary>
        /// Sorted file names of the loaded stems, used by ActiveFilesMatch to check that the folder
        /// still holds the same set.
        /// </summary>
        private List<string> _activeFiles = null;

        /// <summary>
        /// timeBeginPeriod(1) raises the system timer resolution to about 1 ms, so the Sleep in
        /// WaitUntil and the worker's 4 ms Sleep wake close to the requested time.
        /// </summary>
        [DllImport("winmm.dll")] private static extern int timeBeginPeriod(int p);
        [DllImport("kernel32.dll")] private static extern bool QueryPerformanceFrequency(out long f);
        [DllImport("kernel32.dll")] private static extern bool QueryPerformanceCounter(out long c);
        /// <summary>
        /// Performance-counter ticks per second. It is read once in the static constructor and
        /// converts between seconds and counter ticks in WaitUntil.
        /// </summary>
        private static readonly long _qpcFreq;
        /// <summary>
        /// Incremented by each PlayAtScheduledTime call. After its wait, a call compares its own
        /// value with this one to learn whether a newer call has started.
        /// </summary>
        private static volatile int _generation = 0;
        static StemsPlayer()
        {
            QueryPerformanceFrequency(out _qpcFreq);
            timeBeginPeriod(1);
        }
        private static long Qpc() { QueryPerformanceCounter(out var c); return c; }

        /// <summary>
        /// Loaded tracks in file order. Reads and writes go through _lock, and the play paths work
        /// on copies taken under it.
        /// </summary>
        private readonly List<StemTrack> _tracks = new List<StemTrack>();
        private readonly object _lock = new object();
        private float _masterVolume = 1.0f;
        // Live (tempo) stretch — khi bật, Play() cắm StemLiveSampleProvider
        // (SoundTouch tempo=rate, streaming) thay vì phát buffer tĩnh.
        private float _stretchRate = 1.0f;
        /// <summary>
        /// Starts as true and is not changed anywhere in this class. When true, buffers stay at the
        /// original tempo and StemLiveSampleProvider stretches them during playback; when false,
        /// LoadSync stretches them offline and caches the result as WAV.
        /// </summary>
        private bool _useSoundTouchLive = true;
        /// <summary>
        /// The worker reads this array, so it is always replaced with a new array and never
        /// modified in place. The worker loop therefore sees either the old set of providers or the
        /// new one.
        /// </summary>
        private volatile StemLiveSampleProvider[] _liveArr = new StemLiveSampleProvider[0];

        /// <summary>
        /// IsReady becomes true only after the tracks have loaded and an output exists. It becomes
        /// false again after a natural finish, a teardown or a failed output init.
        /// </summary>
        public bool IsReady { get; private set; }
        public bool IsPlaying { get; private set; }
        public int FileCount => _tracks.Count;
        /// <summary>
        /// Length in seconds at playback tempo: the longest stem, divided by the stretch rate in
        /// live mode.
        /// </summary>
        public double Duration { get; private set; }

        /// <summary>
        /// Receives true when Stop ends a session that was playing, and false when every track has
        /// run to its end.
        /// </summary>
        public Action<bool> OnPlaybackFinished { get; set; }

        // ── RAW PCM CACHE ──────────────────────────────────────────────────
        // Cache decoded PCM (float32, original sample rate & channels) theo
        // mp3 path. Decode runs once per song session; subsequent loads of the
        // same song skip decode.
        private class RawPcmEntry { public float[] Pcm; public int SampleRate; public int Channels; }
        /// <summary>
        /// Keyed by the full mp3 path. It is concurrent because the Parallel.For bodies in LoadSync
        /// read it and write it at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<string, RawPcmEntry> _rawPcmCache =
            new ConcurrentDictionary<string, RawPcmEntry>();

        private StemsPlayer() { }

        /// <summary>
        /// Runs synchronously on the caller's thread. Each return path calls completion, with null
        /// on success or with the exception that stopped the load.
        /// </summary>
        public void PrepareWithSongId(string songId, double targetBPM,
            Action<Exception> completion = null)
        {
            if (string.IsNullOrEmpty(songId))
            {
                completion?.Invoke(new ArgumentException("songId is empty")); return;
            }

            // Song change → clear raw PCM cache (don't let memory grow across songs)
            if (_activeSongId != null && _activeSongId != songId)
            {
                Logger.Log($"[StemsPlayer] Switching song {_activeSongId} -> {songId}, clearing raw PCM cache ({_rawPcmCache.Count} entries)");
                _rawPcmCache.Clear();
            }

            var rootPath = FileHelper.GetRootPath();
            var folder = Path.Combine(rootPath, "Cache", songId);
            Logger.Log($"[StemsPlayer] PrepareWithSongId={songId} targetBPM={targetBPM} folder={folder}");

            if (!Directory.Exists(folder))
            {
                Logger.Log($"[StemsPlayer] ERROR: Cache folder not found: {folder}");
                FenviRen.Log.LoggerManager.logInfo($"[StemsPlayer] ERROR: Cache folder not found: {folder}");
                completion?.Invoke(new Exception($"Cache folder not found: {songId}")); return;
            }
            // Leftover .tmp files come from SaveWav writes that were interrupted. They are deleted
            // best-effort, and a locked file is skipped.
            foreach (var tmp in Directory.GetFiles(folder, "*.tmp"))
            {
                try { File.Delete(tmp); Logger.Log($"[StemsPlayer] Removed stale tmp: {Path.GetFileName(tmp)}"); }
                catch { }
            }

            // Groups files by the number before the first underscore; a prefix that is not a
            // number counts as 0. It keeps the newest file of each group by write time and orders
            // the result by that number. Example: 3_120.mp3 and a newer 3_128.mp3 leave only
            // 3_128, and 10_x sorts after 3_x. All files with a non-numeric prefix fall into group
            // 0, so only one of them survives.
            var mp3s = Directory.GetFiles(folder, "*.mp3")
                .GroupBy(p => { var b = Path.GetFileNameWithoutExtension(p).Split('_'); return b.Length >= 1 && int.TryParse(b[0], out var x) ? x : 0; })
                .Select(g => g.OrderByDescending(p => File.GetLastWriteTimeUtc(p)).First())
                .OrderBy(p => { var b = Path.GetFileNameWithoutExtension(p).Split('_'); return b.Length >= 1 && int.TryParse(b[0], out var x) ? x : 0; })
                .ToList();
            Logger.Log($"[StemsPlayer] Found {mp3s.Count} mp3 files in {folder}");
            foreach (var f in mp3s) Logger.Log($"[StemsPlayer]   {Path.GetFileName(f)}");

            if (mp3s.Count == 0)
            {
                Logger.Log($"[StemsPlayer] ERROR: No MP3 found for songId={songId}");
                completion?.Invoke(new Exception($"No MP3 found for songId={songId}")); return;
            }

            lock (_lock)
            {
                // Session hit: the same song, a BPM within 0.01, the same file names, and a
                // session that is still ready. Nothing is decoded again; Reschedule only flushes
                // the output and rewinds the tracks.
                if (IsReady && _activeSongId == songId && Math.Abs(_activeBPM - targetBPM) < 0.01 && ActiveFilesMatch(mp3s))
                {
                    Logger.Log($"[StemsPlayer] Active session hit - {songId} BPM={targetBPM} tracks={_tracks.Count}");
                    Reschedule();
                    completion?.Invoke(null); return;
                }
            }
            Logger.Log($"[StemsPlayer] No active session hit - activeSongId={_activeSongId} activeBPM={_activeBPM} isReady={IsReady}");
            LoadSync(mp3s, songId, targetBPM, completion);
        }

        private void LoadSync(List<string> mp3s, string songId, double targetBPM, Action<Exception> completion)
        {
            // Teardown empties _tracks first, so a load that fails partway leaves IsReady false
            // and no tracks.
            Teardown();
            IsReady = false; IsPlaying = false;

            // The original tempo is read from the first file's path, and a value of 0 or below
            // falls back to 120. Example: an original of 100 with a target of 125 gives a rate of
            // 1.25; a target of 500 gives 5, which is clamped to 4.
            double origBPM = StemsDownloader.TempoFromPath(mp3s[0]);
            if (origBPM <= 0) origBPM = 120;
            _stretchRate = (float)Math.Max(0.25, Math.Min(4.0, targetBPM / origBPM));
            _activeOrigBPM = origBPM;

            Logger.Log($"[StemsPlayer] Preparing {mp3s.Count} files - {origBPM}->{targetBPM} BPM rate={_stretchRate:F4} PARALLEL");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int n = mp3s.Count;
            var loaded = new StemTrack[n];
            double maxDur = 0;
            Exception firstError = null;
            object stateLock = new object();
            // The rate is copied into a local so that every parallel body uses the same value.
            float rate = _stretchRate;

            try
            {
                // Runs one body per file across all cores. The first error is recorded under
                // stateLock, and bodies that start after it return at once through the unlocked
                // check.
                Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, idx =>
                {
                    if (firstError != null) return;
                    string mp3 = mp3s[idx];
                    float[] pcm = null;
                    int sr = 0, ch = 0;
                    var sw2 = System.Diagnostics.Stopwatch.StartNew();

                    Logger.Log($"[StemsPlayer] Loading [{idx}]: {Path.GetFileName(mp3)}");
                    // ── Phase 0 — WAV cache check ─────────────────────────────────
                    // Nếu file WAV processed (output Stretch) đã tồn tại, load luôn.
                    // Skip nếu SoundTouchLive (streaming sẽ xử lý lúc Play).
                    if (!_useSoundTouchLive && Math.Abs(rate - 1f) >= 0.001f)
                    {
                        string wavPath = WavCachePath(mp3, targetBPM);
                        if (File.Exists(wavPath))
                        {
                            pcm = LoadWav(wavPath, out sr, out ch);
                            if (pcm != null)
                                Logger.Log($"[StemsPlayer] [{idx}] WAV cache hit: {Path.GetFileName(wavPath)} ({sr}Hz {ch}ch {(double)(pcm.Length / ch) / sr:F1}s)");
                        }
                    }

                    if (pcm == null)
                    {   // cache miss → decode/stretch
                        // ── Phase 1 — DECODE raw MP3 → PCM float32 ──────────────────
                        //    Cached per mp3 path: subsequent loads in same song
                        //    session skip decode entirely.
                        float[] rawPcm = null;
                        int rawSr = 0, rawCh = 0;

                        // On a hit, the cached array is reused as it is. With rate 1 or in live
                        // mode, that same array becomes the track's buffer.
                        if (_rawPcmCache.TryGetValue(mp3, out var cached))
                        {
                            rawPcm = cached.Pcm;
                            rawSr = cached.SampleRate;
                            rawCh = cached.Channels;
                            Logger.Log($"[StemsPlayer] [{idx}] Raw PCM cache hit: {Path.GetFileName(mp3)}");
                        }
                        else
                        {
                            Logger.Log($"[StemsPlayer] [{idx}] Decoding MP3: {Path.GetFileName(mp3)}");
                            rawPcm = DecodeMp3(mp3, out rawSr, out rawCh);
                            if (rawPcm == null)
                            {
                                Logger.Log($"[StemsPlayer] ERROR: Cannot decode {Path.GetFileName(mp3)}");
                                lock (stateLock) { if (firstError == null) firstError = new Exception("Cannot decode: " + mp3); }
                                return;
                            }
                            // Stored only after a successful decode. A failed decode caches
                            // nothing, so the next load tries the file again.
                            _rawPcmCache[mp3] = new RawPcmEntry { Pcm = rawPcm, SampleRate = rawSr, Channels = rawCh };
                            Logger.Log($"[StemsPlayer] [{idx}] Decoded + cached: {Path.GetFileName(mp3)} -> {rawSr}Hz {rawCh}ch {rawPcm.Length / rawCh} frames ({(double)(rawPcm.Length / rawCh) / rawSr:F1}s)");
                        }

                        sr = rawSr;
                        ch = rawCh;

                        // ── Phase 2 — STRETCH raw PCM → rate ──────────────────────
                        if (_useSoundTouchLive || Math.Abs(rate - 1f) < 0.001f)
                        {
                            // Live streaming OR raw PCM (rate=1): dùng thẳng, skip Stretch.
                            pcm = rawPcm;
                        }
                        else
                        {
                            // Fallback: non-live stretch.
                            Logger.Log($"[StemsPlayer] [{idx}] Stretching {Path.GetFileName(mp3)} rate={rate:F4}...");
                            var stretchSw = System.Diagnostics.Stopwatch.StartNew();
                            pcm = Stretch(rawPcm, sr, ch, rate);
                            if (pcm == null)
                            {
                                Logger.Log($"[StemsPlayer] ERROR: Stretch failed for {Path.GetFileName(mp3)}");
                                FenviRen.Log.LoggerManager.logInfo($"[StemsPlayer] ERROR: Stretch failed for {Path.GetFileName(mp3)}");
                                lock (stateLock) { if (firstError == null) firstError = new Exception("Stretch failed"); }
                                return;
                            }
                            Logger.Log($"[StemsPlayer] [{idx}] Stretch done in {stretchSw.Elapsed.TotalSeconds:F2}s");
                            // Save WAV cache cho lần chạy sau
                            float[] spcm = pcm; string savePath = WavCachePath(mp3, targetBPM); int ssr = sr, sch = ch;
                            ThreadPool.QueueUserWorkItem(_ => SaveWav(spcm, ssr, sch, savePath));
                        }
                    }

                    // Instrument id from file name (mp3 named by instrument id)
                    var parts = Path.GetFileNameWithoutExtension(mp3).Split('_');
                    // Same leading-number rule as the grouping above, so files that have no
                    // numeric prefix get instrument id 0.
                    int instrId = parts.Length >= 1 && int.TryParse(parts[0], out var id) ? id : 0;
                    // Integer frame count divided by the sample rate. Example: 5,292,000 stereo
                    // samples at 44100 Hz give 2,646,000 frames, which is 60.0 s.
                    double dur = (double)(pcm.Length / ch) / sr;
                    Logger.Log($"[StemsPlayer] [{idx}] Track ready: instrId={instrId} {sr}Hz {ch}ch {dur:F1}s in {sw2.Elapsed.TotalSeconds:F2}s");

                    lock (stateLock)
                    {
                        // Written at the file's own index, so the tracks keep file order whatever
                        // order the parallel bodies finish in.
                        loaded[idx] = new StemTrack { InstrumentId = instrId, Buffer = pcm, SampleRate = sr, Channels = ch, PlayPosition = 0 };
                        if (dur > maxDur) maxDur = dur;
                    }
                });
            }
            catch (AggregateException ex)
            {
                Logger.Log("[StemsPlayer] Parallel.For aggregate error: " + ex.Message);
                // An exception thrown inside a body reaches this point wrapped in an
                // AggregateException, and its first inner exception becomes the reported error.
                if (firstError == null) firstError = ex.InnerExceptions.Count > 0 ? ex.InnerExceptions[0] : ex;
            }

            if (firstError != null)
            {
                Logger.Log("[StemsPlayer] LoadSync failed: " + firstError.Message);
                completion?.Invoke(firstError); return;
            }

            var ordered = loaded.Where(t => t != null).ToList();
            if (ordered.Count == 0) { completion?.Invoke(new Exception("No tracks loaded")); return; }

            lock (_lock)
            {
                _tracks.Clear(); _tracks.AddRange(ordered);
                // In live mode the buffers are still at the original tempo, so the wall-clock
                // length is the longest stem divided by the rate. Example: 200 s at a rate of 1.25
                // plays for 160 s.
                Duration = _useSoundTouchLive ? (maxDur / _stretchRate) : maxDur;
                _activeSongId = songId;
                _activeBPM = targetBPM;
                _activeFiles = mp3s.Select(Path.GetFileName)
                                   .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                                   .ToList();
            }
            // The mixer and device format come from the first track's sample rate and channel
            // count.
            InitWasapi(ordered[0].SampleRate, ordered[0].Channels);
            // Without an output device the session is marked not ready and the error goes to
            // completion, rather than reporting success with no sound.
            if (_wasapi == null)
            {
                // Không có audio device (VM / máy headless) — KHÔNG play, để host
                // rơi về MIDI fallback thay vì báo "Ready" rồi im lặng.
                lock (_lock) { IsReady = false; }
                Logger.Log("[StemsPlayer] InitWasapi that bai → IsReady=false, bao loi (fallback MIDI)");
                completion?.Invoke(new Exception("WASAPI init failed")); return;
            }
            lock (_lock) { IsReady = true; }
            Logger.Log($"[StemsPlayer] Ready - {maxDur:F1}s | {sw.Elapsed.TotalSeconds:F2}s prepare (PARALLEL, rawCache={_rawPcmCache.Count})");
            completion?.Invoke(null);
        }

        /// <summary>
        /// Disposes any existing output and builds a float mixer in the given format. It then opens
        /// the default multimedia render endpoint in shared, event-driven mode with 20 ms latency,
        /// and starts it at once so it plays silence until stems are added. On failure the
        /// exception is only logged and _wasapi is left null; LoadSync checks for that null.
        /// </summary>
        private void InitWasapi(int sampleRate, int channels)
        {
            Logger.Log($"[StemsPlayer] InitWasapi {sampleRate}Hz {channels}ch wasapiRunning={_wasapi != null}");
            try
            {
                if (_wasapi != null)
                {
                    Logger.Log("[StemsPlayer] Stopping and disposing existing WASAPI");
                    // The handler is detached before Stop, so stopping the old output on purpose
                    // can never reach OnWasapiStopped and mark the device dirty.
                    _wasapi.PlaybackStopped -= OnWasapiStopped;
                    _wasapi.Stop(); _wasapi.Dispose(); _wasapi = null;
                }
                _mixerFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
                _mixer = new MixingSampleProvider(_mixerFormat) { ReadFully = true };
                Logger.Log("[StemsPlayer] Mixer created: " + _mixerFormat);
                MMDevice device;
                using (var enumerator = new MMDeviceEnumerator()) device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                Logger.Log("[StemsPlayer] Audio device: " + device.FriendlyName);
                _wasapi = new WasapiOut(device, AudioClientShareMode.Shared, true, 20);
                _wasapi.PlaybackStopped += OnWasapiStopped;
                _activeDeviceId = device.ID;
                _deviceDirty = false;
                _wasapi.Init(_mixer);
                _wasapi.Play();
                Logger.Log($"[StemsPlayer] WASAPI started - {sampleRate}Hz {channels}ch device={device.FriendlyName}");
            }
            catch (Exception ex)
            {
                _wasapi = null;
                Logger.Log("[StemsPlayer] WASAPI init failed: " + ex.GetType().Name + " - " + ex.Message);
                Logger.Log("[StemsPlayer] " + ex.StackTrace);
                LoggerManager.logInfo("[StemsPlayer] WASAPI init failed: " + ex.GetType().Name + " - " + ex.Message);
                LoggerManager.logInfo("[StemsPlayer] " + ex.StackTrace);
            }
        }

        // WasapiOut.PlaybackStopped có EventArgs (AudioClientStoppedEventArgs : StoppedEventArgs)
        // StoppedEventArgs.Exception non-null khi device lost / wasapi fail
        private void OnWasapiStopped(object sender, StoppedEventArgs e)
        {
            if (e != null && e.Exception != null)
            {
                _deviceDirty = true;
                Logger.Log("[StemsPlayer] PlaybackStopped co loi (device lost): " + e.Exception.Message + " → danh dau init lai");
                LoggerManager.logInfo("[StemsPlayer] PlaybackStopped co loi (device lost): " + e.Exception.Message + " → danh dau init lai");
            }
        }

        // Khi default render device đổi (plug tai nghe, đổi trong Control Panel, v.v.)
        // WasapiOut vẫn trỏ vào device cũ → tiếng ngắt/thôi vì device chết.
        // Hàm này dựng mixer + WasapiOut mới bám device mới rồi Play().
        private void RebuildOutputIfDeviceChanged()
        {
            // If the lookup fails, currentId stays null, which turns off the ID comparison below;
            // the dirty flag and the missing-output check still apply.
            string currentId = null;
            try
            {
                using (var en = new MMDeviceEnumerator())
                using (var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                    currentId = dev.ID;
            }
            catch { }

            // Rebuild khi bị đánh dấu dirty, khi ID khác, HOẶC khi WASAPI đã mất mà mixer từng init
            bool needRebuild = _deviceDirty
                || (_wasapi != null && currentId != null && _activeDeviceId != null && !string.Equals(currentId, _activeDeviceId, StringComparison.Ordinal))
                || (_wasapi == null && _mixerFormat != null);

            if (!needRebuild) return;
            // Nothing has ever been initialised, so there is no format to rebuild with, even if
            // the dirty flag is set.
            if (_mixerFormat == null) return; // chưa từng init

            Logger.Log($"[StemsPlayer] Default render device đổi/mất (dirty={_deviceDirty} old={_activeDeviceId} new={currentId}) → dựng lại WASAPI");
            LoggerManager.logInfo($"[StemsPlayer] Default render device đổi/mất (dirty={_deviceDirty} old={_activeDeviceId} new={currentId}) → dựng lại WASAPI");
            _deviceDirty = false;
            try
            {
                if (_wasapi != null)
                {
                    _wasapi.PlaybackStopped -= OnWasapiStopped;
                    _wasapi.Stop(); _wasapi.Dispose(); _wasapi = null;
                }
                // A new mixer has no inputs. Stems added to the old mixer are dropped, and the
                // next StartPlayback adds its providers to this one.
                _mixer = new MixingSampleProvider(_mixerFormat) { ReadFully = true };
                MMDevice device;
                using (var enumerator = new MMDeviceEnumerator()) device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                _wasapi = new WasapiOut(device, AudioClientShareMode.Shared, true, 20);
                _wasapi.PlaybackStopped += OnWasapiStopped;
                _activeDeviceId = device.ID;
                _wasapi.Init(_mixer);
                _wasapi.Play();
                Logger.Log("[StemsPlayer] WASAPI init voi thiet bi moi OK");
            }
            catch (Exception ex)
            {
                Logger.Log("[StemsPlayer] init WASAPI loi: " + ex.Message);
                LoggerManager.logInfo("[StemsPlayer] init WASAPI loi: " + ex.Message);
            }
        }

        /// <summary>
        /// A caller sets this to true to abort a play that is waiting. Each PlayAtScheduledTime
        /// call clears it when it starts.
        /// </summary>
        public bool CancelPending { get; set; }

        /// <summary>
        /// Blocks the calling thread until startAt, which is compared with DateTime.UtcNow and so
        /// must be in UTC, and then starts the whole song from 0.
        /// </summary>
        public void PlayAtScheduledTime(DateTime startAt)
        {
            int gen = System.Threading.Interlocked.Increment(ref _generation);
            CancelPending = false;
            double waitMs = (startAt - DateTime.UtcNow).TotalMilliseconds;
            Logger.Log($"[StemsPlayer] PlayAtScheduledTime waitMs={waitMs:F1} isReady={IsReady} isPlaying={IsPlaying} tracks={_tracks.Count}");
            if (!IsReady) { Logger.Log("[StemsPlayer] ERROR: Not ready, cannot play"); return; }
            RebuildOutputIfDeviceChanged();
            if (waitMs < -500) Logger.Log($"[StemsPlayer] WARNING: Called {-waitMs:F0}ms late");
            // Live stems phải prime put-ahead TRƯỚC startAt — nếu không sẽ phát
            // luồng khô điếc cho tới lúc ring đầy (lệch beat so với MIDI/graph).
            if (_useSoundTouchLive) SetupLiveForPlay(0, 0);
            WaitUntil(startAt);
            // If a newer call started, this call returns without touching anything, because that
            // call owns the flag and the primed stems. A plain cancel clears the flag and releases
            // the primed stems so they never reach the mixer.
            if (CancelPending || _generation != gen)
            {
                Logger.Log($"[StemsPlayer] Play cancelled/superseded (gen={_generation} myGen={gen})");
                // A newer call owns the flag and the primed stems.
                if (_generation != gen) return;
                CancelPending = false;
                if (_useSoundTouchLive) CleanupLive(); // tránh mix các stem đã prime nếu bị cancel
                return;
            }
            // IsReady can drop while waiting, for example when a new load tears down the tracks;
            // the primed stems are released in that case.
            if (!IsReady)
            {
                Logger.Log("[StemsPlayer] Play aborted — not ready after wait (stopped?)");
                if (_useSoundTouchLive) CleanupLive();
                return;
            }
            double delayMs = (DateTime.UtcNow - startAt).TotalMilliseconds;
            Logger.Log($"[StemsPlayer] Play fired - late={delayMs:F2}ms");
            if (delayMs > 50) Logger.Log($"[StemsPlayer] WARNING: Play fired >50ms late - timing may be off");
            StartPlayback(0, 0);
        }

        /// <summary>
        /// Same flow as the full-song overload, but startSec and endSec are passed to the live
        /// providers, or to StartPlayback in buffer mode, so that only that segment plays.
        /// </summary>
        public void PlayAtScheduledTime(DateTime startAt, double startSec, double endSec)
        {
            int gen = System.Threading.Interlocked.Increment(ref _generation);
            CancelPending = false;
            double waitMs = (startAt - DateTime.UtcNow).TotalMilliseconds;
            Logger.Log($"[StemsPlayer] PlayAtScheduledTime segment={startSec:F2}-{endSec:F2}s waitMs={waitMs:F1}");
            if (!IsReady) { Logger.Log("[StemsPlayer] ERROR: Not ready, cannot play"); return; }
            RebuildOutputIfDeviceChanged();
            // Prime put-ahead trước deadline (segment-aligned).
            if (_useSoundTouchLive) SetupLiveForPlay(startSec, endSec);
            WaitUntil(startAt);
            if (CancelPending || _generation != gen)
            {
                Logger.Log($"[StemsPlayer] Play segment cancelled/superseded (gen={_generation} myGen={gen})");
                if (_generation != gen) return;
                CancelPending = false;
                if (_useSoundTouchLive) CleanupLive(); // tránh mix các stem đã prime nếu bị cancel
                return;
            }
            if (!IsReady)
            {
                Logger.Log("[StemsPlayer] Play segment aborted — not ready after wait (stopped?)");
                if (_useSoundTouchLive) CleanupLive();
                return;
            }
            double delayMs = (DateTime.UtcNow - startAt).TotalMilliseconds;
            Logger.Log($"[StemsPlayer] Play segment fired - late={delayMs:F2}ms");
            StartPlayback(startSec, endSec);
        }

        /// <summary>
        /// Waits by sleeping and then spinning. The deadline is fixed in counter ticks from the
        /// remaining time measured once; the thread sleeps until about 2 ms before it and then
        /// busy-spins on the counter. Example: 150 ms left gives a 148 ms sleep and about 2 ms of
        /// spin, while 1.5 ms left gives no sleep and spin only. The spin keeps one core busy.
        /// </summary>
        private void WaitUntil(DateTime target)
        {
            long t0 = Qpc();
            double w = (target - DateTime.UtcNow).TotalSeconds;
            if (w <= 0) { Logger.Log($"[StemsPlayer] WaitUntil: already past target by {-w * 1000:F1}ms"); return; }
            long dl = t0 + (long)(w * _qpcFreq);
            int sleepMs = (int)(Math.Max(0, w - 0.002) * 1000);
            Logger.Log($"[StemsPlayer] WaitUntil: waitSec={w:F3} sleepMs={sleepMs} then spin");
            if (sleepMs > 0) Thread.Sleep(sleepMs);
            long spinStart = Qpc();
            while (Qpc() < dl) { }
            double spinMs = (Qpc() - spinStart) / (double)_qpcFreq * 1000;
            Logger.Log($"[StemsPlayer] WaitUntil: done spinMs={spinMs:F2}");
        }

        /// <summary>
        /// In live mode this only adds the already primed providers to the mixer, which keeps the
        /// work done after the deadline small. In buffer mode it sets the start positions and
        /// builds one StemSampleProvider per track.
        /// </summary>
        private void StartPlayback(double startSec, double endSec)
        {
            if (_useSoundTouchLive)
            {
                var live = _pendingLive;
                _pendingLive = null;
                IsPlaying = true;
                if (live != null)
                    foreach (var lt in live) _mixer?.AddMixerInput(lt);
                Logger.Log($"[StemsPlayer] StartPlayback (live): added " + (live?.Count ?? 0) + " stems");
                return;
            }
            List<StemTrack> tracksCopy;
            lock (_lock)
            {
                foreach (var t in _tracks)
                {
                    // Seconds are turned into whole frames first and then into an interleaved
                    // sample index, so the position stays on a frame boundary. Example: 1.5 s at
                    // 44100 Hz stereo gives 66150 frames, which is sample 132300, clamped to the
                    // buffer length.
                    long startPos = (long)(startSec * t.SampleRate) * t.Channels;
                    t.PlayPosition = Math.Max(0, Math.Min(startPos, t.Buffer.Length));
                }
                IsPlaying = true;
                // The track list is copied so the providers can be built and added outside _lock.
                tracksCopy = _tracks.ToList();
            }

            int count = tracksCopy.Count;
            int finishedCount = 0;
            var finishLock = new object();

            Logger.Log($"[StemsPlayer] StartPlayback: {count} tracks startSec={startSec:F2} endSec={endSec:F2} masterVol={_masterVolume:F2} mixerNull={_mixer == null}");

            foreach (var track in tracksCopy)
            {
                Logger.Log($"[StemsPlayer]   Track instrId={track.InstrumentId} bufLen={track.Buffer.Length} pos={track.PlayPosition} sr={track.SampleRate} ch={track.Channels} vol={track.Volume:F2}");
                // Each track reports its finish through this callback. The count is kept under
                // finishLock, and when it reaches the track count the session becomes not playing
                // and not ready, so the next PrepareWithSongId reloads instead of taking the
                // session-hit path.
                var sp = new StemSampleProvider(track, endSec, this, () =>
                {
                    bool allDone = false;
                    lock (finishLock) { finishedCount++; allDone = finishedCount >= count; }
                    Logger.Log($"[StemsPlayer] Track instrId={track.InstrumentId} finished ({finishedCount}/{count})");
                    if (allDone)
                    {
                        IsPlaying = false;
                        IsReady = false;
                        Logger.Log("[StemsPlayer] All tracks finished naturally");
                        OnPlaybackFinished?.Invoke(false);
                    }
                });
                _mixer?.AddMixerInput(sp);
                Logger.Log($"[StemsPlayer]   Added to mixer instrId={track.InstrumentId}");
            }
        }
        /// <summary>
        /// Releases the live stems, parks every track position at its buffer end and swaps in a
        /// fresh mixer and output, which drops any provider still mixing. It then rewinds the
        /// tracks to 0. OnPlaybackFinished(true) fires only if something was playing.
        /// </summary>
        public void Stop()
        {
            if (_useSoundTouchLive) CleanupLive();
            bool wasPlaying;
            lock (_lock)
            {
                wasPlaying = IsPlaying;
                Logger.Log($"[StemsPlayer] Stop called - isPlaying={IsPlaying} isReady={IsReady} tracks={_tracks.Count}");
                IsPlaying = false;
                foreach (var t in _tracks) t.PlayPosition = t.Buffer != null ? t.Buffer.Length : 0;
            }

            // Bỏ hết input cũ của mixer → kill WasapiOut và tạo mới cùng mixer mới
            if (_mixerFormat != null && _wasapi != null)
            {
                try
                {
                    _wasapi.PlaybackStopped -= OnWasapiStopped;
                    _wasapi.Stop(); _wasapi.Dispose(); _wasapi = null;
                    _deviceDirty = false;
                    _mixer = new MixingSampleProvider(_mixerFormat) { ReadFully = true };
                    MMDevice device;
                    using (var enumerator = new MMDeviceEnumerator()) device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    _wasapi = new WasapiOut(device, AudioClientShareMode.Shared, true, 20);
                    _wasapi.PlaybackStopped += OnWasapiStopped;
                    _activeDeviceId = device.ID;
                    _wasapi.Init(_mixer);
                    _wasapi.Play();
                    Logger.Log("[StemsPlayer] Stop: WASAPI flushed and restarted");
                }
                catch (Exception ex) { _wasapi = null; Logger.Log("[StemsPlayer] Stop: WASAPI flush failed: " + ex.Message); }
            }

            // The session stays ready after Stop only if tracks are still loaded and the new
            // output was created.
            lock (_lock) { foreach (var t in _tracks) t.PlayPosition = 0; IsReady = _tracks.Count > 0 && _wasapi != null; }
            Logger.Log($"[StemsPlayer] Stop done - isReady=" + IsReady);
            if (wasPlaying) OnPlaybackFinished?.Invoke(true);
        }

        /// <summary>
        /// Used on a session hit. It does the same flush and rewind as Stop, but it does not park
        /// positions at the end and raises no finish callback.
        /// </summary>
        private void Reschedule()
        {
            if (_useSoundTouchLive) CleanupLive();
            if (_mixerFormat != null)
            {
                try
                {
                    Logger.Log("[StemsPlayer] Reschedule: flushing old mixer inputs");
                    if (_wasapi != null)
                    {
                        _wasapi.PlaybackStopped -= OnWasapiStopped;
                        _wasapi.Stop(); _wasapi.Dispose(); _wasapi = null;
                    }
                    _deviceDirty = false;
                    _mixer = new MixingSampleProvider(_mixerFormat) { ReadFully = true };
                    MMDevice device;
                    using (var enumerator = new MMDeviceEnumerator()) device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    _wasapi = new WasapiOut(device, AudioClientShareMode.Shared, true, 20);
                    _wasapi.PlaybackStopped += OnWasapiStopped;
                    _activeDeviceId = device.ID;
                    _wasapi.Init(_mixer);
                    _wasapi.Play();
                    Logger.Log("[StemsPlayer] Reschedule: WASAPI restarted clean");
                }
                catch (Exception ex) { _wasapi = null; Logger.Log("[StemsPlayer] Reschedule WASAPI lỗi: " + ex.Message); }
            }
            lock (_lock) { foreach (var t in _tracks) t.PlayPosition = 0; IsReady = _tracks.Count > 0 && _wasapi != null; }
            Logger.Log("[StemsPlayer] Reschedule done - isReady=" + IsReady + " tracks=" + _tracks.Count);
        }

        /// <summary>
        /// Clears the tracks and flags before a reload. The output and mixer are left in place, and
        /// InitWasapi replaces them.
        /// </summary>
        private void Teardown()
        {
            if (_useSoundTouchLive) CleanupLive();
            lock (_lock)
            {
                foreach (var t in _tracks) t.PlayPosition = t.Buffer != null ? t.Buffer.Length : 0;
                _tracks.Clear(); IsReady = false; IsPlaying = false;
            }
        }

        /// <summary>
        /// Compares only file names, case-insensitively, as sorted lists. A file replaced under the
        /// same name still counts as a match.
        /// </summary>
        private bool ActiveFilesMatch(List<string> mp3s)
        {
            if (_activeFiles == null) return false;
            if (mp3s.Count != _activeFiles.Count) return false;
            var currentSorted = mp3s.Select(Path.GetFileName)
                                   .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                                   .ToList();
            for (int i = 0; i < currentSorted.Count; i++)
                if (!string.Equals(currentSorted[i], _activeFiles[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            return true;
        }

        /// <summary>
        /// The index refers to track order, which is file order. The volume is clamped to 0..1, and
        /// an index out of range is ignored.
        /// </summary>
        public void SetVolume(float volume, int index)
        {
            lock (_lock) { if (index >= 0 && index < _tracks.Count) _tracks[index].Volume = Math.Max(0f, Math.Min(1f, volume)); }
        }

        /// <summary>
        /// Sets every track that carries this id, and tracks from non-numeric file names all share
        /// id 0. An unknown id is only logged.
        /// </summary>
        public void SetVolumeForInstrumentId(float volume, int instrumentId)
        {
            lock (_lock)
            {
                bool found = false;
                foreach (var t in _tracks)
                    if (t.InstrumentId == instrumentId)
                    { t.Volume = Math.Max(0f, Math.Min(1f, volume)); found = true; }
                if (!found) Logger.Log($"[StemsPlayer] instrumentId not found: {instrumentId}");
            }
        }

        public float MasterVolume => _masterVolume;

        public void SetMasterVolume(float volume)
        {
            _masterVolume = Math.Max(0f, Math.Min(1f, volume));
            Logger.Log($"[StemsPlayer] MasterVolume=" + _masterVolume);
        }

        /// <summary>
        /// Clears the session key, so the next PrepareWithSongId misses the session check and
        /// reloads, and it frees the decoded buffers. Loaded tracks stay in memory until that
        /// reload.
        /// </summary>
        public void InvalidateCache()
        {
            _activeSongId = null; _activeBPM = 0;
            _rawPcmCache.Clear();  // dead raw PCM after session ends
            Logger.Log("[StemsPlayer] Cache invalidated (raw PCM cleared)");
        }

        // Cách ly theo song: xóa raw PCM của song đó, và reset session nếu trùng songId.
        public void InvalidateCacheForSongId(string songId)
        {
            if (string.IsNullOrEmpty(songId)) return;

            // Xóa raw PCM entries thuộc folder của song
            var prefix = Path.Combine("Cache", songId) + Path.DirectorySeparatorChar;
            foreach (var key in _rawPcmCache.Keys.ToList())
                if (key.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0)
                    _rawPcmCache.TryRemove(key, out _);

            lock (_lock)
            {
                if (_activeSongId == songId) { _activeSongId = null; _activeBPM = 0; }
            }
            Logger.Log("[StemsPlayer] InvalidateCacheForSongId: " + songId);
        }

        // Đường dẫn WAV cache: giống mp3 path nhưng ext .wav, thêm tag bpm vào tên file
        // → Cache/<songId>/<tên mp3>_<bpm:F4>.wav
        private static string WavCachePath(string mp3, double bpm)
        {
            string bareMp3 = Path.Combine(Path.GetDirectoryName(mp3), Path.GetFileNameWithoutExtension(mp3));
            return $"{bareMp3}_{bpm:F4}.wav";
        }

        // Load WAV IEEE Float → mảng float interleaved.
        private static float[] LoadWav(string path, out int sr, out int ch)
        {
            sr = 0; ch = 0;
            try
            {
                using (var r = new WaveFileReader(path))
                {
                    if (r.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat) return null;
                    sr = r.WaveFormat.SampleRate; ch = r.WaveFormat.Channels;
                    long cnt = r.Length / sizeof(float) + 1024;
                    if (cnt <= 0 || cnt > int.MaxValue) return null;
                    var buf = new float[cnt];
                    var sp = r.ToSampleProvider();
                    int filled = 0, rd;
                    while (filled < buf.Length && (rd = sp.Read(buf, filled, Math.Min(16384, buf.Length - filled))) > 0)
                        filled += rd;
                    if (filled < buf.Length) Array.Resize(ref buf, filled);
                    return buf;
                }
            }
            catch (Exception ex) { Logger.Log("[StemsPlayer] Cannot load WAV: " + ex.Message); try { File.Delete(path); } catch { } return null; }
        }

        // Save float PCM to IEEE Float WAV (ghi vào file .tmp, xong thì xóa file cũ và rename .tmp → final)
        private static void SaveWav(float[] pcm, int sr, int ch, string path)
        {
            string tmp = path + ".tmp";
            try
            {
                var fmt = WaveFormat.CreateIeeeFloatWaveFormat(sr, ch);
                using (var w = new WaveFileWriter(tmp, fmt))
                {
                    w.WriteSamples(pcm, 0, pcm.Length);
                }
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                Logger.Log($"[StemsPlayer] Saved WAV cache: " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                Logger.Log("[StemsPlayer] Cannot save WAV: " + ex.Message);
                try { File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Decodes to interleaved float samples at the file's own sample rate and channel count.
        /// Capacity is the decoded 16-bit byte length divided by 2, plus 2048 spare samples; if
        /// that is out of range, 10 minutes at 44100 Hz is used instead. The array is trimmed after
        /// reading, and null is returned on any exception.
        /// </summary>
        private static float[] DecodeMp3(string path, out int sr, out int ch)
        {
            sr = 0; ch = 0;
            try
            {
                using (var r = new Mp3FileReader(path))
                {
                    sr = r.Mp3WaveFormat.SampleRate;
                    ch = r.Mp3WaveFormat.Channels;
                    long cnt = r.Length / 2 + 2048;
                    if (cnt <= 0 || cnt > int.MaxValue) cnt = 44100 * ch * 60 * 10;
                    var buf = new float[cnt];
                    var sp = r.ToSampleProvider();
                    int filled = 0, rd;
                    while (filled < buf.Length && (rd = sp.Read(buf, filled, Math.Min(16384, buf.Length - filled))) > 0)
                    {
                        filled += rd;
                    }
                    if (filled < buf.Length) Array.Resize(ref buf, filled);  // trim slack
                    return buf;
                }
            }
            catch (Exception ex) { Logger.Log("[StemsPlayer] Cannot decode MP3: " + ex.Message); return null; }
        }

        // Time-stretch offline bằng SoundTouch (tempo=rate, pitch giữ nguyên):
        //   - Chunk 4096 frame vào SoundTouch, drain ReceiveSamples sau mỗi chunk
        //   - Flush ở cuối + drain phần còn lại
        //   - Output ≈ source/rate sample
        private static float[] Stretch(float[] input, int sr, int ch, float rate)
        {
            try
            {
                var proc = new SoundTouch.SoundTouchProcessor();
                proc.SampleRate = sr;
                proc.Channels = ch;
                proc.Tempo = rate;
                proc.Pitch = 1.0;
                // Setting UseQuickSeek to 0 makes SoundTouch run its full overlap search, which
                // favours quality over speed.
                proc.SetSetting(SoundTouch.SettingId.UseQuickSeek, 0);

                int chunkFrames = 4096;
                int chunkLen = chunkFrames * ch;
                long estSize = (long)((double)input.Length / rate * 1.1) + chunkLen * 2;
                if (estSize <= 0 || estSize > int.MaxValue) estSize = input.Length * 4L;
                var result = new float[estSize];
                int resultLen = 0;

                // Cấp phát buffer một lần, dùng lại cho mỗi chunk.
                var tmpIn = new float[chunkLen];
                var tmp = new float[chunkLen];
                int inPos = 0;

                // Feed all input bằng chunk 4096 frame
                while (inPos < input.Length)
                {
                    // Integer division drops any trailing partial frame, and the loop ends once
                    // fewer than one frame's worth of samples remain.
                    int framesTaken = Math.Min(chunkFrames, (input.Length - inPos) / ch);
                    if (framesTaken <= 0) break;
                    int samplesTaken = framesTaken * ch;
                    Array.Copy(input, inPos, tmpIn, 0, samplesTaken);
                    proc.PutSamples(tmpIn, framesTaken);
                    inPos += samplesTaken;

                    // Drain mọi output hiện có ngay lập tức
                    int framesGot;
                    while ((framesGot = proc.ReceiveSamples(tmp, chunkFrames)) > 0)
                    {
                        int samplesGot = framesGot * ch;
                        if (resultLen + samplesGot > result.Length)
                        {
                            // The array grows to at least double its size, so an estimate that is
                            // too small costs only a few copies.
                            int newSize = Math.Max(result.Length * 2, resultLen + samplesGot);
                            Array.Resize(ref result, newSize);
                        }
                        Array.Copy(tmp, 0, result, resultLen, samplesGot);
                        resultLen += samplesGot;
                    }
                }

                // Flush → đẩy phần còn lại khỏi SoundTouch buffer
                proc.Flush();
                int remFrames;
                while ((remFrames = proc.ReceiveSamples(tmp, chunkFrames)) > 0)
                {
                    int samplesGot = remFrames * ch;
                    if (resultLen + samplesGot > result.Length)
                    {
                        int newSize = Math.Max(result.Length * 2, resultLen + samplesGot);
                        Array.Resize(ref result, newSize);
                    }
                    Array.Copy(tmp, 0, result, resultLen, samplesGot);
                    resultLen += samplesGot;
                }

                if (resultLen < result.Length) Array.Resize(ref result, resultLen);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log("[StemsPlayer] Stretch failed: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Builds one live provider per track at the current stretch rate and segment, and primes
        /// each ring before the deadline. It publishes the providers both for StartPlayback and for
        /// the worker, then starts the worker.
        /// </summary>
        private void SetupLiveForPlay(double startSec, double endSec)
        {
            // Stop worker cũ trước khi dispose stems để tránh dispose play giữa lúc worker dùng;
            // stems from an earlier play are taken out of the mixer and released.
            CleanupLive();
            List<StemTrack> tracksCopy;
            lock (_lock) { tracksCopy = _tracks.ToList(); }

            int count = tracksCopy.Count;
            int finishedCount = 0;
            var finishLock = new object();
            var list = new List<StemLiveSampleProvider>(count);
            foreach (var t in tracksCopy)
            {
                var lp = new StemLiveSampleProvider(t, _stretchRate, startSec, endSec, this, () =>
                {
                    bool all = false;
                    lock (finishLock) { finishedCount++; all = finishedCount >= count; }
                    Logger.Log($"[StemsPlayer] (live) Track instrId={t.InstrumentId} finished ({finishedCount}/{count})");
                    if (all)
                    {
                        IsPlaying = false; IsReady = false;
                        Logger.Log("[StemsPlayer] (live) All tracks finished");
                        OnPlaybackFinished?.Invoke(false);
                    }
                });
                // Priming happens on the calling thread. After this, FillRing is called only by
                // the worker thread.
                lp.PrimeRing();   // prime TRƯỚC deadline
                list.Add(lp);
            }
            // _pendingLive is consumed by StartPlayback. _liveArr is what the worker loop and
            // CleanupLive iterate over.
            _pendingLive = list;
            _liveArr = list.ToArray();
            // Worker là owner DUY NHẤT gọi FillRing; không tự gọi trong Play thread.
            StartStWorker();
            Logger.Log($"[StemsPlayer] SetupLiveForPlay: " + count + " stems primed, worker started");
        }

        /// <summary>
        /// Stops the worker first so no FillRing call is running while the providers are removed
        /// from the mixer and released. It then empties both published lists.
        /// </summary>
        private void CleanupLive()
        {
            // Stop worker TRƯỚC khi nhả tracks (tránh thread worker đang dùng bị dispose).
            StopStWorker();
            var arr = _liveArr;
            _liveArr = new StemLiveSampleProvider[0];
            _pendingLive = null;
            if (arr != null)
                foreach (var lp in arr)
                {
                    if (_mixer != null) { try { _mixer.RemoveMixerInput(lp); } catch { } }
                    lp.Release();
                }
        }

        // ==================== ST WORKER ====================
        // Thread dedicated decouple SoundTouch Receive/Put khỏi thread audio WasapiOut.
        // Audio thread chỉ pop ring (contention thấp), không bị SoundTouch stall.
        private void StartStWorker()
        {
            if (_stWorker != null) return;
            _stWorkerRun = true;
            // As a background thread it does not keep the process alive. Highest priority helps it
            // refill the rings ahead of the audio thread.
            _stWorker = new Thread(StWorkerLoop) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "StemStretchWorker" };
            _stWorker.Start();
        }

        /// <summary>
        /// Each pass takes a snapshot of the array, fills every stem's ring and then sleeps about 4
        /// ms, so each ring is topped up roughly every 4 ms plus the fill time.
        /// </summary>
        private void StWorkerLoop()
        {
            while (_stWorkerRun)
            {
                var stems = _liveArr;   // SNAPSHOT atomic
                for (int i = 0; i < stems.Length; i++) stems[i].FillRing();
                Thread.Sleep(4);
            }
        }

        /// <summary>
        /// Clears the run flag and waits up to 200 ms for the current pass to end. The field is
        /// cleared first, so a later StartStWorker creates a new thread.
        /// </summary>
        private void StopStWorker()
        {
            _stWorkerRun = false;
            var t = _stWorker;
            _stWorker = null;
            try { t?.Join(200); } catch { }
        }
    }
}
