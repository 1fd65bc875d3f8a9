using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using FenviRen.StemsPlayer;
using FenviRen.Utility;

namespace FenviRen.CountOffPlayer
{
    /// <summary>
    /// Phát COUNT-OFF bằng PCM cache trên WASAPI-shared mixer riêng.
    ///
    /// Thuật toán:
    ///   1. Tính frame bắt đầu của mỗi tick từ tickSpacing / listCountOffTime cộng dồn.
    ///   2. Tạo TickTimelineProvider implement ISampleProvider — Read() tự map
    ///      vị trí hiện tại sang các tick sample, mix vào buffer.
    ///   3. MixingSampleProvider + WasapiOut(30ms latency) + WaitUntilDate sub-ms.
    ///   4. Stream là dòng liên tục (không per-tick allocation).
    /// </summary>
    public static class CountOffPlayer
    {
        /// <summary>
        /// Counts per second of QueryPerformanceCounter, used to turn milliseconds into counter
        /// ticks in WaitUntilDate.
        /// </summary>
        static readonly long _qpcFreq;
        static CountOffPlayer()
        {
            QueryPerformanceFrequency(out _qpcFreq);
            // Sets the system timer to 1 ms so the short Thread.Sleep calls in the wait loops wake
            // close to their requested time.
            timeBeginPeriod(1);
        }
        [DllImport("kernel32.dll")] static extern bool QueryPerformanceFrequency(out long f);
        [DllImport("kernel32.dll")] static extern bool QueryPerformanceCounter(out long c);
        [DllImport("winmm.dll")] static extern int timeBeginPeriod(int p);
        static long Qpc() { QueryPerformanceCounter(out long c); return c; }

        const int WASAPI_BUFFER_MS = 30;

        /// <summary>
        /// Set from other threads to stop a running Play; it is reset at the start of every Play.
        /// </summary>
        static volatile bool _isCancelled;

        public static bool IsCancelled
        {
            get => _isCancelled;
            set => _isCancelled = value;
        }

        // Generation token - mỗi Play() đánh số mới; vòng chờ trong Play() check
        // gen hiện tại để bỏ qua phiên cũ.
        // Volatile vì đọc từ nhiều thread.
        static volatile int _generation = 0;

        // Shared engine (lazy init)
        internal static WasapiOut _wasapi;
        internal static MixingSampleProvider _mixer;
        internal static WaveFormat _mixerFormat;
        internal static readonly object _engineLock = new object();

        // ---- WASAPI auto-recovery state ----
        // Khi WasapiOut raise PlaybackStopped với exception (vd. device unplugged),
        // engine được đánh dấu hỏng; EnsureEngine kế tiếp dispose object hỏng,
        // reset reference và init lại.
        // _activeDeviceId track để phát hiện default render device đổi (swap
        // amply/speaker) khi mà không có lỗi stream.
        static string _activeDeviceId;
        /// <summary>
        /// Set by the PlaybackStopped handler and cleared on the next EnsureEngine, which then
        /// rebuilds the engine.
        /// </summary>
        static volatile bool _deviceDirty = false;

        static void OnWasapiStopped(object sender, StoppedEventArgs e)
        {
            if (e != null && e.Exception != null)
            {
                // Mark dirty — EnsureEngine kế tiếp sẽ dispose và tạo lại.
                // Đừng dispose ngay tại handler vì caller có thể đang Read/Mix.
                _deviceDirty = true;
                Logger.Log("[CountOff] PlaybackStopped co su thay doi thiet bi: " + e.Exception.Message + " → gan flag de init lai engine");
            }
        }

        // Format mặc định của mixer: 44100Hz / 2ch.
        const int DEFAULT_SAMPLE_RATE = 44100;
        const int DEFAULT_CHANNELS    = 2;

