/*
 * Checks that the plug-in replaces the certificate it serves with one named in a manifest, which
 * it fetches from an HttpListener the test runs on loopback. The listener answers any path ending
 * in .pfx with the bytes of data/rotated.pfx and counts those downloads. It answers any other path
 * with the current manifest text, so each test sets manifest before it starts the plug-in. One
 * test gives the file's true SHA-256 and waits for its thumbprint to be served; the other gives a
 * wrong hash and expects the embedded certificate to stay.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace FenviRen.Tests
{
    /// <summary>Certificate rotation from a manifest served on loopback.</summary>
    public class CertificateTests : IDisposable
    {
        private const string Password = "CERT_PASSWORD_PLACEHOLDER";
        private readonly HttpListener server = new HttpListener();
        private readonly string baseUrl;
        private readonly byte[] rotated = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "rotated.pfx"));
        private string manifest;
        private int pfxDownloads;

        public CertificateTests()
        {
            // Port 0 makes the system pick a free loopback port; the probe is stopped so the
            // HttpListener can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server.Prefixes.Add(baseUrl);
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext ctx;
                    // Dispose stops the listener, which makes GetContext throw and ends this
                    // thread.
                    try { ctx = server.GetContext(); } catch (Exception) { return; }
                    bool pfx = ctx.Request.Url.AbsolutePath.EndsWith(".pfx");
                    if (pfx) Interlocked.Increment(ref pfxDownloads);
                    byte[] body = pfx ? rotated : System.Text.Encoding.UTF8.GetBytes(manifest);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { server.Stop(); }

        private string Manifest(string sha256)
        {
            return "{\"version\": \"2\", \"url\": \"" + baseUrl + "rotated.pfx\", \"sha256\": \"" + sha256 + "\"}";
        }

        private static string Served()
        {
            using (var c = new Client()) return c.ServerThumbprint;
        }

        [Fact]
        public void A_new_certificate_in_the_manifest_replaces_the_served_one()
        {
            string sha;
            // Lowercase hex, two characters per byte, 64 characters in all.
            using (var h = SHA256.Create()) sha = string.Concat(h.ComputeHash(rotated).Select(b => b.ToString("x2")));
            manifest = Manifest(sha);
            using (var plugin = new Plugin(baseUrl + "manifest.json").Start())
            {
                string expected = new X509Certificate2(rotated, Password).Thumbprint;
                // Connecting can fail while the certificate is being swapped, so a failure counts
                // as not yet and is retried.
                Plugin.Until(() => { try { return Served() == expected; } catch (Exception) { return false; } }, "the rotated certificate", 30);
                Assert.Equal("0.0.12.3", (string)plugin.Connect().Call(1)["data"]["pluginVersion"]);
            }
        }

        [Fact]
        public void A_certificate_whose_hash_does_not_match_is_left_out()
        {
            manifest = Manifest(new string('0', 64));
            using (var plugin = new Plugin(baseUrl + "manifest.json").Start())
            {
                Plugin.Until(() => plugin.LogText.Contains("SHA-256"), "the downloaded certificate to be checked");
                string embedded = new X509Certificate2(Path.Combine(Plugin.BinDir, "..", "003_FenviRen", "src", "Properties", "monster2026.pfx"), Password).Thumbprint;
                // The file is fetched exactly once and, after the hash mismatch, not again.
                Assert.Equal(1, pfxDownloads);
                Assert.Equal(embedded, Served());
            }
        }
    }
}
