using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using IrrKlang;
using FenviRen.CountOffPlayer;
using FenviRen.Global_Object;
using FenviRen.Log;
using FenviRen.Process;
using FenviRen.Utility;

namespace FenviRen.Midi
{
    public static class LoadMidiSounds
    {
        // Chống add LivePiano 2 lần: CompareExchange đảm bảo chỉ AddMixerInput 1 lần.
        static int _livePianoAdded;

        /// <summary>Khởi tạo LivePiano (sfizz) + nạp .sfz piano (program 0) rồi add vào mixer.
        /// Chạy nền trên ThreadPool (không chặn UI).</summary>
        public static void loadLivePiano()

        {

            // Runs on a pool thread, so failures only reach the log and the caller never learns
            // whether the piano became ready.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>

            {

                try

                {

                    // Đảm bảo mixer tồn tại trước khi lấy format.
                    FenviRen.CountOffPlayer.CountOffPlayer.EnsureEngine(null);

                    NAudio.Wave.WaveFormat mixFmt = FenviRen.CountOffPlayer.CountOffPlayer._mixerFormat;

                    // Returns without setting the added flag, so a later call can still finish the
                    // setup once the mixer exists.
                    if (mixFmt == null) { LoggerManager.logInfo("[LivePiano] mixer CHƯA sẵn sàng — gọi loadLivePiano sau khi audio engine init xong"); return; }

                    int sr = mixFmt.SampleRate;

                    // Resolve .sfz cho program 0 từ GMBank.json.
                    string gmJsonPath = PlaySongLogic.ResolveGmBankJsonPath();
                    var sfzToLoad = SfizzGmBank.ResolveSfzPath(gmJsonPath, 0);

                    if (string.IsNullOrEmpty(sfzToLoad)) { LoggerManager.logInfo("[LivePiano] KHÔNG resolve được .sfz piano (program 0) từ GMBank.json: " + gmJsonPath); return; }

                    // Init failure also leaves the flag unset, so calling again with a fixed file
                    // or library can retry.
                    if (!LivePiano.Shared.Init(sfzToLoad, sr)) { LoggerManager.logInfo("[LivePiano] Init/load .sfz FAIL: " + sfzToLoad + " — kiểm tra sfizz.dll + file .sfz tồn tại"); return; }

                    // Handoff chỉ 1 lần — dù loadLivePiano được gọi lại cũng không AddMixerInput 2 lần.
                    if (Interlocked.CompareExchange(ref _livePianoAdded, 1, 0) == 0)
                    {
                        // The mixer is read and changed under the engine lock so it cannot be
                        // replaced or rebuilt between the null check and AddMixerInput.
                        lock (FenviRen.CountOffPlayer.CountOffPlayer._engineLock)
                        {
                            // Gắn nguồn âm LivePiano vào mixer engine nếu mixer còn và chưa có.
                            var m = FenviRen.CountOffPlayer.CountOffPlayer._mixer;
                            // If the mixer is null here the flag is already 1, so later calls will
                            // not add the piano even after a mixer appears.
                            if (m != null && !m.MixerInputs.Contains(LivePiano.Shared)) m.AddMixerInput(LivePiano.Shared);
                        }

                        LoggerManager.logInfo("[LivePiano] sẵn sàng — .sfz=" + sfzToLoad + " sr=" + sr);
                    }
                }
                catch (Exception e) { LoggerManager.logInfo(e.Message); }
            });
        }
        
