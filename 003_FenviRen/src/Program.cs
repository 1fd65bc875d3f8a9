/*
 * Main starts logging and crash logging, then notes the start time and whether the page launched
 * the plug-in. It then creates the database folder and tables, and starts MIDI input monitoring,
 * the audio diagnostic and the latency measurement. Next it opens the secure WebSocket server on
 * the loopback address, which hands every connection to FenviRenFlow. StartServer runs once at
 * startup and again on every CertUpdated event, and each run replaces the running server with one
 * that uses the current certificate. The main thread then sleeps forever, which keeps the process
 * alive.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using WebSocketSharp.Server;
using FenviRen.DB;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Utility;

namespace FenviRen
{
    internal class Program
    {
        /// <summary>
        /// The page reaches the plug-in at wss://127.0.0.1:47531/ (or wss://localhost:47531/).
        /// </summary>
        public const int Port = 47531;

        /// <summary>
        /// The page that asked for wait mode (48) or single-connection device setting (53); its
        /// keys are sent to it.
        /// </summary>
        public static WebSocketBehavior clientConnection;

        private static WebSocketServer server;
        /// <summary>
        /// StartServer is called from Main and from every CertUpdated event, so this lock makes
        /// each stop-and-replace of the server one step that cannot interleave with another.
        /// </summary>
        private static readonly object serverLock = new object();

        private static void Main(string[] args)
        {
            LoggerManager.config();
            CrashLogger.Install();
            FenviRenFlow.startTimeStamp = (int)Utility.Utility.getTimeStamp();
            // The launcher passes this on only when the page opened the plug-in through its link.
            FenviRenFlow.isBrowserCall = args.Length > 0 && args[0] == "pianoapp:68";
            LoggerManager.logInfo("FenviRen plug-in starting, browser call=" + FenviRenFlow.isBrowserCall);

            Directory.CreateDirectory(Path.Combine(Utility.Utility.getUserPublicPath(), "FenviRen", "db"));
            Utility.Utility.checkCacheFolder();
            var db = DBConnection.Instance;
            db.CreateTable<User>();
            db.CreateTable<Device>();
            db.CreateTable<Song>();
            db.CreateTable<Exersise>();
            db.CreateTable<Installation>();
            db.CreateTable<PracticeMinutes>();

            MidiMonitoring.StartListenMidiDeviceInput();
            AudioDiagnostic.Run();
            MidiLatencyAnalyzer.Measure();

            // The direct call comes before the subscription, so the server listens at startup even
            // if no certificate update is ever raised.
            StartServer();
            // Subscribing before CertManager.Start means an update raised while it starts still
            // restarts the server.
            CertManager.Shared.CertUpdated += StartServer;
            CertManager.Shared.Start();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>(Re)starts the secure WebSocket server with the current certificate.</summary>
        private static void StartServer()
        {
            lock (serverLock)
            {
                string pfx = CertManager.Shared.ActivePfxPath();
                // With no active PFX on disk, the server falls back to the embedded monster2026
                // certificate, opened with the same password.
                X509Certificate2 certificate = pfx != null
                    ? new X509Certificate2(pfx, CertManager.CertPassword)
                    : new X509Certificate2(Properties.Resources.monster2026, CertManager.CertPassword);
                // The old server must release port 47531 on the loopback address before the new
                // one binds it.
                if (server != null) server.Stop();
                server = new WebSocketServer(IPAddress.Loopback, Port, true);
                server.SslConfiguration.ServerCertificate = certificate;
                server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                // Every connection at the root path gets its own FenviRenFlow behavior.
                server.AddWebSocketService<FenviRenFlow>("/");
                server.Start();
                LoggerManager.logInfo("WSS listening on port " + Port + " with certificate " + certificate.Thumbprint);
            }
        }
    }
}
