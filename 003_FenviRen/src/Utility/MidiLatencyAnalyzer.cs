/*
 * Measures audio output latency by playing a short 1000 Hz square tone through WASAPI and timing,
 * with a Stopwatch, when loopback capture first sees a sample above a threshold. Measure runs the
 * whole sequence on a thread-pool task. It mutes the default render endpoint, runs MeasureLoop
 * over MeasureAudioOnce, derives the compensation from the fixed audio baseline and restores the
 * earlier mute state in finally. MeasureLoop discards a warmup run, collects the successful
 * samples and reduces them to a trimmed mean or a median. Results are published through public
 * static fields written from that background task.
 */
using NAudio.CoreAudioApi;
using NAudio.Midi;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace FenviRen.Utility
{
    /// <summary>
    /// オーディオレイテンシ計測。
    ///
    /// 計測方式:
    ///   既知周波数（1000Hz）のスクエアトーンを WASAPI で再生し、WASAPI loopback で拾って
    ///   しきい値を超える最初のサンプルを検出するまでの Stopwatch 経過時間を計測する。
    ///   計測中はスピーカーをミュートする。
    ///
    /// 結果:
    ///     - MidiLatencyMs / AudioLatencyMs : 計測結果 (ms)
    ///     - MidiCompensationMs / AudioCompensationMs : 補正値 (ms)
    /// </summary>
    public static class MidiLatencyAnalyzer
    {
        /// <summary>MIDI の基準値 (ms)</summary>
        public const int MIDI_BASELINE_MS = 0;
        /// <summary>AUDIO の基準値 (ms)。補正値は計測結果からこの値を引いたもの</summary>
        public const int AUDIO_BASELINE_MS = 30;

        /// <summary>
        /// Written by Measure on its background task. AudioLatencyMs stays -1 until a run
        /// completes, and it is set back to -1 when a run yields no valid sample.
        /// </summary>
        public static int MidiLatencyMs = 0;
        public static int AudioLatencyMs = -1;
        public static int MidiCompensationMs = 0;
        public static int AudioCompensationMs = 0;

        private const int STARTUP_DELAY_MS = 200;  // 計測開始前の待機
        private const int WARMUP_ITERATIONS = 1;    // 初回を破棄
        private const int MEASURE_ITERATIONS = 5;    // 有効サンプルの最大数
        private const int INTER_ITERATION_DELAY_MS = 80; // 次回計測前の待機
        private const int CAPTURE_STABILIZE_MS = 50;     // キャプチャ開始後の安定待ち
        /// <summary>
        /// Per-attempt wait for the tone to appear in the loopback capture; an attempt that sees
        /// nothing within this window counts as a failure (-1).
        /// </summary>
        private const int TIMEOUT_MS = 800;
        private const double CONVERGENCE_SPREAD_MS = 5.0; // min/max の差がこの値以下で収束

        /// <summary>
        /// 非同期で計測を開始する
        /// </summary>
        public static void Measure()
        {
            // The caller returns at once and the results appear later in the static fields; any
            // exception is logged rather than propagated.
            Task.Run(() =>
            {
                MMDevice defaultDevice = null;
                bool wasMuted = false;
                try
                {
                    Thread.Sleep(STARTUP_DELAY_MS);

                    Log.LoggerManager.logInfo("GP delay Start calibrating (audio only)");

                    // 計測トーンが聞こえないようにスピーカーをミュートする
                    try
                    {
                        // The previous mute state is saved before muting so that finally can
                        // restore it. A failure in this block is logged and the measurement
                        // continues.
                        MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
                        defaultDevice = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                        wasMuted = defaultDevice.AudioEndpointVolume.Mute;
                        defaultDevice.AudioEndpointVolume.Mute = true;
                        Log.LoggerManager.logInfo("GP delay Speaker muted for calibration (was muted=" + wasMuted + ")");
                    }
                    catch (Exception e) { Log.LoggerManager.logInfo("GP delay Could not mute: " + e.Message); }

                    var t = Stopwatch.StartNew();

                    // The MIDI path is not measured here; its latency and compensation are reset
                    // to zero on every run.
                    MidiLatencyMs = 0;
                    MidiCompensationMs = 0;

                    Log.LoggerManager.logInfo("GP delay === Measuring AUDIO ===");
                    AudioLatencyMs = MeasureLoop(MeasureAudioOnce);

                    t.Stop();

                    // Compensation is measured latency minus the 30 ms baseline, so 42 ms measured
                    // gives 12. A failed run (-1) or zero gives 0, and a result under 30 ms gives
                    // a negative value.
                    if (AudioLatencyMs > 0)
                        AudioCompensationMs = AudioLatencyMs - AUDIO_BASELINE_MS;
                    else
                        AudioCompensationMs = 0;

                    Log.LoggerManager.logInfo(string.Format("GP delay BASELINE: AUDIO={0}ms",
                        AUDIO_BASELINE_MS));
                    Log.LoggerManager.logInfo(string.Format("GP delay MEASURED: AUDIO={0}ms",
                        AudioLatencyMs));
                    Log.LoggerManager.logInfo(string.Format("GP delay >>> COMPENSATION: AUDIO={0}ms ", AudioCompensationMs)
                             + string.Format("(took {0}ms)", t.ElapsedMilliseconds));
                }
                catch (Exception ex)
                {
                    Log.LoggerManager.logError("GP delay Measure error: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // Restores the mute state recorded before calibration, so a speaker that was
                    // already muted stays muted.
                    if (defaultDevice != null)
                    {
                        try { defaultDevice.AudioEndpointVolume.Mute = wasMuted; Log.LoggerManager.logInfo("GP delay Speaker unmuted"); }
                        catch (Exception e) { Log.LoggerManager.logError("GP delay Unmute failed: " + e.Message); }
                    }
                }
            });
        }

        /// <summary>
        /// WARMUP + 最大 5 回を実行する。有効サンプルが 4 個以上なら両端を除いた平均、
        /// それ未満なら中央値を返す（有効サンプルが無ければ -1）。
        ///
        /// 3 個以上のサンプルの min/max の差が収束したら以降の計測を省略する。
        /// </summary>
        private static int MeasureLoop(Func<double> measureFunc)
        {
            // Six iterations in total. Iteration 0 is the warmup and is only logged; up to five
            // later successful values are stored.
            int total = MEASURE_ITERATIONS + WARMUP_ITERATIONS;
            double[] samples = new double[MEASURE_ITERATIONS];
            int count = 0;

            for (int i = 0; i < total; i++)
            {
                double v = measureFunc();
                string s = v < 0 ? "FAIL" : v.ToString("F1") + "ms";
                string tag = i < WARMUP_ITERATIONS ? " (warmup)" : "";
                Log.LoggerManager.logInfo("GP delay   Iter " + i + ": " + s + tag);

                // Failed attempts (-1) and values of exactly zero are not stored, but they still
                // use up one of the six iterations.
                if (i >= WARMUP_ITERATIONS && v > 0 && count < MEASURE_ITERATIONS)
                {
                    samples[count++] = v;
                    // From the third sample on, each new sample triggers a spread check. For
                    // example, 41.2, 43.0 and 44.9 span 3.7 ms, which is within 5 ms, so the loop
                    // stops with three samples.
                    if (count >= 3)
                    {
                        double minV = samples[0], maxV = samples[0];
                        for (int j = 1; j < count; j++)
                        {
                            if (samples[j] < minV) minV = samples[j];
                            if (samples[j] > maxV) maxV = samples[j];
                        }
                        if (maxV - minV <= CONVERGENCE_SPREAD_MS)
                        {
                            Log.LoggerManager.logInfo("GP delay   Converged after " + count + " samples (spread " + (maxV - minV).ToString("F1") + "ms)");
                            break;
                        }
                    }
                }

                // There is no wait after the last iteration, and a converged break also skips it.
                if (i < total - 1)
                    Thread.Sleep(INTER_ITERATION_DELAY_MS);
            }

            // -1 means every attempt failed, which Measure turns into zero compensation.
            if (count == 0) return -1;

            Array.Sort(samples, 0, count);

            double final;
            // With four or five samples the smallest and largest are dropped: sorted 40, 41, 42,
            // 43, 60 averages 41, 42 and 43 to 42. With one to three samples the element at
            // count/2 is taken, so two samples 40 and 44 give 44.
            if (count >= 4)
            {
                double sum = 0;
                int n = 0;
                for (int i = 1; i < count - 1; i++)
                {
                    sum += samples[i];
                    n++;
                }
                final = n > 0 ? sum / n : samples[count / 2];
                Log.LoggerManager.logInfo("GP delay   Trim mean of " + n + " middle samples (from " + count + " total)");
            }
            else
            {
                final = samples[count / 2];
                Log.LoggerManager.logInfo("GP delay   Median of " + count + " samples");
            }
            // Math.Round uses banker's rounding by default, so 42.5 becomes 42 and 43.5 becomes
            // 44.
            return (int)Math.Round(final);
        }

        /// <summary>
        /// 1 回の AUDIO 計測
        /// </summary>
        private static double MeasureAudioOnce()
        {
            // sw, detected and detectedAt are shared with the DataAvailable callback, which runs
            // on the capture's thread; lockObj guards the callback's check-and-set.
            Stopwatch sw = null;
            long detectedAt = -1;
            bool detected = false;
            object lockObj = new object();
            WasapiLoopbackCapture capture = null;
            WasapiOut outDevice = null;

            try
            {
                capture = new WasapiLoopbackCapture();
                WaveFormat fmt = capture.WaveFormat;
                capture.DataAvailable += (s, e) =>
                {
                    lock (lockObj)
                    {
                        // Buffers that arrive before the stopwatch starts are ignored, so nothing
                        // captured during the stabilise wait or the output setup can count as a
                        // detection. Only the first detection is recorded.
                        if (detected || sw == null) return;
                        if (HasSignal(e.Buffer, e.BytesRecorded, fmt))
                        {
                            // The tick count is read when the buffer is delivered, not at the
                            // exact sample that crossed the threshold, so the result includes the
                            // capture buffering delay.
                            detectedAt = sw.ElapsedTicks;
                            detected = true;
                        }
                    }
                };
                capture.StartRecording();
                // Capture starts before playback so that loopback is already running when the tone
                // begins.
                Thread.Sleep(CAPTURE_STABILIZE_MS);

                // 1000Hz のスクエアトーン
                var tone = new SquareToneProvider(48000, 2, 1000.0, 0.8f, 80);
                outDevice = new WasapiOut(AudioClientShareMode.Shared, 50);
                outDevice.Init(tone);
                // 出力デバイスの準備待ち
                Thread.Sleep(20);

                // The clock starts just before Play, so the measured span covers output buffering,
                // the render path and loopback delivery.
                sw = Stopwatch.StartNew();
                outDevice.Play();

                // Polls about every millisecond until detection or until 800 ms have passed.
                while (!detected && sw.ElapsedMilliseconds < TIMEOUT_MS)
                    Thread.Sleep(1);

                try { outDevice.Stop(); } catch { }
                Thread.Sleep(20);

                // Converts Stopwatch ticks to milliseconds: with a Frequency of 10,000,000,
                // 423,000 ticks gives 42.3 ms.
                return detected ? detectedAt * 1000.0 / Stopwatch.Frequency : -1.0;
            }
            catch (Exception ex)
            {
                Log.LoggerManager.logError("GP delay MeasureAudio error: " + ex.GetType().Name + ": " + ex.Message);
                return -1.0;
            }
            finally
            {
                // Output is disposed before capture is stopped. Errors during cleanup are
                // swallowed so that one attempt cannot abort the loop.
                try { if (outDevice != null) outDevice.Dispose(); } catch { }
                try
                {
                    if (capture != null)
                    {
                        capture.StopRecording();
                        capture.Dispose();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// しきい値 0.03（16bit PCM では 983）を超えるサンプルがあれば true
        /// </summary>
        private static bool HasSignal(byte[] buf, int len, WaveFormat fmt)
        {
            const short THRESHOLD_S16 = 983;

            // Interleaved channel values are scanned as one run, and a trailing partial sample is
            // ignored. Formats other than IEEE float or 16-bit PCM never report a signal, so every
            // attempt on such a device times out.
            if (fmt.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                for (int i = 0; i + 4 <= len; i += 4)
                {
                    float v = BitConverter.ToSingle(buf, i);
                    if (Math.Abs(v) > 0.03f) return true;
                }
            }
            else if (fmt.Encoding == WaveFormatEncoding.Pcm && fmt.BitsPerSample == 16)
            {
                for (int i = 0; i + 2 <= len; i += 2)
                {
                    short v = BitConverter.ToInt16(buf, i);
                    if (Math.Abs((int)v) > THRESHOLD_S16) return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// 計測専用のスクエアトーンプロバイダ。
    /// 指定時間だけトーンを出し、その後は無音を返し続ける。
    /// </summary>
    internal class SquareToneProvider : ISampleProvider
    {
        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// totalSamples counts frames, not interleaved values: 48000 × 80 / 1000 = 3840 frames.
        /// </summary>
        private readonly int totalSamples;
        private readonly int samplesPerHalfCycle;
        private readonly float amplitude;
        private int samplePos = 0;

        public SquareToneProvider(int sampleRate, int channels, double frequency, float amplitude, int durationMs)
        {
            this.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
            this.amplitude = amplitude;
            this.totalSamples = sampleRate * durationMs / 1000;
            // Truncated to an integer: 48000 / 2000 = 24 frames per half cycle, which gives
            // exactly 1000 Hz at 48 kHz.
            this.samplesPerHalfCycle = (int)(sampleRate / (frequency * 2));
        }

        /// <summary>
        /// Fills count values as whole frames, copying the same sample to every channel. After
        /// totalSamples frames it writes silence but still returns count, so the stream never ends
        /// and playback runs until Stop.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int channels = WaveFormat.Channels;
            int samplesToGenerate = count / channels;
            for (int i = 0; i < samplesToGenerate; i++)
            {
                float sample = 0f;
                if (samplePos < totalSamples)
                {
                    // The sign flips every samplesPerHalfCycle frames: frames 0 to 23 are +0.8 and
                    // frames 24 to 47 are -0.8.
                    sample = (samplePos / samplesPerHalfCycle) % 2 == 0 ? amplitude : -amplitude;
                    samplePos++;
                }
                for (int c = 0; c < channels; c++)
                    buffer[offset + i * channels + c] = sample;
            }
            return count;
        }
    }
}
