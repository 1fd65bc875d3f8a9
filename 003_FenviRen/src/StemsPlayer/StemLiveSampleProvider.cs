using NAudio.Wave;
using SoundTouch;

namespace FenviRen.StemsPlayer {
	/// <summary>
	/// Single-producer/single-consumer ring buffer for handoff between
	/// the audio thread (WaveOutEvent callback) and the SoundTouch pump thread.
	/// Producer is the pump; consumer is the audio thread reading from NAudio.
	/// Volatile read/write on _write/_read gives lock-free SPSC.
	/// </summary>
	internal sealed class LiveRing {
		readonly float[] _buf;
		readonly int _capFrames;
		readonly int _ch;
		long _write;   // monotonic frame counter (consumer reads, producer writes)
		long _read;    // monotonic frame counter (producer reads, consumer writes)

		public LiveRing(int capFrames, int channels) {
			_capFrames = capFrames;
			_ch = channels;
			_buf = new float[capFrames * channels];
		}

		public int CapFrames => _capFrames;
		public int Space {
			get {
				long w = System.Threading.Volatile.Read(ref _write);
				long r = System.Threading.Volatile.Read(ref _read);
				// Free frames are capacity minus unread frames; write never runs more than
				// capacity ahead of read.
				return _capFrames - (int)(w - r);
			}
		}
		public bool IsEmpty =>
			System.Threading.Volatile.Read(ref _write) == System.Threading.Volatile.Read(ref _read);

		public void Reset() {
			System.Threading.Volatile.Write(ref _write, 0);
			System.Threading.Volatile.Write(ref _read, 0);
		}

		public void Write(float[] src, int frames) {
			long w = System.Threading.Volatile.Read(ref _write);
			// Counters only grow, so the slot index is the counter modulo capacity.
			int writeIdx = (int)(w % _capFrames);
			// A write that crosses the buffer end is split into two copies, the second starting at
			// slot 0.
			int firstRun = System.Math.Min(frames, _capFrames - writeIdx);
			System.Array.Copy(src, 0, _buf, writeIdx * _ch, firstRun * _ch);
			if (frames > firstRun) {
				System.Array.Copy(src, firstRun * _ch, _buf, 0, (frames - firstRun) * _ch);
			}
			// Publish the new write counter only after the data is copied, so the consumer never
			// sees unfilled frames.
			System.Threading.Volatile.Write(ref _write, w + frames);
		}

		/// <summary>Read up to `frames` frames into dst, applying gain. Returns frames written.</summary>
		public int ReadWithGain(float[] dst, int dstSampleOffset, int frames, float gain) {
			long r = System.Threading.Volatile.Read(ref _read);
			long w = System.Threading.Volatile.Read(ref _write);
			// Never read more than the producer has published.
			int available = (int)System.Math.Min(frames, w - r);
			int consumed = 0;
			while (consumed < available) {
				int readIdx = (int)(r % _capFrames);
				int chunkFrames = System.Math.Min(available - consumed, _capFrames - readIdx);
				int srcBase = readIdx * _ch;
				int dstBase = dstSampleOffset + consumed * _ch;
				int n = chunkFrames * _ch;
				for (int i = 0; i < n; i++) {
					dst[dstBase + i] = _buf[srcBase + i] * gain;
				}
				r += chunkFrames;
				consumed += chunkFrames;
			}
			// Publishing the read counter hands the consumed slots back to the producer.
			System.Threading.Volatile.Write(ref _read, r);
			return consumed;
		}
	}

	/// <summary>
	/// Live SoundTouch tempo source. Pumps StemTrack samples through SoundTouch
	/// on a pump thread; the audio thread reads pre-processed PCM from a ring buffer.
	/// </summary>
	internal sealed class StemLiveSampleProvider : ISampleProvider {
		readonly StemTrack _t;
		readonly StemsPlayer _player;
		readonly System.Action _onDone;
		readonly int _ch;
		readonly int _srcRate;
		readonly float[] _raw;
		readonly int _srcFrames;
		readonly SoundTouchProcessor _st;
		readonly LiveRing _ring;
		readonly float[] _inChunk;   // interleaved source frames going into ST
		readonly float[] _outChunk;  // interleaved processed frames from ST

		int _readCursor;            // source frame index to feed next
		int _endFrame;              // source frame index where we stop feeding (exclusive)
		volatile bool _sourceDrained;  // ST has been flushed; no more input
		volatile bool _armed;          // false after Release()
		bool _done;                    // consumer-side: EOS already emitted