        public static void initMappingCountoffWithFE()
        {
            try
            {
                // Dictionary.Add throws on a duplicate key, so a second call stops at the first
                // entry and only logs the error.
                SongObject.countOffSoundCollectionFrontEnd.Add("oneSound", 1);
                SongObject.countOffSoundCollectionFrontEnd.Add("twoSound", 2);
                SongObject.countOffSoundCollectionFrontEnd.Add("threeSound", 3);
                SongObject.countOffSoundCollectionFrontEnd.Add("fourSound", 4);
                SongObject.countOffSoundCollectionFrontEnd.Add("fiveSound", 5);
                SongObject.countOffSoundCollectionFrontEnd.Add("sixSound", 6);
                SongObject.countOffSoundCollectionFrontEnd.Add("sevenSound", 7);
                SongObject.countOffSoundCollectionFrontEnd.Add("eightSound", 8);
                SongObject.countOffSoundCollectionFrontEnd.Add("nineSound", 9);
                SongObject.countOffSoundCollectionFrontEnd.Add("tenSound", 10);
                SongObject.countOffSoundCollectionFrontEnd.Add("elevenSound", 11);
                SongObject.countOffSoundCollectionFrontEnd.Add("twelveSound", 12);
                SongObject.countOffSoundCollectionFrontEnd.Add("thirteenSound", 13);
                SongObject.countOffSoundCollectionFrontEnd.Add("fourteenSound", 14);
                SongObject.countOffSoundCollectionFrontEnd.Add("fifteenSound", 15);
                SongObject.countOffSoundCollectionFrontEnd.Add("sixteenSound", 16);
                // Keys 25 to 27 line up with the soundNO values in loadCountOffWavFiles; the two
                // tables must stay in step.
                SongObject.countOffSoundCollectionFrontEnd.Add("metronomeSound", Constants.tickSound);
                SongObject.countOffSoundCollectionFrontEnd.Add("setSound", Constants.setSound);
                SongObject.countOffSoundCollectionFrontEnd.Add("goSound", Constants.goSound);
            }
            catch (Exception e)
            {
                LoggerManager.logInfo(e.Message);
            }
        }

        public static void loadCountOffFiles()
        {
            try
            {
                // A failure, such as a missing file or a duplicate soundNO already in the
                // collection, skips that sound only; the rest still load.
                var listCountOffSoundItems = loadCountOffWavFiles();
                for (var i = 0; i < listCountOffSoundItems.Count; i++)
                {
                    try
                    {
                        var _countOffSound = listCountOffSoundItems[i];
                        var _countOffPath = Utility.Utility.strWavFilesCacheFolderPath(_countOffSound.soundName);
                        ISoundSource _soundSource = FenviRenFlow.engine.AddSoundSourceFromFile(_countOffPath);
                        // The irrKlang sound source and the PCM cache are both keyed by soundNO, so
                        // each number must be unique across the list.
                        SongObject.countOffSoundCollection.Add(_countOffSound.soundNO, _soundSource);
                        // Cache sẵn PCM của âm countoff lúc load.
                        CountOffPcmCache.Load(_countOffSound.soundNO, _countOffPath);
                    }
                    catch (Exception e)
                    {
                        LoggerManager.logInfo(e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerManager.logInfo(e.Message);
            }
        }

        /// <summary>
        /// soundName is the file name passed to the count-off folder path; number 25 maps to the
        /// hihat used as the metronome click.
        /// </summary>
        public static List<CountOffSound> loadCountOffWavFiles()
        {
            return new List<CountOffSound>() {

                new CountOffSound() { soundNO = 1, soundName = "one" },
                new CountOffSound() { soundNO = 2, soundName = "two" },
                new CountOffSound() { soundNO = 3, soundName = "three" },
                new CountOffSound() { soundNO = 4, soundName = "four" },
                new CountOffSound() { soundNO = 5, soundName = "five" },
                new CountOffSound() { soundNO = 6, soundName = "six" },
                new CountOffSound() { soundNO = 7, soundName = "seven" },
                new CountOffSound() { soundNO = 8, soundName = "eight" },
                new CountOffSound() { soundNO = 9, soundName = "nine" },
                new CountOffSound() { soundNO = 10, soundName = "ten" },
                new CountOffSound() { soundNO = 11, soundName = "eleven" },
                new CountOffSound() { soundNO = 12, soundName = "twelve" },
                new CountOffSound() { soundNO = 13, soundName = "thirteen" },
                new CountOffSound() { soundNO = 14, soundName = "fourteen" },
                new CountOffSound() { soundNO = 15, soundName = "fifteen" },
                new CountOffSound() { soundNO = 16, soundName = "sixteen" },
                new CountOffSound() { soundNO = Constants.tickSound, soundName = "_hihat_short_loud" },
                new CountOffSound() { soundNO = Constants.setSound, soundName = "set" },
                new CountOffSound() { soundNO = Constants.goSound, soundName = "go" },
            };
        }
    }
}
