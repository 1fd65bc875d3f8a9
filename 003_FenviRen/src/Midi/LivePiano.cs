using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using FenviRen.Log;

namespace FenviRen.Midi
{
    /// <summary>
    /// ISampleProvider render piano từ file .sfz qua native sfizz (libsfizz).
    /// Output stereo float, nhân với FenviRenFlow.valueVolume.
    /// </summary>
    public sealed class LivePiano : ISampleProvider, IDisposable
    {
        // Singleton — 1 instance dùng chung.
        private static readonly Lazy<LivePiano> _inst = new Lazy<LivePiano>(() => new LivePiano());
        public static LivePiano Shared
        { get { return _inst.Value; } }

        // Toàn bộ access native + buffer đi qua cùng 1 lock (Read/render | NoteOn/Off | Init | Dispose).
        private readonly object _lock = new object();

        private const int MAX_BLOCK = 4096;    // cỡ 1 lần render (số frame); Read() chia nhỏ count thành các chunk ≤ MAX_BLOCK.
        private IntPtr _synth = IntPtr.Zero;   // sfizz_synth_t* (1 synth / LivePiano instance)
        private int _sr;
        private string _loadedPath;            // .sfz đang load (null = chưa load được)
        private float[] _tmpL, _tmpR;          // buffer planar float cho từng kênh (trong _lock)
        /// <summary>
        /// These handles pin the buffers so their addresses, passed to native code on every render,
        /// stay valid until Dispose frees them.
        /// </summary>
        private GCHandle _hL, _hR, _hPtrs;     // giữ GC pin buffer; _hPtrs = mảng ptr con [L,R] cho sfizz_render_block(num_channels)
        private IntPtr _chanPtrsAddr;          // địa chỉ mảng ptr con (stable, pinned)

        private LivePiano()
        {
        }

        public WaveFormat WaveFormat { get; private set; }
        public bool Ok { get; private set; }   // true khi native init + load .sfz OK

        /// <summary>Tạo synth (nếu chưa có) rồi nạp .sfz nếu khác file đang nạp. Trả về true khi đã có .sfz nạp thành công.</summary>
        public bool Init(string sfzPath, int sampleRate)
        {
            lock (_lock)
            {
                _sr = sampleRate;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);

                // Buffers and pins are made only once; a later Init with another sample rate
                // reuses them, since their size depends only on MAX_BLOCK.
                if (_tmpL == null)
                {
                    _tmpL = new float[MAX_BLOCK]; _tmpR = new float[MAX_BLOCK];
                    _hL = GCHandle.Alloc(_tmpL, GCHandleType.Pinned); _hR = GCHandle.Alloc(_tmpR, GCHandleType.Pinned);
                    // sfizz_render_block(num_channels=2) đọc mảng [ptr_L, ptr_R] → tạo mảng ptr con pinned.
                    _hPtrs = GCHandle.Alloc(new IntPtr[] { _hL.AddrOfPinnedObject(), _hR.AddrOfPinnedObject() }, GCHandleType.Pinned);
                    _chanPtrsAddr = _hPtrs.AddrOfPinnedObject();
                }

                // The synth is created once; a second Init gives an existing synth the new sample
                // rate.
                if (_synth == IntPtr.Zero)
                {
                    _synth = SfizzNative.sfizz_create_synth();
                    if (_synth == IntPtr.Zero) { Ok = false; return false; }
                    SfizzNative.sfizz_set_sample_rate(_synth, sampleRate);
                    SfizzNative.sfizz_set_samples_per_block(_synth, MAX_BLOCK);
                }
                else SfizzNative.sfizz_set_sample_rate(_synth, sampleRate);

                // Reloading is skipped for the same path; a failed load clears _loadedPath so the
                // next call with the same path tries again.
                if (_loadedPath != sfzPath)
                {
                    bool ok = SfizzNative.sfizz_load_file(_synth, sfzPath);
                    _loadedPath = ok ? sfzPath : null;
                }
                Ok = _loadedPath != null;
                return Ok;
            }
        }

        // ---- MIDI event: NoteOn/NoteOff/AllNotesOff nằm TRONG cùng _lock với Read → không đụng synth khi đang render.

