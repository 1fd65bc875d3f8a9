using NAudio.Wave;
using System;
using System.Threading;
using FenviRen.CountOffPlayer;
using FenviRen.Utility;

namespace FenviRen.Players
{
    /// <summary>
    /// Metronome phát tick qua mixer dùng chung của CountOffPlayer.
    /// </summary>
    public class MetronomePlayer
    {
        /// <summary>
        /// One metronome per process; Start on this instance first stops any running timeline.
        /// </summary>
        private static readonly Lazy<MetronomePlayer> _instance = new Lazy<MetronomePlayer>(() => new MetronomePlayer());
        public static MetronomePlayer Shared => _instance.Value;

        private MetronomePlayer() { }

        private readonly object _lock = new object();
        private MetronomeTimelineProvider _activeTimeline;
        private Thread _watcherThread;
        private volatile bool _watcherRunning;

        /// <summary>
        /// Metronome volume (0.0 - 1.0).
        /// </summary>
        public float Volume { get; set; } = 1.0f;

        /// <summary>
        /// Static and shared with every timeline's Read, so setting it silences ticks at once, even
        /// before Stop removes the input.
        /// </summary>
        private static volatile bool _isCancelled = false;

        public static bool IsCancelled
        {
            get { return _isCancelled; }
            set { _isCancelled = value; }
        }

