// CountOffPcmCache.cs — in-RAM decoded-PCM cache cho bộ "Số đếm nhịp" (count-off),
// key theo index.

using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using FenviRen.Log;

namespace FenviRen.Utility
{
    /// <summary>
    /// Static cache shared by all callers; every access to the dictionary goes through _lock.
    /// </summary>
    public static class CountOffPcmCache
    {
        private static Dictionary<int, CachedSound> _cache = new Dictionary<int, CachedSound>();
        private static readonly object _lock = new object();

        /// <summary>
        /// Load file → decode to PCM float[] → cache.
        /// Throws nothing (errors are logged).
        /// </summary>
        public static void Load(int index, string filePath)
        {
            // An index that is already cached is never reloaded, even with a different filePath;
            // decoding happens outside the lock, which is taken only for the check and the store.
            lock (_lock) { if (_cache.ContainsKey(index)) return; }
            try
            {
                using (var reader = new NAudio.Wave.AudioFileReader(filePath))
                {
                    // AudioFileReader gives 32-bit float samples and Length is in bytes, so
                    // dividing by 4 pre-sizes the list: 1,764,000 bytes leaves room for 441,000
                    // floats.
                    var buffer = new List<float>((int)(reader.Length / 4));
                    // The read block holds one second of interleaved samples, e.g. 44100 Hz × 2
                    // channels = 88,200 floats.
                    float[] temp = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
                    int n;
                    while ((n = reader.Read(temp, 0, temp.Length)) > 0)
                    {
                        // Only the n samples actually read are copied, so a short last block adds
                        // no stale values.
                        for (int i = 0; i < n; i++) buffer.Add(temp[i]);
                    }
                    var cached = new CachedSound
                    {
                        AudioData = buffer.ToArray(),
                        WaveFormat = reader.WaveFormat
                    };
                    lock (_lock) { _cache[index] = cached; }
                    LoggerManager.logInfo(string.Format(
                        "[CountOffPcm] Cached idx={0} {1} ({2}Hz {3}ch {4} samples)",
                        index, Path.GetFileName(filePath),
                        cached.WaveFormat.SampleRate,
                        cached.WaveFormat.Channels,
                        cached.AudioData.Length));
                }
            }
            catch (Exception ex)
            {
                // Nothing is cached on failure, so a later Load for the same index tries again.
                LoggerManager.logError("[CountOffPcm] Load failed idx=" + index + " path=" + filePath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for an index that was never loaded or whose load failed.
        /// </summary>
        public static CachedSound Get(int index)
        {
            lock (_lock)
            {
                CachedSound cached;
                _cache.TryGetValue(index, out cached);
                return cached;
            }
        }

        public static bool HasIndex(int index)
        {
            lock (_lock) { return _cache.ContainsKey(index); }
        }

        /// <summary>Evict all.</summary>
        public static void Clear()
        {
            lock (_lock) { _cache.Clear(); }
        }
    }
}
