using NAudio.Midi;
using NAudio.Wave;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FenviRen.Midi
{
    /// <summary>
    /// ISampleProvider phát MIDI bằng SFZ SoundFonts (Sfizz).
    ///
    /// Mô hình: ring buffer + worker pre-render.
    ///   - Worker thread render Sfizz thành float đi trước (ring ~2s),
    ///     theo sample cursor của nguồn.
    ///   - Read (callback audio) chỉ rút float đã sẵn và nhân masterVol tại đây.
    ///   - Lỗi trong worker được log, worker tiếp tục chạy.
    /// </summary>
    public sealed class SfizzMidiProvider : ISampleProvider, IDisposable
    {
        #region Sự kiện
        /// <summary>
        /// Output sample rate in Hz; used for the ring size, lead-silence frames and underflow
        /// milliseconds.
        /// </summary>
        private readonly int _sr;
        /// <summary>
        /// FillRing walks this array once with a forward index, so it must stay sorted by Sample;
        /// an out-of-order event fires late, at the cursor where it is reached.
        /// </summary>
        private readonly StEvent[] _events;   // đã sort theo sample
        #endregion

        #region Song-time state (ring buffer + worker pre-render)
        private readonly SfizzGmBank _bank;
        /// <summary>
        /// Capacity is in stereo frames: at 48000 Hz the ring holds 96000 frames, about 2 s ahead
        /// of the audio callback.
        /// </summary>
        private readonly StRing _ring;
        private readonly bool _muteDrums; // true = bỏ note-on/off trên kênh 10
        private Thread _worker;
        private volatile bool _run;
        /// <summary>
        /// Set by Prime and cleared by Stop; while false FillRing renders nothing, even if the
        /// worker thread is still looping.
        /// </summary>
        private volatile bool _armed;
        /// <summary>
        /// Set once the last event is applied and the cursor has passed the tail; after that the
        /// worker stops rendering and Read only drains what is left.
        /// </summary>
        private volatile bool _drained;
        /// <summary>
        /// Once true, Read returns 0 on every call; only Prime clears it.
        /// </summary>
        private volatile bool _done;
        private long _leadFramesRemaining; // số frame im lặng đầu cần ghi
        // Worker-thread state (không đụng từ UI thread sau Prime):
        private long _renderCursor;   // sample nguồn đã render
        private int _eventIndex;
        /// <summary>
        /// Last event sample plus 2 s, so sustained notes and releases can ring out before the song
        /// counts as finished.
        /// </summary>
        private long _tailEndSample;  // release còn ra tiếng nên đợi qua rồi mới coi là xong
        /// <summary>
        /// Upper bound on one render or write step; it also sizes the two scratch buffers below, so
        /// a chunk never overruns them.
        /// </summary>
        private const int MAX_CHUNK = 1024;
        // Đếm underflow (ring rỗng khi callback rút)
        private long _underflowFrames;
        private int _underflowEvents;
        #endregion

        public WaveFormat WaveFormat { get; private set; }

        // Âm lượng master (0-100) nhân tại Read.
        private volatile int _masterVol = 100;
        /// <summary>
        /// Written from the UI thread and read on the audio callback; a volatile int keeps each
        /// read whole without a lock.
        /// </summary>
        public void SetMasterVol(int vol0to100) { _masterVol = ClampVol(vol0to100); }
        // Theo kênh: mỗi kênh 0-100 nhân vào velocity note-on tại Apply.
        private readonly int[] _chanVol = new int[16] { 100, 100, 100, 100, 100, 100, 100, 100,
                                                        100, 100, 100, 100, 100, 100, 100, 100 };
        // Thời điểm bắt đầu (UTC): Prime ghi im lặng đầu tới lúc đó (tối đa 5s)
        private DateTime _startAtUtc = DateTime.MinValue;
        /// <summary>
        /// Scratch left and right channel buffers shared by Prime (before the worker starts) and
        /// the worker; they must never be used from two threads at once.
        /// </summary>
        private readonly float[] _scratchL = new float[MAX_CHUNK];
        private readonly float[] _scratchR = new float[MAX_CHUNK];

        public SfizzMidiProvider(SfizzGmBank bank, StEvent[] events, int sampleRate, int masterVol0to100, bool muteDrums)
        {
            _sr = sampleRate;
            // A null event list is treated as an empty song: only the 2 s tail renders, then
            // playback ends.
            _events = events != null ? events : new StEvent[0];
            _masterVol = ClampVol(masterVol0to100);
            _muteDrums = muteDrums;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
            _bank = bank;
            _ring = new StRing((int)(sampleRate * 2.0)); // ~2s
            long lastSample = _events.Length != 0 ? _events[_events.Length - 1].Sample : 0L;
            // With no events the tail ends at 2 s, so an empty song still plays 2 s of silence
            // before it finishes.
            _tailEndSample = lastSample + (long)(sampleRate * 2.0); // thêm 2s cho release
        }

        public bool Ok { get { return _bank != null && _bank.Ok; } }

        public bool IsFinished { get { return _done; } }

        public void SetStartAtUtc(DateTime startUtc) { _startAtUtc = startUtc; }
        /// <summary>Âm lượng theo KÊNH. 0-100 nhân tại Apply.</summary>
        public void SetChannelVol(int ch, int vol0to100) { if(ch<0||ch>=16)return; _chanVol[ch]=ClampVol(vol0to100); }
        private static int ClampVol(int v) { return v<0?0:(v>100?100:v); }
        /// <summary>
        /// Resets synth and ring state and starts the worker. Call it only while no worker is
        /// running, because it writes worker-owned fields.
        /// </summary>
        public void Prime()
        {
            if (!Ok) return;
            // Synth voices are reset before the ring is cleared and the events preloaded, so no
            // notes from a previous play carry into the new start.
            _bank.ResetForNewPlay();
            _renderCursor = 0;
            _eventIndex = 0;
            _drained = false;
            _done = false;
            _ring.Reset();
            _bank.PreloadInitial(_events);
            // Tính lead silence từ UTC trigger
            _leadFramesRemaining = 0;
            if (_startAtUtc != DateTime.MinValue)
            {
                double wait = (_startAtUtc - DateTime.UtcNow).TotalMilliseconds;
                if (wait > 0)
                {
                    // Example: a start 250 ms away at 48000 Hz gives 12000 frames of silence ahead
                    // of the song.
                    long frames = (long)(wait / 1000.0 * _sr);
                    long capFrames = _sr * 5L;
                    _leadFramesRemaining = frames < capFrames ? frames : capFrames; // cap 5s
                }
            }
            _armed = true;
            // Silence is written on the calling thread, before the worker starts, so the callback
            // finds audio at once instead of hitting an underflow.
            PrimeLeadSilenceOnly(); // ghi im lặng đầu vào ring ngay, chưa render
            StartWorker();
        }

        // Ghi im lặng đầu vào ring trong phạm vi chỗ trống hiện có.
        private void PrimeLeadSilenceOnly()
        {
            int space = _ring.Space;
            while (space > 0 && _leadFramesRemaining > 0)
            {
                int chunk = (int)Math.Min(Math.Min(space, _leadFramesRemaining), MAX_CHUNK);
                Array.Clear(_scratchL, 0, chunk); Array.Clear(_scratchR, 0, chunk); _ring.WriteFromMono(_scratchL, _scratchR, chunk);
                _leadFramesRemaining -= chunk;
                space -= chunk;
            }
        }

        private void StartWorker()
        {
            // A second Prime does not start a second worker, because the worker-owned state is not
            // locked.
            if (_worker != null) return;
            _run = true;
            // Highest priority helps the pre-render stay ahead of the audio callback while the
            // device is being fed.
            _worker = new Thread(WorkerLoop) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "SfizzMidiWorker" };
            _worker.Start();
        }

        private void WorkerLoop()
        {
            // Render theo sample cursor của nguồn, lấp ring mỗi 4ms.
            int failStreak = 0;
            while (_run)
            {
                try { FillRing(); }
                catch (Exception ex)
                {
                    // Log 3 lỗi đầu, sau đó mỗi 200 lỗi.
                    failStreak++;
                    // Failures 1, 2, 3, 200, 400 and so on are logged, so an error that repeats
                    // every 4 ms does not flood the console.
                    if (failStreak <= 3 || failStreak % 200 == 0)
                        Console.WriteLine("[playSong] WORKER LỖI #" + failStreak + ": " + ex.GetType().Name + ": " + ex.Message);
                }
                Thread.Sleep(4);
            }
        }

        private void FillRing()
        {
            if (!_armed || _drained || !Ok) return;
            int space = _ring.Space;
            while (space > 0)
            {
                // Any lead silence Prime could not fit in the ring is written before rendering
                // begins, so the song keeps its delayed start.
                if (_leadFramesRemaining > 0)
                {
                    int chunk = (int)Math.Min(Math.Min(space, _leadFramesRemaining), MAX_CHUNK);
                    Array.Clear(_scratchL, 0, chunk); Array.Clear(_scratchR, 0, chunk); _ring.WriteFromMono(_scratchL, _scratchR, chunk);
                    _leadFramesRemaining -= chunk;
                    space -= chunk;
                    continue;
                }
                // Every event at or before the cursor is applied before the next block renders, so
                // it takes effect at the block's first frame.
                while (_eventIndex < _events.Length && _events[_eventIndex].Sample <= _renderCursor)
                {
                    Apply(_events[_eventIndex]);
                    _eventIndex++;
                }
                long toNext = _eventIndex < _events.Length ? _events[_eventIndex].Sample - _renderCursor : long.MaxValue;
                if (toNext <= 0) continue;
                // The block stops at the next event's sample, so events land exactly on their
                // sample. Example: 300 frames to the next event gives a 300-frame block even when
                // the ring has room for more.
                int frames = (int)Math.Min(Math.Min(space, toNext), MAX_CHUNK);
                if (frames <= 0) return;
                _bank.Render(_scratchL, _scratchR, frames);
                _ring.WriteFromMono(_scratchL, _scratchR, frames);
                _renderCursor += frames;
                space -= frames;
                if (_eventIndex >= _events.Length && _renderCursor >= _tailEndSample)
                {
                    _drained = true;
                    return;
                }
            }
        }

        private void Apply(StEvent e)
        {
            // Low nibble is the 0-based channel: status 0x99 gives kind 0x90 on channel 9.
            int kind = e.Status & 0xF0, ch = e.Status & 0x0F;
            // Bỏ note-on/off kênh 10 (GM drums, index 9); các message khác vẫn qua.
            if (_muteDrums && ch == 9 && (kind == 0x90 || kind == 0x80)) return;
            switch (kind)
            {
                case 0x90:
                    // By the MIDI convention, a note-on with velocity 0 is a note-off.
                    if (e.D2 == 0) _bank.NoteOff(ch, e.D1);
                    else
                    {
                        // Channel volume scales velocity, not amplitude. Example: velocity 100 at
                        // channel volume 50 gives 50; a result of 0 releases the note instead of
                        // playing it silently.
                        int vel = e.D2 * _chanVol[ch] / 100;
                        if (vel <= 0) _bank.NoteOff(ch, e.D1);
                        else { if (vel > 127) vel = 127; _bank.NoteOn(ch, e.D1, (byte)vel); }
                    }
                    break;
                case 0x80: _bank.NoteOff(ch, e.D1); break;
                case 0xB0: _bank.Cc(ch, e.D1, e.D2); break;
                case 0xC0: _bank.Program(ch, e.D1); break;
                // Rebuilds the 14-bit bend from two 7-bit bytes: D1 is the low 7 bits and D2 the
                // high 7.
                case 0xE0: _bank.PitchBend(ch, e.D1 | (e.D2 << 7)); break;
            }
        }

        // ---------------- ISampleProvider ----------------

        public int Read(float[] buffer, int offset, int count)
        {
            if (_done) return 0;
            // Buffers are interleaved stereo, so count is halved into frames.
            int frames = count / 2;
            float gain = _masterVol / 100f;
            // Rút từ ring — mẫu worker đã dựng sẵn, masterVol nhân tại đây.
            int got = _ring.ReadWithGain(buffer, offset, frames, gain);
            if (got < frames)
            {
                if (_drained && _ring.IsEmpty) // render xong + ring cạn = hết bài
                {
                    _done = true;
                    // The last partial read returns only the samples it got, so the caller sees
                    // the end of the stream.
                    return got > 0 ? got * 2 : 0;
                }
                else // ring chưa kịp lấp: điền im lặng
                {
                    int missing = frames - got;
                    _underflowFrames += missing;
                    _underflowEvents++;
                    if (_underflowEvents % 20 == 1)
                        Console.WriteLine("[playSong] UNDERFLOW #" + _underflowEvents + " thiếu " + missing
                            + " frame — trễ dồn ~" + (_underflowFrames * 1000L / _sr) + "ms");
                    // On underflow the missing tail is zeroed and the full count returned, so the
                    // output keeps playing and the song falls behind instead.
                    Array.Clear(buffer, offset + got * 2, missing * 2);
                    return count;
                }
            }
            return count;
        }

        public void Stop()
        {
            _armed = false;
            _run = false;
            Thread w = _worker;
            _worker = null;
            if (w != null) // chờ worker dừng hẳn, log mỗi giây
            {
                int waited = 0;
                // Join waits without a time limit. Each 100 ms pass only logs, once a second, and
                // then waits again.
                while (!w.Join(100))
                {
                    waited += 100;
                    if (waited % 1000 == 0) Console.WriteLine("[playSong] đang chờ worker dừng… " + waited + "ms");
                }
            }
            // Runs after the worker has exited, so it does not race the worker's Render calls on
            // the bank.
            if (_bank != null && _bank.Ok) _bank.AllNotesOff();
        }

        public void Dispose() { Stop(); }

        #region Bóc MIDI thành sự kiện theo sample (song-time)
        // PC/CC/bend đang có hiệu lực tại điểm bắt đầu được bắn lại tại s=0.
        // CC volume(7)/expression(11)/sustain(64)/sostenuto(66) không bắn lại.
        public static StEvent[] BuildEvents(IList midiData, int startIndex, int endIndex, double startTimeMs, int sampleRate)
        {
            ArrayList list = new ArrayList();

            // states ban đầu tại điểm seek = snapshot quét [0..startIndex).
            int[] pgm = new int[16];
            bool[] hasPgm = new bool[16];
            // -1 marks a controller never seen before the window, so only controllers that were
            // actually set get re-sent.
            int[,] cc = new int[16, 128];
            int[] bend = new int[16];
            bool[] hasBend = new bool[16];
            for (int c = 0; c < 16; c++)
                for (int n = 0; n < 128; n++) cc[c, n] = -1;

            // A startIndex past the end scans the whole list and then emits no playback events.
            int scanLimit = startIndex < midiData.Count ? startIndex : midiData.Count;
            for (int m = 0; m < scanLimit; m++)
            {
                MidiPlayList pl = (MidiPlayList)midiData[m];
                IList msgs = pl.messages;
                for (int mi = 0; mi < msgs.Count; mi++)
                {
                    var me = (NAudio.Midi.MidiEvent)msgs[mi];
                    int cmd = (int)me.CommandCode;
                    if (cmd < 0x80 || cmd >= 0xF0) continue;
                    int sm;
                    try { sm = me.GetAsShortMessage(); } catch { continue; }
                    int status = sm & 0xFF;
                    int kind = status & 0xF0;
                    int ch = status & 0x0F;
                    int d1 = (sm >> 8) & 0x7F;
                    int d2 = (sm >> 16) & 0x7F;
                    if (kind == 0xC0) { pgm[ch] = d1; hasPgm[ch] = true; }
                    else if (kind == 0xB0)
                    {
                        // These controllers are not carried across a seek.
                        if (d1 == 7 || d1 == 11 || d1 == 64 || d1 == 66) continue; // volume / expression / sustain / sostenuto
                        cc[ch, d1] = d2;
                    }
                    else if (kind == 0xA0) continue; // poly pressure — bỏ qua
                    else if (kind == 0xE0) { bend[ch] = sm; hasBend[ch] = true; }
                }
            }

            // Bắt đầu: PC/CC/bend đang có hiệu lực ngay tại bắt đầu cửa sổ (s=0).
            for (int ch = 0; ch < 16; ch++)
            {
                if (hasPgm[ch])
                {
                    StEvent e = new StEvent();
                    e.Sample = 0;
                    e.Status = (byte)(0xC0 | ch);
                    e.D1 = (byte)pgm[ch];
                    e.D2 = 0;
                    list.Add(e);
                }
                for (int n = 0; n < 128; n++)
                {
                    if (cc[ch, n] >= 0)
                    {
                        StEvent e = new StEvent();
                        e.Sample = 0;
                        e.Status = (byte)(0xB0 | ch);
                        e.D1 = (byte)n;
                        e.D2 = (byte)cc[ch, n];
                        list.Add(e);
                    }
                }
                if (hasBend[ch])
                {
                    int sm = bend[ch];
                    StEvent e = new StEvent();
                    e.Sample = 0;
                    e.Status = (byte)(0xE0 | ch);
                    e.D1 = (byte)((sm >> 8) & 0x7F);
                    e.D2 = (byte)((sm >> 16) & 0x7F);
                    list.Add(e);
                }
            }

            // Phát: từng message từ startIndex..endIndex, quy đổi thời gian sang sample.
            int k = startIndex;
            while (k <= endIndex && k < midiData.Count)
            {
                MidiPlayList pl = (MidiPlayList)midiData[k];
                double rel = pl.time - startTimeMs;
                if (rel < 0) rel = 0;
                // Example: an entry 1500 ms after startTimeMs at 44100 Hz lands at sample 66150.
                long sample = (long)(rel / 1000.0 * sampleRate);
                // Moving window events to at least sample 1 keeps the restored state at sample 0
                // ahead of any note at the very start.
                if (sample < 1) sample = 1; // sau các sự kiện trạng thái tại s=0
                IList msgs = pl.messages;
                for (int mi = 0; mi < msgs.Count; mi++)
                {
                    var me = (NAudio.Midi.MidiEvent)msgs[mi];
                    int cmd = (int)me.CommandCode;
                    if (cmd < 0x80 || cmd >= 0xF0) continue;
                    int sm;
                    try { sm = me.GetAsShortMessage(); } catch { continue; }
                    byte status = (byte)(sm & 0xFF);
                    int kind = status & 0xF0;
                    if (kind < 0x80 || kind > 0xE0) continue; // chỉ channel message
                    byte d1 = (byte)((sm >> 8) & 0xFF);
                    byte d2 = (byte)((sm >> 16) & 0xFF);
                    StEvent e = new StEvent();
                    e.Sample = sample;
                    e.Status = status;
                    e.D1 = d1;
                    e.D2 = d2;
                    list.Add(e);
                }
                k++;
            }

            StEvent[] arr = (StEvent[])list.ToArray(typeof(StEvent));
            // OrderBy is stable, so ties at the same sample are ordered by EventRank and then keep
            // their input order; a selector stays ahead of the message it selects for.
            return arr.OrderBy(e => e.Sample).ThenBy(EventRank).ToArray();
        }

        private static int EventRank(StEvent e)
        {
            int kind = e.Status & 0xF0;
            // Note-offs come first, so a note ending and restarting on the same sample is not cut
            // off by its own release.
            if (kind == 0x80 || (kind == 0x90 && e.D2 == 0)) return 0; // note-off trước
            if (kind == 0x90) return 2;                                 // note-on sau cùng
            return 1; // CC/PC/bend cùng sample trước note-on
        }

        #endregion
    }
}
