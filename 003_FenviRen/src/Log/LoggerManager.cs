/*
 * Sends text lines through NLog to a single log file: config installs a file target covering Debug
 * through Fatal, and logInfo and logError both route to writeLog, which writes at Info level after
 * filtering out blank input.
 */
namespace FenviRen.Log
{
    using System;
    using NLog;
    using NLog.Config;
    using NLog.Targets;
    /// <summary>
    /// LoggerManager.
    /// </summary>
    public class LoggerManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static void config()
        {
            LoggingConfiguration config = new LoggingConfiguration();
            // Logs go to FenviRen\log.txt under the path from getUserPublicPath.
            FileTarget logfile = new FileTarget("logfile") { FileName = Utility.Utility.getUserPublicPath() + "\\FenviRen\\log.txt" };
            // The Debug to Fatal range includes Info, the only level writeLog uses.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile);
            // Assigning this replaces any configuration NLog held before.
            LogManager.Configuration = config;
        }

        public static void logInfo(string logString)
        {
            writeLog(logString, 0);
        }

        public static void logError(string logString)
        {
            writeLog(logString, 0);
        }

        private static void writeLog(string logString, int type)
        {
            if (null != logString && logString != "")
            {
                if (logString.Trim() != "")
                {
                    // Logging failures are swallowed, so callers never get an exception from here.
                    try
                    {
                        logger.Info(logString);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
