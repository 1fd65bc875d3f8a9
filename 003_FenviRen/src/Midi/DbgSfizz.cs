/*
 * Buffers timestamped debug lines in a concurrent queue so callers only pay for an enqueue, while
 * one background thread, started on the first Push, writes them to the logger once a second. Push
 * drops the line when more than MAX_QUEUED are pending, and the flusher writes at most 500 per
 * wake-up, so a large burst drains over several seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace FenviRen.Midi
{
    /// <summary>
    /// Async logger cho debug synth: enqueue từ audio thread, flush từ worker.
    /// </summary>
    public static class DbgSfizz
    {
        public static void Push(string line)
        {
            if (Interlocked.Read(ref _queued) > MAX_QUEUED) return;
            _q.Enqueue(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " tid=" + Thread.CurrentThread.ManagedThreadId + " " + line);
            Interlocked.Increment(ref _queued);
            EnsureFlusher();
        }

        private static void EnsureFlusher()
        {
            // CompareExchange moves _started from 0 to 1 exactly once, so only the first caller
            // creates the flusher thread.
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
            var w = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    string line;
                    int n = 0;
                    while (_q.TryDequeue(out line))
                    {
                        try { Log.LoggerManager.logInfo("[SfizzDbg] " + line); } catch { }
                        Interlocked.Decrement(ref _queued);
                        if (++n >= 500) break;
                    }
                }
            });
            w.IsBackground = true;
            w.Name = "SfizzDbgFlush";
            w.Start();
        }

        public static bool Verbose = false;

        private static readonly ConcurrentQueue<string> _q = new ConcurrentQueue<string>();
        private static int _started = 0;
        private const int MAX_QUEUED = 2000;
        private static long _queued = 0;
    }
}
