/*
 * Builds the plugin's cache root by adding a FenviRen folder to the public path from
 * Utility.getUserPublicPath, and writes log lines to the console. StemItem is a mutable record for
 * one stem: its index, instrument, tempo, link, local path, skip flag and any captured error.
 */
using System;
using System.IO;

namespace FenviRen.StemsPlayer
{
    /// <summary>
    /// プラグインのキャッシュルート（%PUBLIC%\FenviRen）を返すヘルパー。
    /// </summary>
    public static class FileHelper
    {
        public static string GetRootPath()
        {
            return Path.Combine(FenviRen.Utility.Utility.getUserPublicPath(), "FenviRen");
        }
    }

    public static class Logger
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// ステム 1 件分の DTO
    /// </summary>
    internal class StemItem
    {
        public int Index { get; set; }
        public int InstrumentId { get; set; }
        public int Tempo { get; set; }
        public string InstrumentName { get; set; }
        public string LastModified { get; set; }
        public string Link { get; set; }
        public string LocalPath { get; set; }
        public bool Skipped { get; set; }
        public Exception Error { get; set; }
    }
}