        // ---- High-resolution timer (QPC + 1ms timer period) ----
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long f);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long c);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int timeBeginPeriod(int p);
        private static readonly long _qpcFreq;
        static MetronomePlayer()
        {
            QueryPerformanceFrequency(out _qpcFreq);
            // 1ms system timer period để Sleep chính xác hơn
            timeBeginPeriod(1);
        }
        private static long Qpc()
        {
            long c; QueryPerformanceCounter(out c); return c;
        }

        /// <summary>
        /// Start metronome: tạo timeline provider và thêm vào mixer dùng chung.
        /// Tick đầu tiên rơi đúng triggerTime (tính theo sample).
        /// Watcher thread poll cờ dừng (IsCancelled, FenviRenFlow.isStopMusic,
        /// FenviRenFlow.isWaitingToStop) rồi gọi Stop().
        /// </summary>
        /// <param name="triggerTime">UTC time metronome bắt đầu phát</param>
        /// <param name="tickSpacing">Khoảng cách giữa 2 tick (ms)</param>
        public void Start(DateTime triggerTime, double tickSpacing, double[] beatOffsetsSec = null, double[] beatDownbeatFlags = null, int beatsPerMeasure = 0, int startBeatOffset = 0)
        {
            // Stop sets IsCancelled, so it must be cleared after Stop, or the new timeline and
            // watcher would end on their first check.
            Stop();
            IsCancelled = false;

            var sound = CountOffPcmCache.Get(Global_Object.Constants.tickSound); // cached PCM — no sync disk I/O
            if (sound == null)
            {
                System.Console.WriteLine("[Metronome] ERROR: tickSound idx=25 not in PCM cache");
                return;
            }

            CountOffPlayer.CountOffPlayer.EnsureEngine(sound.WaveFormat);

            var mixer = CountOffPlayer.CountOffPlayer._mixer;
            var mixerFormat = CountOffPlayer.CountOffPlayer._mixerFormat;
            if (mixer == null || mixerFormat == null)
            {
                System.Console.WriteLine("[Metronome] ERROR: shared mixer not ready");
                return;
            }

            int fs = mixerFormat.SampleRate;
            int ch = mixerFormat.Channels;

            double waitMs = (triggerTime - DateTime.UtcNow).TotalMilliseconds;
            // Frames from now to the first tick. A trigger time already past gives 0, so the first
            // tick plays at once instead of being skipped.
            long firstTickStartSample = (long)Math.Max(0.0, waitMs / 1000.0 * fs);
            // Example: 500 ms at 48000 Hz gives 24000 frames between ticks.
            long tickIntervalSamples = (long)(tickSpacing / 1000.0 * fs);

            var timeline = new MetronomeTimelineProvider(
                sound, tickIntervalSamples, firstTickStartSample,
                fs, ch, () => Volume,
                beatOffsetsSec, beatDownbeatFlags, beatsPerMeasure, startBeatOffset);
            lock (_lock) { _activeTimeline = timeline; }

            // The mixer is read again under the engine lock, because it may have changed since the
            // readiness check above.
            lock (CountOffPlayer.CountOffPlayer._engineLock)
            {
                var m = CountOffPlayer.CountOffPlayer._mixer;
                if (m != null) m.AddMixerInput(timeline);
            }

            // Watcher thread: polls global cancellation flag và trigger Stop()
            _watcherRunning = true;
            _watcherThread = new Thread(WatchStopFlags) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            _watcherThread.Start();

            System.Console.WriteLine(string.Format(
                "[Metronome] Start - triggerTime={0:HH:mm:ss.fff} utcNow={1:HH:mm:ss.fff} waitMs={2:F1}ms " +
                "tickSpacing={3:F2}ms firstTickFrame={4} tickIntervalFrames={5} " +
                "srcChannels={6} dstChannels={7} volume={8:F2}",
                triggerTime, DateTime.UtcNow, waitMs,
                tickSpacing, firstTickStartSample, tickIntervalSamples,
                sound.WaveFormat.Channels, ch, Volume));
        }

        /// <summary>Dừng metronome. Bỏ mixer input, cancel timeline.</summary>
        public void Stop()
        {
            // Returns early only when there is neither a timeline nor a watcher; otherwise this
            // also runs when the watcher thread calls it.
            if (_activeTimeline == null && !_watcherRunning) return;
            IsCancelled = true;
            _watcherRunning = false;

            MetronomeTimelineProvider timeline = null;
            // Taking and clearing the timeline under the lock means only one caller gets it, so it
            // is cancelled and removed once.
            lock (_lock) { timeline = _activeTimeline; _activeTimeline = null; }

            if (timeline != null)
            {
                timeline.Cancel();
                var mixer = CountOffPlayer.CountOffPlayer._mixer;
                if (mixer != null)
                {
                    try
                    {
                        lock (CountOffPlayer.CountOffPlayer._engineLock)
                        {
                            mixer.RemoveMixerInput(timeline);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("[Metronome] RemoveMixerInput error: " + ex.Message);
                    }
                }
                System.Console.WriteLine("[Metronome] Stop");
            }
        }

        // Watcher thread poll cờ dừng mỗi 20ms và gọi Stop() khi phát hiện.
        private void WatchStopFlags()
        {
            System.Console.WriteLine("[Metronome] Watcher started");
            while (_watcherRunning)
            {
                // Besides its own flag, the watcher follows the app-wide stop flags, so the
                // metronome ends with the music.
                if (IsCancelled || FenviRenFlow.isStopMusic || FenviRenFlow.isWaitingToStop)
                {
                    System.Console.WriteLine(string.Format(
                        "[Metronome] Watcher detected stop — IsCancelled={0} isStopMusic={1} isWaitingToStop={2}",
                        IsCancelled, FenviRenFlow.isStopMusic, FenviRenFlow.isWaitingToStop));
                    Stop();
                    return;
                }
                Thread.Sleep(20);
            }
            System.Console.WriteLine("[Metronome] Watcher exited");
        }
    }

    /// <summary>
    /// Mixes ticks onto silence on a timeline counted in interleaved samples, not frames, from the
    /// moment it is added to the mixer.
    /// </summary>
    internal class MetronomeTimelineProvider : ISampleProvider
    {
        private readonly CachedSound _tickSound;
        private readonly int _srcChannels;
        private readonly long _tickIntervalSamples;
        private readonly long _firstTickStartSample;
        private readonly int _dstChannels;
        private readonly Func<float> _volumeProvider;

        private long _position;
        private volatile bool _cancelled;

        // Vị trí bắt đầu (sample) của từng tick k. null ⇒ công thức đều first + k*interval.
        private readonly long[] _tickStartSamples;
        // Tick đầu tiên còn cần xét ở lần Read kế tiếp.
        private long _resumeK;

        // Off-beat: buffer tick đã đổi cao độ một lần trong constructor,
        // Read chỉ chọn buffer — không alloc mỗi Read.
        private readonly double[] _beatDownbeatFlags;  // null ⇒ dùng _beatsPerMeasure.
        private readonly float[] _tickOffData;         // tick off-beat đã đổi cao độ.
        private readonly int _beatsPerMeasure;
        private readonly int _startBeatOffset;
        /// <summary>
        /// Off-beat ticks play at 80% of the downbeat gain.
        /// </summary>
        private const float kMetronomeOffbeatScale = 0.8f;     // 20% nhỏ hơn onbeat

        public WaveFormat WaveFormat { get; }

        public MetronomeTimelineProvider(
            CachedSound tickSound,
            long tickIntervalFrames,
            long firstTickStartFrames,
            int sampleRate,
            int channels,
            Func<float> volumeProvider,
            double[] beatOffsetsSec = null,
            double[] beatDownbeatFlags = null,
            int beatsPerMeasure = 0,
            int startBeatOffset = 0)
        {
            _tickSound = tickSound;
            // Tick off-beat cao hơn 7 semitones
            _tickOffData = BuildPitchedData(tickSound.AudioData, tickSound.WaveFormat.Channels, 7f);
            _srcChannels = tickSound.WaveFormat.Channels;
            // Frame counts are turned into interleaved sample counts: 24000 frames in stereo is
            // 48000 samples.
            _tickIntervalSamples = tickIntervalFrames * channels;
            _firstTickStartSample = firstTickStartFrames * channels;
            _dstChannels = channels;
            _volumeProvider = volumeProvider;
            _beatDownbeatFlags = beatDownbeatFlags;
            _beatsPerMeasure = beatsPerMeasure;
            _startBeatOffset = startBeatOffset;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);

            // Per-beat offsets need at least two entries, because ticks past the list continue
            // from the gap between the last two.
            if (beatOffsetsSec != null && beatOffsetsSec.Length >= 2)
            {
                _tickStartSamples = new long[beatOffsetsSec.Length];
                for (int k = 0; k < beatOffsetsSec.Length; k++)
                    _tickStartSamples[k] = _firstTickStartSample + (long)Math.Round(beatOffsetsSec[k] * sampleRate) * channels;
            }
        }

        /// <summary>
        /// Pitch-shift frame-based cho AudioData interleaved. Trả buffer cùng độ dài,
        /// giữ nguyên channel count; phần sau bản đã rút ngắn là im lặng.
        /// Dùng linear interpolation giữa 2 frame gần nhất, đủ cho click tick ngắn.
        /// </summary>
        private static float[] BuildPitchedData(float[] srcData, int ch, float semitones)
        {
            int srcFrames = srcData.Length / ch;
            double ratio = Math.Pow(2.0, semitones / 12.0);
            // Example: 7 semitones gives a ratio of about 1.498, so a 3000-frame click shrinks to
            // 2002 frames; the rest stays silent.
            int dstFrames = (int)(srcFrames / ratio);
            if (dstFrames < 1) dstFrames = 1;
            float[] dst = new float[srcData.Length];
            for (int f = 0; f < dstFrames; f++)
            {
                double srcPos = f * ratio;
                int i0 = (int)srcPos;
                double frac = srcPos - i0;
                // The last frame is repeated rather than read past the end of the source.
                int i1 = (i0 + 1 < srcFrames) ? i0 + 1 : (srcFrames - 1);
                for (int c = 0; c < ch; c++)
                {
                    float a = srcData[i0 * ch + c];
                    float b = srcData[i1 * ch + c];
                    dst[f * ch + c] = (float)(a * (1.0 - frac) + b * frac);
                }
            }
            return dst;
        }

        public void Cancel() => _cancelled = true;

        private long TickStartForK(long k)
        {
            if (_tickStartSamples == null) return _firstTickStartSample + k * _tickIntervalSamples;
            int n = _tickStartSamples.Length;
            if (k < n) return _tickStartSamples[k];
            // Quá tail: ngoại suy theo khoảng cách giữa 2 tick cuối.
            long gap = _tickStartSamples[n - 1] - _tickStartSamples[n - 2];
            // A zero or negative final gap falls back to the uniform interval, or 1, so later
            // ticks still move forward.
            if (gap <= 0) gap = _tickIntervalSamples > 0 ? _tickIntervalSamples : 1;
            return _tickStartSamples[n - 1] + (k - (n - 1)) * gap;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            if (_cancelled || MetronomePlayer.IsCancelled || FenviRenFlow.isStopMusic || FenviRenFlow.isWaitingToStop)
            {
                // Read return 0 ⇒ mixer tự bỏ provider.
                return 0;
            }

            if (count <= 0) return 0;

            // A volume outside 0 to 1 is clamped; a null provider means full volume.
            float frameVolume = Math.Max(0f, Math.Min(1f, _volumeProvider?.Invoke() ?? 1.0f));

            long startPos = _position;
            long endPos = _position + count;

            // The buffer is zeroed first because ticks are added into it, and overlapping ticks
            // must sum.
            Array.Clear(buffer, offset, count);

            long srcFrames = _tickSound.AudioData.Length / _srcChannels;
            long tickEndSamples = srcFrames * _dstChannels;

            long startK;
            if (_tickStartSamples != null)
            {
                while (TickStartForK(_resumeK) + tickEndSamples <= startPos) _resumeK++;
                startK = _resumeK;
            }
            else
            {
                // Công thức đều: tick đầu tiên còn chồng lên cửa sổ Read.
                if (startPos < _firstTickStartSample)
                {
                    startK = 0;
                }
                else
                {
                    long relStart = startPos - _firstTickStartSample;
                    // Earliest tick whose tail may still reach into this window. Example: interval
                    // 1000, tick length 300, relStart 2100 gives k = 1; tick 1 ends at 1300 and is
                    // skipped by the overlap check below.
                    startK = (relStart - tickEndSamples + 1) / _tickIntervalSamples;
                    if (startK < 0) startK = 0;
                }
            }

            for (long k = startK; ; k++)
            {
                long tickStart = TickStartForK(k);
                long tickEnd = tickStart + tickEndSamples;
                if (tickStart >= endPos) break;          // tick k nằm ngoài cửa sổ Read
                if (tickEnd <= startPos) continue;       // tick k ở trước cửa sổ

                long readStart = tickStart > startPos ? tickStart : startPos;
                long readEnd = tickEnd < endPos ? tickEnd : endPos;
                int samplesToCopy = (int)(readEnd - readStart);

                long tickOffset = (readStart - tickStart) / _dstChannels;
                int destIndex = offset + (int)(readStart - startPos);
                int frameCount = samplesToCopy / _dstChannels;
                // Downbeat: theo flags (≥ 1 ⇒ downbeat, ngoài mảng ⇒ downbeat),
                // hoặc theo beatsPerMeasure với startBeatOffset, mặc định mọi tick là downbeat.
                bool isDownbeat;
                if (_beatDownbeatFlags != null)
                    isDownbeat = (k >= _beatDownbeatFlags.Length || _beatDownbeatFlags[k] >= 1.0);
                else if (_beatsPerMeasure > 0)
                    isDownbeat = ((_startBeatOffset + k) % _beatsPerMeasure == 0);
                else
                    isDownbeat = true;

                // onbeat: tick gốc, scale = frameVolume
                // offbeat: tick đã đổi cao độ, scale = frameVolume × kMetronomeOffbeatScale
                float[] srcData = !isDownbeat && _tickOffData != null
                    ? _tickOffData
                    : _tickSound.AudioData;
                float tickVol = isDownbeat ? frameVolume : frameVolume * kMetronomeOffbeatScale;

                // Matching layouts copy sample for sample; any other channel pairing leaves the
                // tick silent.
                if (_srcChannels == _dstChannels)
                {
                    long srcIndex = tickOffset * _srcChannels;
                    for (int i = 0; i < samplesToCopy; i++)
                    {
                        buffer[destIndex + i] += srcData[srcIndex + i] * tickVol;
                    }
                }
                else if (_srcChannels == 2 && _dstChannels == 1)
                {
                    // Stereo → Mono: trung bình 2 kênh
                    for (int i = 0; i < frameCount; i++)
                    {
                        long srcIdx = (tickOffset + i) * 2;
                        if (srcIdx + 1 < srcData.Length)
                        {
                            float left = srcData[srcIdx];
                            float right = srcData[srcIdx + 1];
                            float avg = (left + right) * 0.5f;
                            buffer[destIndex + i] += avg * tickVol;
                        }
                    }
                }
                else if (_srcChannels == 1 && _dstChannels == 2)
                {
                    // Mono → Stereo: nhân đôi sang 2 kênh
                    for (int i = 0; i < frameCount; i++)
                    {
                        long srcIdx = tickOffset + i;
                        if (srcIdx < srcData.Length)
                        {
                            float v = srcData[srcIdx] * tickVol;
                            buffer[destIndex + i * 2] += v;
                            buffer[destIndex + i * 2 + 1] += v;
                        }
                    }
                }
            }

            _position += count;
            return count;
        }
    }
}