        /// <summary>NoteOn note(0-127) vel(0-127; 0 = NoteOff) trên channel 0 (piano). Thread-safe.</summary>
        public void NoteOn(int note, int velocity)
        {
            // Velocity 0 is treated as a note release, matching the MIDI convention for NoteOn
            // with zero velocity.
            if (velocity <= 0) { NoteOff(note); return; }
            if (velocity > 127) velocity = 127;
            lock (_lock)
                if (_synth != IntPtr.Zero && _loadedPath != null) SfizzNative.sfizz_send_note_on(_synth, 0, note, velocity);
        }
        /// <summary>NoteOff note trên channel 0. Thread-safe.</summary>
        public void NoteOff(int note)
        {
            lock (_lock)
                if (_synth != IntPtr.Zero && _loadedPath != null) SfizzNative.sfizz_send_note_off(_synth, 0, note, 0);
        }
        /// <summary>Dừng tất cả note (CC 120 All Notes Off + CC 123 All Sounds Off) trên channel 0. Thread-safe.</summary>
        public void AllNotesOff()
        {
            // Unlike NoteOn and NoteOff, this does not require a loaded .sfz, only a created
            // synth.
            lock (_lock)
                if (_synth != IntPtr.Zero)
                {
                    SfizzNative.sfizz_send_cc(_synth, 0, 120, 0);
                    SfizzNative.sfizz_send_cc(_synth, 0, 123, 0);
                }
        }

        /// <summary>ISampleProvider.Read — interleaved float L,R. Render chạy trong cùng _lock với NoteOn/NoteOff;
        /// count được chia thành các chunk ≤ MAX_BLOCK.</summary>
        public int Read(float[] buffer, int offset, int count)
        {
            // count is a float count, not a frame count; with an odd count the last float is left
            // untouched, since frames rounds down (e.g. count 9 gives 4 frames, 8 floats written).
            int frames = count / 2; // NAudio buffer interleaved stereo [L,R,L,R...]
            // Volume is read once per Read call and clamped to 0..1, so a change takes effect on
            // the next buffer rather than mid-buffer.
            var vol = FenviRenFlow.valueVolume; if (vol < 0f) vol = 0f; else if (vol > 1f) vol = 1f;
            lock (_lock)
            {
                // Before a successful load the provider still returns the full count as silence,
                // so the mixer keeps this input instead of treating it as finished.
                if (_synth == IntPtr.Zero || _loadedPath == null) { Array.Clear(buffer, offset, count); return count; } // chưa có .sfz → im lặng
                int done = 0;
                while (done < frames)
                {
                    int chunk = Math.Min(MAX_BLOCK, frames - done);
                    // The render fills only _tmpL/_tmpR, which hold MAX_BLOCK floats each, so
                    // chunk must never exceed MAX_BLOCK; e.g. 10000 frames render as 4096 + 4096 +
                    // 1808.
                    SfizzNative.sfizz_render_block(_synth, _chanPtrsAddr, 2, chunk); // planar float [chan][frames] — native sfizz viết chunk float vào L và R
                    int op = offset + done * 2;                                      // offset trong mảng float interleaved stereo
                    for (int i = 0; i < chunk; i++) { buffer[op + i*2] = _tmpL[i]*vol; buffer[op + i*2 + 1] = _tmpR[i]*vol; }
                    done += chunk;
                }
            }
            // Always reports count, even when nothing was loaded, so the mixer never sees this
            // source end.
            return count;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Native errors during free are swallowed so the pinned handles below are still
                // released.
                if (_synth != IntPtr.Zero) { try { SfizzNative.sfizz_free(_synth); } catch { } _synth = IntPtr.Zero; }
                _loadedPath = null;
                // IsAllocated checks let Dispose run safely twice or before Init ever ran.
                if (_hPtrs.IsAllocated) _hPtrs.Free();
                if (_hL.IsAllocated) _hL.Free();
                if (_hR.IsAllocated) _hR.Free();
                // Without pins the buffers are dropped, so a later Init makes and pins new ones.
                _tmpL = _tmpR = null;
            }
        }
    }
}
