/*
 * Keeps a downloaded PFX certificate up to date in the user's local app-data folder. Start runs
 * once: it loads the saved version and ETag, queues an immediate manifest check, and sets a timer
 * that checks again every hour after a random 0–2 minute delay. A check sends a conditional GET,
 * and an unchanged manifest or the same version downloads nothing. A new version goes to
 * DownloadPfx, which checks the bytes, replaces current.pfx and saves the state; it raises
 * CertUpdated on the thread pool only when the new thumbprint differs from the one being served. A
 * semaphore keeps checks from overlapping.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using FenviRen.Log;

namespace FenviRen.Utility
{
    // Vòng đời PFX của plugin:
    //   - Poll manifest mỗi giờ; nếu version mới → tải PFX về user app-data, ghi đè file dùng.
    //   - Báo CertUpdated khi cert mới khác cert đang phục vụ.
    public class CertManager
    {
        /// <summary>
        /// Used for every PFX load in this class, both for downloaded files and for the thumbprint
        /// of the embedded certificate.
        /// </summary>
        public const string CertPassword = "CERT_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// FENVIREN_CERT_MANIFEST_URL points a run or a test at another manifest server.
        /// </summary>
        private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("FENVIREN_CERT_MANIFEST_URL") ?? "https://cert-manifest.example/cert/130717/manifest.json";
        private const int PollIntervalMs = 60 * 60 * 1000; // 1h
        private const int StartupJitterMaxMs = 2 * 60 * 1000; // 0–2 min
        private const int ImmediateDebounceMs = 30 * 1000;

        /// <summary>
        /// Single shared instance; its state, timer and event belong to the whole process.
        /// </summary>
        public static readonly CertManager Shared = new CertManager();

        private System.Threading.Timer _timer;
        /// <summary>
        /// Holds one slot; CheckManifest takes it with Wait(0) and returns at once when another
        /// check still holds it.
        /// </summary>
        private readonly SemaphoreSlim _single = new SemaphoreSlim(1, 1);
        private string _currentVersion;
        private string _currentETag;
        private readonly object _gate = new object();
        private DateTime _lastImmediate = DateTime.MinValue;
        /// <summary>
        /// Stays 0 until Start runs; Interlocked.Exchange sets it to 1, so later Start calls return
        /// immediately.
        /// </summary>
        private int _started = 0;

        public event Action CertUpdated;

        private string CertDir
        {
            get
            {
                // The path is rebuilt and the directory created on each access; a failure to
                // create it is ignored and shows up as failed reads or writes.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviRen", "cert");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }

        private string PfxPath => Path.Combine(CertDir, "current.pfx");
        private string StatePath => Path.Combine(CertDir, "cert-state.json");

        // Đường PFX đang dùng: file động hợp lệ, nếu không thì null.
        public string ActivePfxPath()
        {
            try
            {
                if (File.Exists(PfxPath))
                {
                    var bytes = File.ReadAllBytes(PfxPath);
                    // An empty file, a file that fails to import with CertPassword, or any read
                    // error gives null.
                    if (bytes.Length > 0 && PfxImportsOK(bytes)) return PfxPath;
                }
            }
            catch { }
            return null;
        }

        // Chạy 1 lần: check manifest ngay, rồi poll mỗi giờ (bắt đầu sau jitter).
        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) != 0) return;
            // OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            LoadState();
            ThreadPool.QueueUserWorkItem(_ => CheckManifest());
            int jitter = new Random().Next(0, StartupJitterMaxMs);
            // The queued check runs now; the timer's first check comes after the jitter, e.g.
            // 73000 ms, and then every 3600000 ms.
            _timer = new System.Threading.Timer(_ => CheckManifest(), null, jitter, PollIntervalMs);
        }

        // Check lại ngay, debounce 30s.
        public void TriggerImmediateCheck()
        {
            lock (_gate)
            {
                // _lastImmediate starts at DateTime.MinValue, so the first call always passes; a
                // call 10 s after an accepted one gives 10000 < 30000 and is dropped.
                if ((DateTime.UtcNow - _lastImmediate).TotalMilliseconds < ImmediateDebounceMs) return;
                _lastImmediate = DateTime.UtcNow;
            }
            ThreadPool.QueueUserWorkItem(_ => CheckManifest());
        }

        // ---------- state ----------

        private void LoadState()
        {
            try
            {
                if (File.Exists(StatePath))
                {
                    var st = JsonConvert.DeserializeObject<State>(File.ReadAllText(StatePath));
                    // A missing or unreadable state file leaves version and ETag null, so the
                    // first request has no If-None-Match and any manifest version counts as new.
                    if (st != null) { _currentVersion = st.Version; _currentETag = st.ETag; }
                }
            }
            catch { }
        }

        private void SaveState()
        {
            // Write errors are ignored, so the in-memory version and ETag stay current even if the
            // file is not updated.
            try { File.WriteAllText(StatePath, JsonConvert.SerializeObject(new State() { Version = _currentVersion, ETag = _currentETag })); }
            catch { }
        }

        // ---------- check ----------

        private void CheckManifest()
        {
            if (!_single.Wait(0)) return; // lần trước còn chạy
            try
            {
                Manifest m;
                string etag;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(ManifestUrl);
                    req.Method = "GET";
                    req.Timeout = 20000;
                    req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    // A stored ETag makes the request conditional, which lets the server answer
                    // 304.
                    if (!string.IsNullOrEmpty(_currentETag)) req.Headers["If-None-Match"] = _currentETag;
                    HttpWebResponse resp;
                    try { resp = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException we)
                    {
                        var hr = we.Response as HttpWebResponse;
                        // HttpWebRequest throws for 304 as it does for error statuses, so an
                        // unchanged manifest arrives here and ends the check without a log line.
                        if (hr != null && hr.StatusCode == HttpStatusCode.NotModified) { hr.Close(); return; }
                        Log("manifest fetch error: " + we.Message); if (hr != null) hr.Close(); return;
                    }
                    using (resp)
                    {
                        if (resp.StatusCode != HttpStatusCode.OK) { Log("manifest HTTP " + (int)resp.StatusCode); return; }
                        etag = resp.Headers["ETag"];
                        string json;
                        using (var sr = new StreamReader(resp.GetResponseStream())) json = sr.ReadToEnd();
                        m = JsonConvert.DeserializeObject<Manifest>(json);
                        if (m == null || string.IsNullOrEmpty(m.Version) || string.IsNullOrEmpty(m.Url))
                        { Log("manifest thiếu version/url"); return; }
                        // Same version: only the ETag is refreshed and saved, and nothing is
                        // downloaded.
                        if (m.Version == _currentVersion) { _currentETag = etag; SaveState(); return; }

                        Log("version mới " + m.Version + " → tải PFX");
                        DownloadPfx(m, etag);
                    }
                }
                catch (Exception ex) { Log("check error: " + ex.Message); }
            }
            finally { _single.Release(); }
        }

        private void DownloadPfx(Manifest m, string etag)
        {
            byte[] data;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(m.Url);
                req.Method = "GET";
                req.Timeout = 60000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var ms = new MemoryStream())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) { Log("tải PFX HTTP " + (int)resp.StatusCode); return; }
                    resp.GetResponseStream().CopyTo(ms);
                    data = ms.ToArray();
                }
            }
            catch (Exception ex) { Log("tải PFX fail: " + ex.Message); return; }

            if (data == null || data.Length == 0) { Log("PFX rỗng"); return; }
            // The hash check runs only when the manifest gives sha256; the lowercase hex from
            // Sha256Hex is compared ignoring case, so an uppercase digest also matches.
            if (!string.IsNullOrEmpty(m.Sha256) && !Sha256Hex(data).Equals(m.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            { Log("PFX SHA-256 KHÔNG khớp → bỏ"); return; }
            if (!PfxImportsOK(data)) { Log("PFX import FAIL (định dạng/password) → bỏ"); return; }
            // Hạn hiệu lực: cảnh báo nếu NotAfter < now.
            try
            {
                var probe = new X509Certificate2(data, CertPassword);
                // An expired certificate is logged as a warning but still installed.
                if (probe.NotAfter.ToUniversalTime() < DateTime.UtcNow) Log("CẢNH BÁO: PFX mới ĐÃ hết hạn (vẫn áp)");
            }
            catch { }

            string newFp = CertThumbprintOfPfx(data);
            string currentFp = EffectiveCurrentFingerprint();
            // If either thumbprint is null, the two count as different and the event is raised.
            bool sameAsServing = !string.IsNullOrEmpty(newFp) && !string.IsNullOrEmpty(currentFp) && newFp.Equals(currentFp, StringComparison.OrdinalIgnoreCase);

            try
            {
                // The bytes are written to a temp file in the same folder first; File.Replace
                // swaps it over an existing current.pfx, and File.Move is used when there is none.
                string tmp = Path.Combine(CertDir, "dl-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(tmp, data);
                if (File.Exists(PfxPath)) File.Replace(tmp, PfxPath, null);
                else File.Move(tmp, PfxPath);
            }
            catch (Exception ex) { Log("ghi PFX fail: " + ex.Message); return; }

            // State is saved only after the file is in place, so a failed write keeps the old
            // version and the next poll downloads again.
            _currentVersion = m.Version; _currentETag = etag; SaveState();

            if (sameAsServing)
            {
                Log("version " + m.Version + ": cert TRÙNG cert đang phục vụ → chỉ lưu, KHÔNG rebuild (web không rớt)");
            }
            else
            {
                Log("version " + m.Version + ": cert KHÁC → áp + báo Program rebuild WSS");
                // The handler is copied to a local before the null check and invoked on the thread
                // pool; its exceptions are logged, not thrown into the check.
                var h = CertUpdated;
                if (h != null) ThreadPool.QueueUserWorkItem(_ => { try { h(); } catch (Exception ex) { Log("CertUpdated handler error: " + ex.Message); } });
            }
        }

        private static bool PfxImportsOK(byte[] d)
        {
            try
            {
                var c = new X509Certificate2(d, CertPassword);
                // A failed load throws and returns false, and a zero handle also counts as
                // failure.
                return c != null && c.Handle != IntPtr.Zero;
            }
            catch { return false; }
        }

        private static string CertThumbprintOfPfx(byte[] d)
        {
            try
            {
                var c = new X509Certificate2(d, CertPassword);
                return c.Thumbprint;
            }
            catch { return null; }
        }

        // Thumbprint cert đang dùng: app-data current.pfx nếu hợp lệ, nếu không thì cert embedded.
        private string EffectiveCurrentFingerprint()
        {
            try
            {
                if (File.Exists(PfxPath))
                {
                    var b = File.ReadAllBytes(PfxPath);
                    if (b.Length > 0 && PfxImportsOK(b)) return CertThumbprintOfPfx(b);
                }
            }
            catch { }
            // Falls back to the embedded certificate resource when current.pfx is absent or does
            // not import.
            try { return CertThumbprintOfPfx(FenviRen.Properties.Resources.monster2026); } catch { return null; }
        }

        private static string Sha256Hex(byte[] d)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(d);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Prefixes every message and swallows logging errors, so logging never breaks a check.
        /// </summary>
        private static void Log(string msg) { try { LoggerManager.logInfo("[CertManager] " + msg); } catch { } }

        private class Manifest
        {
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("url")] public string Url { get; set; }
            [JsonProperty("sha256")] public string Sha256 { get; set; }
        }

        /// <summary>
        /// Shape of cert-state.json, which holds the last applied version and ETag.
        /// </summary>
        private class State
        {
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("etag")] public string ETag { get; set; }
        }
    }
}
