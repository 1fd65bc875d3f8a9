using System;
using System.IO;
using System.Threading;
using FenviRen.Global_Object;
using FenviRen.JSON_Objects;
using FenviRen.Log;
using FenviRen.Midi;
using FenviRen.Players;
using FenviRen.Utility;

namespace FenviRen.Process
{
    /// <summary>
    /// Plays the prepared song on its own thread: the count-off, then from the song's start the
    /// metronome and either the stems or the MIDI bank on the shared mixer, until the song ends or a
    /// stop is asked.
    /// </summary>
    internal class PlaySongLogic : BaseLogic
    {
        public BaseRequestJSonObject jsonRequest;

        /// <summary>
        /// Prepare holds it; starting and stopping a song take it too, so they never interleave.
        /// </summary>
        public static readonly object TransitionGate = new object();

        /// <summary>
        /// Time from the play request to the first count-off tick, so the engine is ready for it.
        /// </summary>
        private const int TRIGGER_LEAD_MS = 300;
        /// <summary>
        /// The stems and the MIDI provider are primed this long before the song's start.
        /// </summary>
        private const int PRIME_AHEAD_MS = 300;

        private static SfizzGmBank _bank;
        private static SfizzMidiProvider _provider;
        private static Thread _songThread;
        private static volatile bool _stopRequested;
        private static readonly ManualResetEvent _stopSignal = new ManualResetEvent(false);
        private static int _masterVolume = 100;
        private static readonly int[] _channelVolumes = { 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100 };

        public void execute()
        {
            lock (TransitionGate)
            {
                _stopRequested = false;
                _stopSignal.Reset();
                SfizzMidiProvider provider = SongObject.isAudioPlaying ? null : _provider;
                _songThread = new Thread(() => PlaySong(provider)) { IsBackground = true, Name = "PlaySong" };
                _songThread.Start();
            }
        }

        private static void PlaySong(SfizzMidiProvider provider)
        {
            try
            {
                DateTime trigger = DateTime.UtcNow.AddMilliseconds(TRIGGER_LEAD_MS);
                DateTime start = trigger.AddMilliseconds(SongObject.totalCountOffTime);
                LoggerManager.logInfo($"[PlaySong] trigger={trigger:HH:mm:ss.fff} start={start:HH:mm:ss.fff} audio={SongObject.isAudioPlaying}");

                // The count-off waits for its trigger and its last tick on a thread of its own.
                new Thread(() => CountOffPlayer.CountOffPlayer.Play(trigger, SongObject.listCountOffTime, SongObject.playTickSpacing,
                    SongObject.totalCountOffTime, FenviRenFlow.midiCoreLatency, null)) { IsBackground = true, Name = "CountOff" }.Start();
                MetronomePlayer.Shared.Start(start, SongObject.playTickSpacing, null, null, SongObject.playBeat, SongObject.playStartBeat - 1);

                if (WaitOrStop(start.AddMilliseconds(-PRIME_AHEAD_MS))) return;
                if (SongObject.isAudioPlaying)
                {
                    // Blocks until the start, then adds the primed stems to their mixer.
                    StemsPlayer.StemsPlayer.Shared.PlayAtScheduledTime(start, SongObject.playStartTime / 1000, SongObject.playEndTime / 1000);
                }
                else if (provider != null)
                {
                    provider.SetStartAtUtc(start);
                    provider.Prime();
                    lock (CountOffPlayer.CountOffPlayer._engineLock)
                    {
                        CountOffPlayer.CountOffPlayer._mixer?.AddMixerInput(provider);
                    }
                }
                if (WaitOrStop(start)) return;

                // From here keys are recorded for stop (10), and latency (15) answers.
                SongObject.latency = MidiLatencyAnalyzer.AudioCompensationMs;
                FenviRenFlow.baseTime = start.AddMilliseconds(-FenviRenFlow.midiCoreLatency);
                FenviRenFlow.APP_STATE = Constants.PLAYMIDI;

                while (!_stopRequested)
                {
                    bool finished = SongObject.isAudioPlaying ? !StemsPlayer.StemsPlayer.Shared.IsPlaying : (provider == null || provider.IsFinished);
                    if (finished) break;
                    _stopSignal.WaitOne(20);
                }
                LoggerManager.logInfo("[PlaySong] song ended, stop requested=" + _stopRequested);
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo("[PlaySong] " + ex.Message);
            }
            finally
            {
                if (provider != null)
                {
                    lock (CountOffPlayer.CountOffPlayer._engineLock)
                    {
                        CountOffPlayer.CountOffPlayer._mixer?.RemoveMixerInput(provider);
                    }
                    provider.Stop();
                }
                FenviRenFlow.isStopMusic = true;
            }
        }

