// CrashLogger — install global handler cho AppDomain.UnhandledException +
// TaskScheduler.UnobservedTaskException.
//
// Chỉ ghi vào LoggerManager; không send qua mạng.
// Format: type + message + stacktrace đầy đủ (qua inner chain).
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenviRen.Log;

namespace FenviRen.Utility
{
    /// <summary>
    /// Logs crashes from unhandled exceptions on any thread and from faulted tasks whose exceptions
    /// were never observed.
    /// </summary>
    public static class CrashLogger
    {
        private static int _installed = 0;

        // Install handler 1 lần.
        // Re-entry safe (Interlocked exchange — ai gọi nhiều lần chỉ install 1).
        public static void Install()
        {
            // The first caller swaps 0 to 1 and installs; every later call sees 1 and returns, so
            // the handlers are never attached twice.
            if (Interlocked.Exchange(ref _installed, 1) != 0) return;

            AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
            TaskScheduler.UnobservedTaskException += OnUnobservedTask;
            try { LoggerManager.logInfo("[CrashLogger] installed"); } catch { }
        }

        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = e.ExceptionObject as Exception;
                // ExceptionObject may not be an Exception, so the cast can give null; Describe
                // then falls back to raw.ToString().
                string body = "[CRASH] AppDomain.UnhandledException terminating=" + e.IsTerminating + " thread=" + ThreadInfo() + Environment.NewLine + Describe(ex, e.ExceptionObject);
                LoggerManager.logInfo(body);
            }
            catch { /* nuốt — log fail không thể crash handler */ }
        }

        private static void OnUnobservedTask(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                LoggerManager.logInfo("[CRASH] UnobservedTaskException thread=" + ThreadInfo() + Environment.NewLine + Describe(e.Exception, e.Exception));
                // Marking the exception observed stops the runtime's unobserved-exception policy
                // from acting on it after it has been logged.
                e.SetObserved(); // ngăn re-throw; ta đã log đủ
            }
            catch { }
        }

        private static string ThreadInfo()
        {
            try
            {
                var t = Thread.CurrentThread;
                // An unnamed thread logs with an empty name, e.g. #7 ''.
                return "#" + t.ManagedThreadId + " '" + t.Name + "'";
            }
            catch { return "?"; }
        }

        private static string Describe(Exception ex, object raw)
        {
            if (ex == null) return "Non-Exception object: " + (raw == null ? "null" : raw.ToString());
            StringBuilder sb = new StringBuilder();
            AggregateException agg = ex as AggregateException;
            if (agg != null)
            {
                // Flatten unwraps nested AggregateExceptions, so each leaf exception is written
                // with its own inner chain.
                var flat = agg.Flatten();
                sb.AppendLine("AggregateException (" + flat.InnerExceptions.Count + " inner):");
                foreach (var inner in flat.InnerExceptions) AppendOne(sb, inner);
            }
            else AppendOne(sb, ex);
            return sb.ToString();
        }

        private static void AppendOne(StringBuilder sb, Exception ex)
        {
            int depth = 0;
            // The inner chain is followed for at most 8 levels: a chain of 10 exceptions logs the
            // first 8.
            while (ex != null && depth < 8)
            {
                sb.AppendLine((depth == 0 ? "" : "  -> inner: ") + ex.GetType().FullName + ": " + ex.Message);
                // An exception that was never thrown has a null StackTrace, which is written as
                // (no stack).
                sb.AppendLine(ex.StackTrace ?? "(no stack)");
                ex = ex.InnerException;
                depth++;
            }
        }
    }
}