        /// <summary>
        /// Makes sure a shared 44100 Hz stereo float mixer is playing on the current default render
        /// device. The format hint is ignored. On failure, _wasapi, _mixer and _mixerFormat are
        /// left null.
        /// </summary>
        internal static void EnsureEngine(WaveFormat sourceFormatHint = null)
        {
            lock (_engineLock)
            {
                int wantRate = DEFAULT_SAMPLE_RATE;
                int wantChan = DEFAULT_CHANNELS;

                // Query default render device ID - detect swap amply/speaker
                // khi _wasapi vẫn alive nhưng đang play ra thiết bị cũ.
                string currentDeviceId = null;
                try
                {
                    using (var enumerator = new MMDeviceEnumerator())
                    using (var defaultDev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                        currentDeviceId = defaultDev.ID;
                }
                catch { /* không có device render → init phía dưới sẽ fail và bị bắt */ }

                // The device counts as changed only when both ids are known; a failed query leaves
                // currentDeviceId null and does not force a rebuild.
                bool deviceChanged =
                    _deviceDirty ||
                    (_wasapi != null && currentDeviceId != null && _activeDeviceId != null
                     && !string.Equals(currentDeviceId, _activeDeviceId, System.StringComparison.Ordinal));

                if (deviceChanged && _wasapi != null)
                {
                    Logger.Log("[CountOff] Default render device đổi/mất (dirty=" + _deviceDirty + " old=" + _activeDeviceId + " new=" + currentDeviceId + ") → tạo lại engine");
                    try
                    {
                        _wasapi.PlaybackStopped -= OnWasapiStopped;
                        _wasapi.Stop();
                        _wasapi.Dispose();
                    }
                    catch { }
                    _wasapi = null;
                }

                // Cleared whether or not an engine existed, so a flag raised after teardown does
                // not trigger a second rebuild.
                _deviceDirty = false;

                Logger.Log($"[CountOff] EnsureEngine called — target={wantRate}Hz {wantChan}ch, current: " +
                           $"wasapi={(_wasapi != null ? "OK" : "NULL")} mixerFmt={(_mixerFormat != null ? $"{_mixerFormat.SampleRate}Hz/{_mixerFormat.Channels}ch" : "NULL")} " +
                           $"state={(_wasapi != null ? _wasapi.PlaybackState.ToString() : "N/A")}");

                // Reuse engine if format matches AND device unchanged, and playback still alive
                if (_wasapi != null && _mixerFormat != null
                    && _mixerFormat.SampleRate == wantRate
                    && _mixerFormat.Channels   == wantChan
                    && _wasapi.PlaybackState == PlaybackState.Playing)
                {
                    Logger.Log($"[CountOff] EnsureEngine REUSE existing (still playing)");
                    return;
                }

                // Restart Play() if stopped but format unchanged
                if (_wasapi != null && _mixerFormat != null
                    && _mixerFormat.SampleRate == wantRate
                    && _mixerFormat.Channels   == wantChan)
                {
                    try
                    {
                        _wasapi.Play();
                        Logger.Log($"[CountOff] EnsureEngine REUSE — restarted Play(), state={_wasapi.PlaybackState}");
                        return;
                    }
                    catch (Exception restartEx)
                    {
                        Logger.Log("[CountOff] Restart Play failed: " + restartEx.Message + " — recreate");
                    }
                }

                // Tear down then create
                if (_wasapi != null)
                {
                    try
                    {
                        _wasapi.PlaybackStopped -= OnWasapiStopped;
                        _wasapi.Stop();
                        _wasapi.Dispose();
                    }
                    catch { }
                    _wasapi = null;
                }

                try
                {
                    // A new mixer is created here, so inputs on the old mixer are dropped;
                    // LivePiano is added again below.
                    _mixerFormat = WaveFormat.CreateIeeeFloatWaveFormat(wantRate, wantChan);
                    _mixer = new MixingSampleProvider(_mixerFormat) { ReadFully = true };

                    // Lưu default device ID để EnsureEngine sau phát hiện default
                    // device đổi (swap amply/speaker) và tạo lại engine.
                    MMDevice defaultDevice;
                    using (var enumerator = new MMDeviceEnumerator()) defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    _wasapi = new WasapiOut(defaultDevice, AudioClientShareMode.Shared, true, WASAPI_BUFFER_MS);
                    _wasapi.PlaybackStopped += OnWasapiStopped;
                    // The id is recorded before Init, so a failed Init still leaves the new id
                    // stored even though _wasapi is set to null.
                    _activeDeviceId = defaultDevice.ID;
                    _wasapi.Init(_mixer);
                    _wasapi.Play();

                    // Gắn LivePiano (synth) vào mixer mới nếu chưa có, tránh
                    // register duplicate.
                    try
                    {
                        var lp = Midi.LivePiano.Shared;
                        // The Contains check stops LivePiano being added twice when an existing
                        // mixer is reused.
                        if (lp != null && lp.Ok && !_mixer.MixerInputs.Contains(lp))
                            _mixer.AddMixerInput(lp);
                    }
                    catch (Exception regEx)
                    {
                        Logger.Log("[CountOff] re-add LivePiano lỗi: " + regEx.Message);
                    }
                    Logger.Log($"[CountOff] WASAPI init OK: {wantRate}Hz {wantChan}ch device={defaultDevice.FriendlyName} state={_wasapi.PlaybackState}");
                }
                catch (Exception ex)
                {
                    Logger.Log($"[CountOff] WASAPI init FAILED: {ex.GetType().Name}: {ex.Message}");
                    if (_wasapi != null) { _wasapi.PlaybackStopped -= OnWasapiStopped; try { _wasapi.Dispose(); } catch { } }
                    _wasapi = null;
                    _mixer = null;
                    _mixerFormat = null;
                }
            }
        }

        /// <summary>
        /// Phát count-off: mỗi tick là 1 PCM cache entry; TickTimelineProvider.Read
        /// mix đúng frame overlap.
        /// </summary>
        public static void Play(DateTime triggerTime, ArrayList listCountOffTime, double tickSpacing,
                                double totalCountOffTime, int midiCoreLatency, Action onDone)
        {
            // Đánh dấu phiên mới; mọi đoạn chờ dưới đây phải check
            // IsCancelled OR generation mismatch để bỏ qua phiên cũ.
            int myGen = Interlocked.Increment(ref _generation);
            IsCancelled = false;

            var tickIndexes = Global_Object.SongObject.playCountOffIndexes;
            int n = tickIndexes != null ? tickIndexes.Count : 0;
            if (n == 0)
            {
                Logger.Log("[CountOff] Empty tickIndexes — call onDone immediately");
                onDone?.Invoke();
                return;
            }

            // Get PCM cache entries
            var ticks = new CachedSound[n];
            for (int k = 0; k < n; k++)
            {
                ticks[k] = CountOffPcmCache.Get(tickIndexes[k]);
                if (ticks[k] == null)
                {
                    Logger.Log($"[CountOff] PCM cache MISS idx={tickIndexes[k]} — abort");
                    onDone?.Invoke();
                    return;
                }
            }

            // Built before the wait so that device setup time does not push the first tick past
            // triggerTime.
            EnsureEngine(ticks[0].WaveFormat);
            // Nếu EnsureEngine fail → _mixer/_mixerFormat null → NRE ở dưới.
            // Guard checkpoint.
            if (_mixer == null || _mixerFormat == null)
            {
                Logger.Log("[CountOff] engine chưa sẵn sàng sau EnsureEngine — bỏ count-off lần này");
                onDone?.Invoke();
                return;
            }

            // Chờ tới triggerTime (bỏ nếu bị cancel hoặc có phiên mới).
            WaitUntilDate(triggerTime, () => IsCancelled || _generation != myGen);
            if (IsCancelled || _generation != myGen)
            {
                Logger.Log($"[CountOff] Cancelled before mix (gen={myGen}/{_generation})");
                return;
            }

            // Latch baseTime: countoff phát lúc triggerTime,
            // baseTime = triggerTime + (countoff_total - midi_latency).
            Global_Object.SongObject.playBeginCountOff = triggerTime;
            // For example, a trigger at 10:00:00.000 with totalCountOffTime 2000 and
            // midiCoreLatency 50 sets baseTime to 10:00:01.950.
            FenviRenFlow.baseTime = triggerTime.AddMilliseconds(totalCountOffTime - midiCoreLatency);
            FenviRenFlow.APP_STATE = Global_Object.Constants.COUNTOFF;

            int sampleRate = _mixerFormat.SampleRate;
            int channels   = _mixerFormat.Channels;

            // Pre-compute tick start frames (frame offset từ triggerTime theo
            // sample rate của mixer)
            long[] tickStartFrames = new long[n];
            double acc = 0.0;
            // Tick k starts after the sum of the first k spacings. A per-tick entry replaces
            // tickSpacing, an unparsable entry counts as 0, and spacings of 0 or less add nothing.
            // With spacings of 500 ms at 44100 Hz, the starts are 0, 22050, 44100 and so on.
            for (int k = 0; k < n; k++)
            {
                tickStartFrames[k] = (long)(acc / 1000.0 * sampleRate);   // accumulate ms
                double spacing = tickSpacing;
                if (listCountOffTime != null && listCountOffTime.Count > 0 &&
                    k < listCountOffTime.Count)
                {
                    double.TryParse(listCountOffTime[k].ToString(), out spacing);
                }
                if (spacing > 0) acc += spacing;
            }

            // Total sample frames cần mix: tick cuối end = (tickStartFrame + len) × channels
            int lastChannels = ticks[n - 1].WaveFormat.Channels;
            // Frames in the last tick are counted from its own channel count, then widened to the
            // mixer's channel count.
            long lastSampleFrames = ticks[n - 1].AudioData.Length / lastChannels;
            long totalSampleCount = (tickStartFrames[n - 1] + lastSampleFrames) * channels;

            TickTimelineProvider provider = new TickTimelineProvider(
                ticks, tickStartFrames, totalSampleCount, sampleRate, channels,
                () => Global_Object.SongObject.volumeCountOff);

            Logger.Log($"[CountOff] Mix {n} ticks @ {sampleRate}Hz {channels}ch totalCountOff={totalCountOffTime}ms triggerTime={triggerTime:HH:mm:ss.fff} srcChannels[0]={ticks[0].WaveFormat.Channels}");

            lock (_engineLock)
            {
                // Added under the engine lock because EnsureEngine may replace _mixer from another
                // thread.
                _mixer.AddMixerInput(provider);
                Logger.Log($"[CountOff] Added to mixer — wasapiState={(_wasapi != null ? _wasapi.PlaybackState.ToString() : "N/A")} mixerInputCount={_mixer.MixerInputs.Count()}");

                // WASAPI có thể bị stuck Stopped từ session trước → gọi lại
                // Play nếu nó không ở Playing state.
                if (_wasapi != null && _wasapi.PlaybackState != PlaybackState.Playing)
                {
                    try
                    {
                        _wasapi.Play();
                        Logger.Log($"[CountOff] Force Play() — new state={_wasapi.PlaybackState}");
                    }
                    catch (Exception pex)
                    {
                        Logger.Log("[CountOff] Force Play failed: " + pex.Message);
                    }
                }
            }

            // Provider phát theo timeline buffer; đợi cho đến khi provider
            // IsFinished (hoặc cancel/stop).
            while (!provider.IsFinished)
            {
                if (IsCancelled || _generation != myGen)
                {
                    Logger.Log("[CountOff] Cancelled during play");
                    provider.Cancel();
                    lock (_engineLock) { _mixer.RemoveMixerInput(provider); }
                    return;
                }
                if (FenviRenFlow.isWaitingToStop)
                {
                    Logger.Log("[CountOff] Stop requested");
                    provider.Cancel();
                    lock (_engineLock) { _mixer.RemoveMixerInput(provider); }
                    return;
                }
                // Polls every 5 ms, so a cancel or stop is noticed within about that long.
                Thread.Sleep(5);
            }

            lock (_engineLock)
            {
                _mixer.RemoveMixerInput(provider);
            }

            Logger.Log("[CountOff] Done - calling onDone");
            onDone?.Invoke();
        }

        /// <summary>
        /// Sleeps in steps of at most 5 ms until about 5 ms remain, then spins on the counter to
        /// reach the target with sub-millisecond precision. The cancel check runs only during the
        /// sleeping phase.
        /// </summary>
        private static void WaitUntilDate(DateTime target, System.Func<bool> isCancelled = null)
        {
            double ms = (target - DateTime.UtcNow).TotalMilliseconds;
            if (ms <= 0) return;
            long startTick = Qpc();
            long endTick = startTick + (long)(ms / 1000.0 * _qpcFreq);
            long spinGap = _qpcFreq / 1000 * 5;
            while (true)
            {
                if (isCancelled != null && isCancelled()) return;
                long nowTick = Qpc();
                long remaining = endTick - nowTick;
                if (remaining <= 0) return;
                if (remaining <= spinGap) break;
                double remainingMs = remaining * 1000.0 / _qpcFreq;
                // Leaves at least 5 ms for the spin, so one sleep that oversleeps a little does
                // not overshoot the target.
                int sleepForMs = (int)Math.Min(5, remainingMs - 5);
                if (sleepForMs <= 0) break;
                Thread.Sleep(sleepForMs);
            }
            while (Qpc() < endTick) { /* spin */ }
        }
    }