        /// <summary>Waits until the time; true when a stop was asked meanwhile.</summary>
        private static bool WaitOrStop(DateTime until)
        {
            double ms = (until - DateTime.UtcNow).TotalMilliseconds;
            if (ms > 0) _stopSignal.WaitOne((int)ms);
            return _stopRequested;
        }

        /// <summary>Method 10: ends the running song now; with none running the music counts as stopped.</summary>
        public static void RequestStop()
        {
            lock (TransitionGate)
            {
                _stopRequested = true;
                _stopSignal.Set();
                if (_songThread == null || !_songThread.IsAlive) FenviRenFlow.isStopMusic = true;
            }
        }

        /// <summary>Prepare: stops whatever plays and silences the bank and the MIDI out.</summary>
        public static void StopActivePlayback()
        {
            lock (TransitionGate)
            {
                RequestStop();
                CountOffPlayer.CountOffPlayer.IsCancelled = true;
                MetronomePlayer.Shared.Stop();
                StemsPlayer.StemsPlayer.Shared.CancelPending = true;
                if (StemsPlayer.StemsPlayer.Shared.IsPlaying) StemsPlayer.StemsPlayer.Shared.Stop();
                _songThread?.Join(PRIME_AHEAD_MS * 3);
                _bank?.AllNotesOff();
                Utility.Utility.stopAllMidiNote();
            }
        }

        /// <summary>After loadMidiFile: the provider that the next execute plays.</summary>
        public static void PrepareMidiBank()
        {
            CountOffPlayer.CountOffPlayer.EnsureEngine(null);
            int sampleRate = CountOffPlayer.CountOffPlayer._mixerFormat?.SampleRate ?? 44100;
            StEvent[] events = SfizzMidiProvider.BuildEvents(SongObject.midiData, SongObject.playStartIndex, SongObject.playEndIndex, SongObject.playStartTime, sampleRate);
            var provider = new SfizzMidiProvider(SharedBank(sampleRate), events, sampleRate, _masterVolume, false);
            for (int ch = 0; ch < 16; ch++) provider.SetChannelVol(ch, _channelVolumes[ch]);
            _provider = provider;
            LoggerManager.logInfo("[PlaySong] MIDI bank prepared: " + events.Length + " events, bank ok=" + provider.Ok);
        }

        /// <summary>At start: the engine, the bank and its piano, rendered once so the first play does not stall.</summary>
        public static void WarmupBankAtStartup()
        {
            try
            {
                CountOffPlayer.CountOffPlayer.EnsureEngine(null);
                var format = CountOffPlayer.CountOffPlayer._mixerFormat;
                if (format == null) { LoggerManager.logInfo("[PlaySong] warm-up: no audio engine"); return; }
                SfizzGmBank bank = SharedBank(format.SampleRate);
                if (!bank.Ok) { LoggerManager.logInfo("[PlaySong] warm-up: " + bank.LastError); return; }
                bank.PreloadProgram(0, 0);
                bank.WarmRender();
                LoggerManager.logInfo("[PlaySong] warm-up done");
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo("[PlaySong] warm-up failed: " + ex.Message);
            }
        }

        private static SfizzGmBank SharedBank(int sampleRate)
        {
            lock (TransitionGate)
            {
                if (_bank == null) _bank = new SfizzGmBank(ResolveGmBankJsonPath(), sampleRate);
                return _bank;
            }
        }

        /// <summary>The sampler bank description shipped beside the program.</summary>
        public static string ResolveGmBankJsonPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GMBank.json");
        }

        /// <summary>Method 55: the master volume, kept for the next song and applied to the playing one.</summary>
        public static void UpdateVolume(int vol)
        {
            _masterVolume = vol;
            _provider?.SetMasterVol(vol);
        }

        public static void SetInstrumentVolume(int channel, int vol)
        {
            _channelVolumes[channel] = vol;
            _provider?.SetChannelVol(channel, vol);
        }
    }
}
