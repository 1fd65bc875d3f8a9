using NAudio.Wave;

namespace FenviRen.StemsPlayer {
	/// <summary>
	/// Reads PCM from an in-memory StemTrack. Volume is applied on each read.
	/// Position is stored in source-sample units (NOT frames).
	/// </summary>
	internal class StemSampleProvider : ISampleProvider {
		readonly StemTrack _t;
		readonly double _endSec;     // 0 = play to buffer end
		readonly StemsPlayer _player;
		readonly System.Action _onDone;
		bool _done;

		public WaveFormat WaveFormat { get; }

		public StemSampleProvider(StemTrack t, double endSec, StemsPlayer player, System.Action onDone) {
			_t = t;
			_endSec = endSec;
			_player = player;
			_onDone = onDone;
			WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(t.SampleRate, t.Channels);
		}

		public int Read(float[] buffer, int offset, int count) {
			if (_done) return 0;

			// End is computed in interleaved samples to match PlayPosition, e.g. endSec 2.0 at
			// 44100 Hz stereo gives 176400.
			long endSamples = _endSec > 0
				? (long)(_endSec * _t.SampleRate) * _t.Channels
				: _t.Buffer.Length;
			// Clamp so an end time past the data never indexes beyond the buffer.
			endSamples = System.Math.Min(endSamples, _t.Buffer.Length);

			// PlayPosition is shared state on the track, so the read and advance happen under the
			// track lock.
			lock (_t) {
				long remaining = endSamples - _t.PlayPosition;
				if (remaining <= 0) {
					// Raise the done callback once; later calls return 0 without invoking it
					// again.
					if (!_done) {
						_done = true;
						_onDone?.Invoke();
					}
					return 0;
				}
				int n = (int)System.Math.Min(count, remaining);
				float totalGain = _t.Volume * _player.MasterVolume;
				for (int i = 0; i < n; i++)
					buffer[offset + i] = _t.Buffer[_t.PlayPosition + i] * totalGain;
				_t.PlayPosition += n;
				return n;
			}
		}
	}
}