		public WaveFormat WaveFormat { get; }

		public StemLiveSampleProvider(StemTrack t, float rate, double startSec, double endSec,
									  StemsPlayer player, System.Action onDone) {
			_t = t;
			_player = player;
			_onDone = onDone;
			_ch = t.Channels;
			_srcRate = t.SampleRate;
			_raw = t.Buffer;
			_srcFrames = _raw.Length / _ch;

			WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_srcRate, _ch);

			// Times are multiplied by rate before converting to source frames, e.g. 10 s at rate
			// 0.5 and 44100 Hz starts at frame 220500.
			int startFrame = (int)((startSec * rate) * _srcRate);
			int endFrame = endSec > 0.001 ? (int)((endSec * rate) * _srcRate) : _srcFrames;
			if (startFrame < 0) startFrame = 0;
			if (startFrame > _srcFrames) startFrame = _srcFrames;
			if (endFrame > _srcFrames) endFrame = _srcFrames;
			// An end before the start falls back to playing to the end of the source.
			if (endFrame < startFrame) endFrame = _srcFrames;
			_readCursor = startFrame;
			_endFrame = endFrame;
			// An empty section has nothing to feed, so the stream ends at once.
			_sourceDrained = startFrame >= endFrame;

			_st = new SoundTouchProcessor {
				SampleRate = _srcRate,
				Channels = _ch,
				Tempo = rate,
				Pitch = 1.0,
			};
			// Quick seek off
			_st.SetSetting(SettingId.UseQuickSeek, 0);

			// Ring holds ~300 ms of frames
			int ringCap = (int)(_srcRate * 0.3);
			_ring = new LiveRing(ringCap, _ch);

			_inChunk = new float[1024 * _ch];
			_outChunk = new float[8192 * _ch];
			_armed = true;
		}

		/// <summary>Push up to ring-space frames of processed audio into the ring.</summary>
		public void FillRing() {
			if (!_armed) return;
			int spaceFrames = _ring.Space;
			while (spaceFrames > 0) {
				// Each batch is bounded by the output scratch size and by ring space, so Write
				// never overruns the ring.
				int maxBatch = System.Math.Min(_outChunk.Length / _ch, spaceFrames);
				System.Span<float> outSpan = _outChunk;
				int got = _st.ReceiveSamples(outSpan, maxBatch);
				// Drain processed output before feeding more input, so SoundTouch's internal
				// backlog stays small.
				if (got > 0) {
					_ring.Write(_outChunk, got);
					spaceFrames -= got;
					continue;
				}
				if (_readCursor < _endFrame && !_sourceDrained) {
					int feedFrames = System.Math.Min(1024, _endFrame - _readCursor);
					System.Array.Copy(_raw, _readCursor * _ch, _inChunk, 0, feedFrames * _ch);
					System.ReadOnlySpan<float> inSpan = _inChunk;
					_st.PutSamples(inSpan, feedFrames);
					_readCursor += feedFrames;
					// Flushing after the last input pushes out the samples SoundTouch still holds;
					// without it the tail would be lost.
					if (_readCursor >= _endFrame) {
						_st.Flush();
						_sourceDrained = true;
					}
					continue;
				}
				break; // drained and ST FIFO empty
			}
		}

		/// <summary>
		/// Pre-fill the ring so the first Read has audio.
		/// </summary>
		public void PrimeRing() {
			FillRing();
		}

		/// <summary>Stop further work; safe to call from any thread.</summary>
		public void Release() {
			_armed = false;
		}

		public int Read(float[] buffer, int offset, int count) {
			if (_done) return 0;

			// Work in whole frames; a count not divisible by the channel count drops the partial
			// frame.
			int wantFrames = count / _ch;
			float totalGain = _t.Volume * _player.MasterVolume;
			int got = _ring.ReadWithGain(buffer, offset, wantFrames, totalGain);

			if (got < wantFrames) {
				// End of stream only when input is flushed and every processed frame has been
				// read.
				if (_sourceDrained && _ring.IsEmpty) {
					if (!_done) {
						_done = true;
						_onDone?.Invoke();
					}
					// The last partial buffer is returned short; 0 signals end to NAudio.
					return got > 0 ? got * _ch : 0;
				}
				// Underrun while source still streaming: zero the tail and return full count
				int remainFrames = wantFrames - got;
				System.Array.Clear(buffer, offset + got * _ch, remainFrames * _ch);
				return count;
			}
			return count;
		}
	}
}
