/*
 * Turns a parsed JSON list of stem records into local MP3 paths under Cache/{songId} in the root
 * folder, or the temp folder when the root is empty, downloading only what is not already cached.
 * Each record is validated into a StemItem whose file name joins instrument id, tempo and a hash
 * of last_modified. An existing valid file is kept, and a file with the same id and hash but
 * another tempo is renamed instead of fetched. Remaining items download on background threads, at
 * most three at once, each into a .tmp file that is checked before being moved into place. Items
 * carry their own Skipped and Error state, read after all workers are joined, and any error makes
 * the whole call throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace FenviRen.StemsPlayer
{
    public class StemsDownloader
    {
        private const int MaxConcurrent = 3;

        /// <summary>
        /// Compute PM Tempo directly from a cached stem filename.
        /// Filename format: {instrumentId}_{tempo}_{lastmod_hash}.(mp3|wav)
        /// </summary>
        public static double TempoFromPath(string path)
        {
            // Reads the second underscore-separated field, so "12_120_abcd1234.mp3" yields 120; a
            // missing, unparsable or non-positive field, or any exception, yields 0.
            try
            {
                string name = Path.GetFileNameWithoutExtension(path ?? "");
                string[] parts = name.Split('_');
                if (parts.Length >= 2)
                {
                    double tempo;
                    if (double.TryParse(parts[1], out tempo) && tempo > 0)
                        return tempo;
                }
            }
            catch { }
            return 0;
        }

        public static List<string> Download(
            List<Dictionary<string, object>> jsonArray,
            string songId,
            Action<string, int, double> onProgress = null,
            CancellationToken ct = default)
        {
            if (jsonArray == null || jsonArray.Count == 0)
                throw new ArgumentException("jsonArray is empty");
            if (string.IsNullOrEmpty(songId))
                throw new ArgumentException("songId is empty");

            // These settings are process-wide; the connection limit is raised to at least 10 so
            // the three parallel requests are not held back by a lower per-host limit.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            if (ServicePointManager.DefaultConnectionLimit < 10)
                ServicePointManager.DefaultConnectionLimit = 10;

            string rootPath = FileHelper.GetRootPath();
            if (string.IsNullOrEmpty(rootPath))
                rootPath = Path.GetTempPath();

            // Parse + validate items
            var items = new List<StemItem>();
            var errors = new List<string>();
            foreach (var d in jsonArray)
            {
                // Missing keys read as 0 or null and are rejected below, but a value
                // Convert.ToInt32 cannot convert throws out of Download.
                int instId = ToInt(d, "instrument_id");
                int tempo = ToInt(d, "tempo");
                string link = ToString(d, "link");
                string lastMod = ToString(d, "last_modified");
                // A bad record is logged and dropped rather than failing the call; only when no
                // record survives does the method throw.
                if (instId <= 0) { errors.Add("Invalid instrument_id: " + instId); continue; }
                if (tempo <= 0) { errors.Add("Invalid tempo for instrument " + instId); continue; }
                if (string.IsNullOrEmpty(link) || !link.StartsWith("http")) { errors.Add("Invalid link for instrument " + instId); continue; }
                if (string.IsNullOrEmpty(lastMod)) { errors.Add("Missing last_modified for instrument " + instId); continue; }

                items.Add(new StemItem
                {
                    Index = ToInt(d, "index"),
                    InstrumentId = instId,
                    Tempo = tempo,
                    InstrumentName = ToString(d, "instrument_name") ?? "Unknown",
                    LastModified = lastMod,
                    Link = link
                });
            }
            if (errors.Count > 0)
                Logger.Log("[StemsDownloader] Parse warnings: " + string.Join(", ", errors));

            if (items.Count == 0)
                throw new Exception("No valid items after parsing");

            // Sort by index ascending so panel order preserved regardless of parse order
            items = items.OrderBy(i => i.Index).ToList();

            string folder = Path.Combine(rootPath, "Cache", songId);
            EnsureFolder(folder);

            // Purge orphaned .tmp from previous interrupted download
            foreach (var stale in Directory.GetFiles(folder, "*.tmp"))
            {
                // Deletion failures are ignored, since a locked leftover only wastes space.
                try { File.Delete(stale); } catch { }
            }

            // Compute LocalPath for each item and decide skip / reuse
            foreach (var item in items)
            {
                // For instrument 12 at tempo 120 this gives "12_120_" plus the 8-hex-digit hash of
                // last_modified plus ".mp3", so a change of tempo or last_modified gives a new
                // name.
                item.LocalPath = LocalPathForItem(item, folder);

                // FileExistsAndValid also deletes a file under 4096 bytes, leaving that item to be
                // downloaded.
                if (FileExistsAndValid(item.LocalPath))
                {
                    item.Skipped = true;
                    Logger.Log("[StemsDownloader] Skip (up-to-date): " + item.InstrumentName + " -> " + Path.GetFileName(item.LocalPath));
                    continue;
                }

                // Reuse: same audio (last_modified hash match) but tempo changed
                // -> rename existing file instead of downloading again.
                if (ReuseSameAudio(item, folder))
                {
                    item.Skipped = true;
                    Logger.Log("[StemsDownloader] Reused (tempo changed, same audio): " + Path.GetFileName(item.LocalPath));
                }
            }

            int needDownload = items.Count(i => !i.Skipped);
            if (needDownload == 0)
            {
                Logger.Log("[StemsDownloader] All " + items.Count + " files up-to-date");
                // No item has an Error here, so every entry of the result is a real path.
                return BuildPaths(items);
            }

            Logger.Log("[StemsDownloader] Need to download " + needDownload + "/" + items.Count + " files");

            // Download parallel (max 3 concurrent)
            var sem = new SemaphoreSlim(MaxConcurrent, MaxConcurrent);
            var threads = new List<Thread>();
            foreach (var item in items.Where(i => !i.Skipped))
            {
                // Cancellation is only checked before starting an item; downloads already running
                // are not stopped.
                if (ct.IsCancellationRequested) break;
                // Clean up old versions of this instrument BEFORE download starts.
                DeleteOldVersions(item, folder);
                sem.Wait(ct);
                var captured = item;
                var t = new Thread(() =>
                {
                    try
                    {
                        DownloadItem(captured, folder, onProgress);
                    }
                    catch (Exception ex)
                    {
                        // DownloadItem catches its own exceptions, so this only records anything
                        // that escapes it.
                        captured.Error = ex;
                        try { FenviRen.Log.LoggerManager.logInfo("[StemsDownloader] thread crash: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace); } catch { }
                    }
                    finally
                    {
                        sem.Release();
                    }
                });
                t.IsBackground = true;
                t.Start();
                threads.Add(t);
            }
            // Joining every worker ensures all Error fields are final before they are read below.
            foreach (var t in threads) t.Join();

            // Check for failures
            var failed = items.Where(i => i.Error != null).ToList();
            if (failed.Count > 0)
            {
                string msg = string.Join(", ",
                    failed.Select(i => i.InstrumentName + ": " + i.Error.Message));
                Logger.Log("[StemsDownloader] Failed items: " + msg);
                throw new Exception("[StemsDownloader] Download failed: " + msg);
            }

            Logger.Log("[StemsDownloader] All done - " + items.Count + " paths");
            return BuildPaths(items);
        }

        // ---- Download single file -------------------------------------

        private static void DownloadItem(StemItem item, string folder, Action<string, int, double> onProgress)
        {
            Logger.Log("[StemsDownloader] Downloading: " + item.InstrumentName);
            // Writing to a .tmp name keeps a partial download from ever appearing under the final
            // name that later runs would accept as cached.
            string tmpPath = item.LocalPath + ".tmp";

            try
            {
                using (var wc = new WebClient())
                {
                    if (onProgress != null)
                        wc.DownloadProgressChanged += (s, e) =>
                            onProgress(item.InstrumentName, item.Index, e.ProgressPercentage / 100.0);

                    // Blocks this worker thread until the transfer ends; a failed transfer throws
                    // into the catch below.
                    wc.DownloadFileTaskAsync(item.Link, tmpPath).GetAwaiter().GetResult();
                }

                var fi = new FileInfo(tmpPath);
                // Same 4096-byte floor as FileExistsAndValid; a rejected file sets Error instead
                // of throwing, and Download treats both the same.
                if (fi.Length < 4096)
                {
                    item.Error = new Exception("Downloaded file too small: " + item.InstrumentName);
                    Logger.Log("[StemsDownloader] File too small: " + item.InstrumentName);
                    File.Delete(tmpPath);
                    return;
                }
                // Validate MP3: must start with ID3 tag (0x49 0x44 0x33) or MPEG frame sync
                if (!IsValidMp3(tmpPath))
                {
                    item.Error = new Exception("Invalid MP3: " + item.InstrumentName);
                    Logger.Log("[StemsDownloader] Invalid MP3: " + item.InstrumentName);
                    File.Delete(tmpPath);
                    return;
                }

                // Overwrite final path if exists, then rename tmp → final
                if (File.Exists(item.LocalPath))
                    File.Delete(item.LocalPath);
                File.Move(tmpPath, item.LocalPath);
                Logger.Log("[StemsDownloader] Done: " + Path.GetFileName(item.LocalPath) + " (" + fi.Length + " bytes)");
            }
            catch (Exception ex)
            {
                item.Error = ex;
                Logger.Log("[StemsDownloader] Error: " + item.InstrumentName + " -> " + ex.Message);
                if (File.Exists(tmpPath))
                {
                    try { File.Delete(tmpPath); } catch { }
                }
            }
        }

        // ---- Helpers -------------------------------------------------

        private static string LocalPathForItem(StemItem item, string folder)
        {
            // Only the hash of last_modified goes into the name, so the same audio keeps the same
            // suffix across tempo changes.
            string hash = HashString(item.LastModified);
            return Path.Combine(folder, item.InstrumentId + "_" + item.Tempo + "_" + hash + ".mp3");
        }

        private static bool FileExistsAndValid(string path)
        {
            if (!File.Exists(path)) return false;
            var fi = new FileInfo(path);
            if (fi.Length < 4096)
            {
                // delete broken file so it will be re-downloaded
                try { File.Delete(path); } catch { }
                return false;
            }
            return IsValidMp3(path);
        }

        private static bool IsValidMp3(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    // ID3v2 tag: "ID3" (0x49 0x44 0x33)
                    // MPEG frame sync: 0xFF followed by the top three bits set
                    byte[] header = new byte[10];
                    int read = fs.Read(header, 0, 10);
                    if (read < 3) return false;

                    // Check for ID3 tag
                    if (header[0] == 0x49 && header[1] == 0x44 && header[2] == 0x33)
                        return true;

                    // Check for MPEG frame sync: 11111111 111xxxxx
                    if (header[0] == 0xFF && (header[1] & 0xE0) == 0xE0)
                        return true;

                    // Unknown header - log for debugging
                    Logger.Log("[StemsDownloader] Unknown header: " + header[0].ToString("X2") + " " + header[1].ToString("X2") + " " + header[2].ToString("X2"));
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Look for an existing file in folder with same instrumentId AND same last_modified hash
        /// (but possibly a different tempo). If found, rename it to the expected item.LocalPath so
        /// the downloader skips the network request.
        /// Filename format: {instrumentId}_{tempo}_{lastmod_hash}.(mp3|wav)
        /// </summary>
        private static bool ReuseSameAudio(StemItem item, string folder)
        {
            string expectedName = Path.GetFileName(item.LocalPath);
            string expectedHash = HashString(item.LastModified);

            foreach (var file in Directory.GetFiles(folder, "*.mp3"))
            {
                string fileName = Path.GetFileName(file);
                string baseName = Path.GetFileNameWithoutExtension(fileName);
                string[] parts = baseName.Split('_');
                // Names with fewer than three fields do not follow the id_tempo_hash pattern and
                // are ignored.
                if (parts.Length < 3) continue;

                int instId;
                if (!int.TryParse(parts[0], out instId)) continue;
                if (instId != item.InstrumentId) continue;

                // Match hash by suffix (after last _)
                string fileHash = parts[parts.Length - 1];
                if (fileHash != expectedHash) continue;

                // Same hash, different filename (different tempo) -> rename
                if (fileName == expectedName) continue;

                try
                {
                    if (File.Exists(item.LocalPath)) File.Delete(item.LocalPath);
                    File.Move(file, item.LocalPath);
                }
                catch
                {
                    // On a failed rename the item falls back to a normal download.
                    return false;
                }

                // Also clean up old .wav converted from this instrument (stale too)
                foreach (var wav in Directory.GetFiles(folder, "*.wav"))
                {
                    string[] wp = Path.GetFileNameWithoutExtension(wav).Split('_');
                    int wid;
                    if (wp.Length >= 1 && int.TryParse(wp[0], out wid) && wid == item.InstrumentId)
                    {
                        try { File.Delete(wav); } catch { }
                    }
                }

                // Stops at the first matching file; any other copies are removed later by
                // DeleteOldVersions if a download follows.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delete old cached files for the same instrumentId but with different filename
        /// (e.g. tempo changed -> old file must be removed).
        /// </summary>
        private static void DeleteOldVersions(StemItem item, string folder)
        {
            string expectedName = Path.GetFileName(item.LocalPath);

            // Extensions are compared after ToLower, so ".MP3" and ".Wav" files are also cleaned.
            foreach (var file in Directory.GetFiles(folder))
            {
                string ext = Path.GetExtension(file).ToLower();
                if (ext != ".mp3" && ext != ".wav") continue;

                string fileName = Path.GetFileName(file);
                // Only match files for this instrument
                string[] parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
                int instId;
                // Files whose first field is not an integer, or is another instrument's id, are
                // left alone.
                if (!(parts.Length >= 1 && int.TryParse(parts[0], out instId)) || instId != item.InstrumentId)
                    continue;

                // Skip the file we're about to write
                if (fileName == expectedName) continue;

                try
                {
                    File.Delete(file);
                    Logger.Log("[StemsDownloader] Removed stale: " + fileName);
                }
                catch { }
            }
        }

        private static void EnsureFolder(string path)
        {
            if (Directory.Exists(path)) return;
            Directory.CreateDirectory(path);
            Logger.Log("[StemsDownloader] Created folder: " + path);
        }

        private static List<string> BuildPaths(List<StemItem> items)
        {
            var paths = new List<string>();
            // One entry per item in sorted order, with null where that item has an Error.
            foreach (var it in items)
                paths.Add(it.Error == null ? it.LocalPath : null);
            return paths;
        }

        private static string HashString(string str)
        {
            // Null or empty input gives "00000000".
            if (string.IsNullOrEmpty(str)) return "00000000";
            // Each step computes hash * 33 + c, wrapping within 32 unsigned bits, so the same text
            // always gives the same 8-digit name suffix.
            uint hash = 5381u;
            foreach (char c in str)
                hash = ((hash << 5) + hash) + c;
            // "x8" always gives exactly eight lowercase hex digits, so the Substring leaves the
            // value unchanged.
            return hash.ToString("x8").Substring(0, 8);
        }

        private static int ToInt(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) ? Convert.ToInt32(v) : 0;
        }
        private static string ToString(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing key and a null value both give null.
            return d.TryGetValue(k, out v) ? (v == null ? null : v.ToString()) : null;
        }
    }
}