    /// <summary>
    /// ISampleProvider implementation mix nhiều PCM cache entries vào timeline
    /// stream. Mỗi Read() call:
    ///   - Clear buffer về 0
    ///   - Với mỗi tick có sample range overlap với [position, position+count]:
    ///     compute src offset trong PCM cache (handle channel mismatch),
    ///     mix vào output với volume factor.
    /// Trả về số sample đã ghi (hoặc 0 khi đã hết). Track _position thành sample count.
    /// </summary>
    internal class TickTimelineProvider : ISampleProvider
    {
        readonly CachedSound[] _ticks;
        readonly long[] _tickStartFrames;   // start frame của mỗi tick trong mixer
        readonly long _totalSampleCount;    // tổng samples (frames × dstChannels) cần phát
        readonly int _dstChannels;
        readonly Func<int> _volumeProvider;
        long _position;                      // samples đã đọc
        volatile bool _cancelled;

        public WaveFormat WaveFormat { get; }
        public bool IsFinished { get; private set; }

        public TickTimelineProvider(CachedSound[] ticks, long[] tickStartFrames,
                                     long totalSampleCount, int sampleRate, int channels,
                                     Func<int> volumeProvider)
        {
            _ticks = ticks;
            _tickStartFrames = tickStartFrames;
            _totalSampleCount = totalSampleCount;
            _dstChannels = channels;
            _volumeProvider = volumeProvider;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }

        /// <summary>
        /// Read returns 0 on its next call and marks the provider finished.
        /// </summary>
        public void Cancel() { _cancelled = true; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Returning 0 makes the mixer with ReadFully fill with silence and drop this input.
            if (_cancelled || IsFinished) { IsFinished = true; return 0; }
            if (count <= 0) return 0;

            // gain = volume / 100 × 0.3
            float gain = (float)((_volumeProvider?.Invoke() ?? 100) / 100.0 * 0.3);

            // Sample range cần phát: [_position, _position + count]
            long framesStart = _position;
            long framesEnd   = _position + count;
            if (framesEnd > _totalSampleCount) framesEnd = _totalSampleCount;

            int actualCount = (int)(framesEnd - framesStart);
            if (actualCount <= 0)
            {
                if (_position >= _totalSampleCount) IsFinished = true;
                return 0;
            }

            // Zero buffer
            Array.Clear(buffer, offset, actualCount);

            // Mix tick to overlapping of [framesStart, framesEnd]
            for (int k = 0; k < _ticks.Length; k++)
            {
                var tick = _ticks[k];
                int srcChannels = tick.WaveFormat.Channels;
                long tickFrameStart = _tickStartFrames[k];
                long tickSampleFrames = tick.AudioData.Length / srcChannels;
                long tickEndFrames = tickFrameStart + tickSampleFrames;

                long tickSampCount = tickSampleFrames * _dstChannels;   // sample count trong mixer
                long tickSampStart = tickFrameStart * _dstChannels;

                if (tickSampStart + tickSampCount <= framesStart) continue;   // tick before current position
                // Tick starts are increasing, so once one tick begins past this window every later
                // tick does too.
                if (tickSampStart >= framesEnd) break;                // tick after current position

                long copyStart = Math.Max(tickSampStart, framesStart);
                long copyEnd   = Math.Min(tickEndFrames * _dstChannels, framesEnd);
                int copyCount = (int)(copyEnd - copyStart);

                // Because copyStart is always frame-aligned, the division has no remainder.
                long tickOffsetInSrc = (copyStart - tickSampStart) / _dstChannels;   // frame offset trong tick
                int outOffset = offset + (int)(copyStart - framesStart);

                float[] src = tick.AudioData;
                int  dstLen  = copyCount / _dstChannels;       // số frame dst ghi

                if (srcChannels == _dstChannels)
                {
                    long srcOffset = tickOffsetInSrc * srcChannels;
                    for (int i = 0; i < copyCount; i++)
                    {
                        buffer[outOffset + i] += src[srcOffset + i] * gain;
                    }
                }
                else if (srcChannels == 2 && _dstChannels == 1)
                {
                    // Tick stereo → mono: avg
                    for (int j = 0; j < dstLen; j++)
                    {
                        long srcIdx = (tickOffsetInSrc + j) * 2;
                        if (srcIdx + 1 >= src.Length) break;
                        float mixed = (src[srcIdx] + src[srcIdx + 1]) * 0.5f;
                        buffer[outOffset + j] += mixed * gain;
                    }
                }
                else if (srcChannels == 1 && _dstChannels == 2)
                {
                    // Tick mono → stereo: dup L/R
                    for (int j = 0; j < dstLen; j++)
                    {
                        long srcIdx = tickOffsetInSrc + j;
                        if (srcIdx >= src.Length) break;
                        float m = src[srcIdx] * gain;
                        buffer[outOffset + j * 2]     += m;
                        buffer[outOffset + j * 2 + 1] += m;
                    }
                }
            }

            // Counts the samples actually returned, so the last call can be shorter than count.
            _position += actualCount;
            if (_position >= _totalSampleCount)
            {
                IsFinished = true;
            }
            return actualCount;
        }
    }
}
