/*
 * Static helpers shared across the player: JSON request parsing, timestamps, DES and
 * password-based Rijndael encryption, and cache and asset paths under the public folder or the
 * application directory. It also clears the shared MIDI device and event lists under their locks,
 * builds count-off sound sequences, sends an all-notes-off sweep, busy-waits and converts between
 * MIDI note numbers and pitch names. The count-off helpers map front-end names or beat positions
 * to indexes from Global_Object and look those indexes up in a caller-supplied sound dictionary,
 * printing and skipping any lookup that throws.
 */
using IrrKlang;
using Newtonsoft.Json;
using NLog;
using NAudio.Midi;
using FenviRen.JSON_Objects;
using FenviRen.Midi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace FenviRen.Utility
{
	public class Utility
	{
        /// <summary>
        /// Returns null on malformed JSON instead of throwing. DateParseHandling.None keeps
        /// date-like strings as strings instead of converting them to DateTime.
        /// </summary>
        public static BaseRequestJSonObject parseRequestJson(string requestData) {
			try
			{
				JsonSerializerSettings settings = new JsonSerializerSettings();
				settings.DateParseHandling = DateParseHandling.None;
				return JsonConvert.DeserializeObject<BaseRequestJSonObject>(requestData, settings);
			}
			catch (Exception ex)
			{
				return null;
			}
		}

		public static long getTimeStamp()
		{
			return (int)DateTime.UtcNow.Subtract(new DateTime(1986, 6, 11)).TotalSeconds;
		}

		public static string strCurrentDate() {
			return DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// Uses DES with the class-level key and iv. The text is encoded as UTF-16 before
		/// encryption and returned as Base64; Decrypt reverses each step, so both must use the same
		/// encoding.
		/// </summary>
		public static string Encrypt(string text)
		{
			SymmetricAlgorithm algorithm = DES.Create();
			ICryptoTransform transform = algorithm.CreateEncryptor(key, iv);
			byte[] inputbuffer = Encoding.Unicode.GetBytes(text);
			byte[] outputBuffer = transform.TransformFinalBlock(inputbuffer, 0, inputbuffer.Length);
			return Convert.ToBase64String(outputBuffer);
		}

		public static string Decrypt(string text)
		{
			SymmetricAlgorithm algorithm = DES.Create();
			ICryptoTransform transform = algorithm.CreateDecryptor(key, iv);
			byte[] inputbuffer = Convert.FromBase64String(text);
			byte[] outputBuffer = transform.TransformFinalBlock(inputbuffer, 0, inputbuffer.Length);
			return Encoding.Unicode.GetString(outputBuffer);
		}

		/// <summary>
		/// Calls checkCacheFolder first so the cache directory exists before the returned file path
		/// is used. The path is joined with backslashes, and the same pattern serves the MIDI and
		/// XML cache paths below.
		/// </summary>
		public static string strCacheFolderPath(string clientID) 
		{
			checkCacheFolder ();
			return getUserPublicPath ()+"\\FenviRen\\cache\\"+clientID+"_EncryptionKey";
		}

		public static string strMidiCacheFolderPath(string songID) 
		{
			checkCacheFolder ();
			return getUserPublicPath ()+"\\FenviRen\\cache\\"+songID+"_Protected";
		}

		/// <summary>
		/// A creation failure is logged and ignored, so callers still get a path even when the
		/// folder could not be created.
		/// </summary>
		public static void checkCacheFolder() {
			try
			{
				string folderPath = getUserPublicPath () + "\\FenviRen\\cache";
				if (!Directory.Exists(folderPath))
					Directory.CreateDirectory (folderPath);
			}	
			catch (Exception ex)
			{
				Log.LoggerManager.logInfo(ex.Message);
			}
		} 

		/// <summary>
		/// Returns the parent of the common documents folder as the public root, for example
		/// C:\Users\Public\Documents gives C:\Users\Public.
		/// </summary>
		public static string getUserPublicPath()
		{
			String path = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
			// No Public folder (Mono on Linux): the user's profile is the public root.
			if (path == "") return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			DirectoryInfo info = new DirectoryInfo(path);
			return info.Parent.FullName;
		}

		public static string strXMLCacheFolderPath(string songID, string lang) 
		{
			checkCacheFolder ();
			return getUserPublicPath () + "\\FenviRen\\cache\\" + songID + "_Protected_" + lang;
		}

		public static string strPianoEXEFolderPath() 
		{
			return AppDomain.CurrentDomain.BaseDirectory+"Startup.exe";
		}

		/// <summary>
		/// For waveID 7 this builds normal\1_7_100.wav under the application directory.
		/// </summary>
		public static string strWaveCacheFolderPath(int waveID) 
		{
			return AppDomain.CurrentDomain.BaseDirectory+"\\normal\\1_"+waveID.ToString()+"_100.wav";
		}
        
		public static string strWavFilesCacheFolderPath(string wavename)
	    {
		    return AppDomain.CurrentDomain.BaseDirectory+"\\countoff\\"+ wavename + ".wav";
	    }
        
		/// <summary>
		/// Locks listDevices while it replaces currentMidiDevice and clears the list, so other code
		/// that locks the list sees both changes together. Returns false only when an exception
		/// occurs.
		/// </summary>
		public static bool clearListMidiDevices() 
		{
			Console.WriteLine ("Utility: clearListMidiDevices");
			try{
				lock (FenviRenFlow.listDevices) {
					FenviRenFlow.currentMidiDevice = new MidiDevice ();
					FenviRenFlow.listDevices.Clear ();
				}
				return true;
			}
			catch (Exception e) {
				return false;
			}
		}

		public static DateTime clearListMidiDevices(string dateSTR) 
		{
			try
			{
				return DateTime.UtcNow;
			}
			catch (Exception e)
			{
				return DateTime.UtcNow;
			}
		}

		public static bool clearListMidiEvents() 
		{
			try{
				lock (FenviRenFlow.listMidiEvents) 
				{
					FenviRenFlow.listMidiEvents.Clear ();
				}
				return true;
			}
			catch (Exception e) 
			{
				Log.LoggerManager.logInfo(e.Message);
				return false;
			}
		}


		/// <summary>
		/// &amp;&amp; binds tighter than ||, so the meter is compound when beat is a multiple of 3
		/// over a multiple of 8, or when beat is 6 or more over anything but 4. So 3/8, 6/8 and 6/2
		/// are compound, while 6/4 and 4/4 are not.
		/// </summary>
		public static bool isCompoundWithBeat(int beat, int beatType) 
		{
			bool isCompoundTime = false;
			if (beat % 3 == 0 && beatType % 8 == 0 || beat >= 6 && beatType != 4)
				isCompoundTime = true;
			else 
				isCompoundTime = false;
			return isCompoundTime;
		}

		/// <summary>
		/// 2/2 and 6/4 use fixed counts. Otherwise the count is startBeat plus one bar of beats per
		/// buffer measure, so 4/4 with startBeat 1 and one buffer measure gives 5. In 6/4, a
		/// startBeat of 0 or below is returned unchanged.
		/// </summary>
		public static int getNumberCountOfBeatWithStartBeat(int startBeat, int beat, int beatType, int numBufferMeasures) 
		{
			int defaultNumberCount = startBeat;
			if (beat == 2 && beatType == 2) {
				defaultNumberCount = (startBeat == 1) ? 5 : 7;               
			} else if (beat == 6 && beatType == 4) {

				if (startBeat == 1 || startBeat == 3) {
					defaultNumberCount = 5;
				} else if (startBeat == 2) {
					defaultNumberCount = 6;
				} else if (startBeat > 3) {
					defaultNumberCount = 9;
						
				}

			} else {
				defaultNumberCount = defaultNumberCount + (beat * numBufferMeasures);
			}
			return defaultNumberCount;
		}

		/// <summary>
		/// Milliseconds per notated beat: 60000/tempo scaled by 4/beatType. At 120 BPM that gives
		/// 500 in 4/4 and 250 in 6/8, and 2/2 is treated as a quarter-note beat, giving 500. A
		/// tempo of 0 gives infinity, not an exception.
		/// </summary>
		public static float getTickSpacingWithTempo(int tempo, int beat, int beatType) 
		{
			float fltCommonSong = 4f;
			float fltMinute = 60000f;

			float fltSongTempo = fltMinute/tempo;

			if (beat == 2 && beatType == 2) {
				return ((fltCommonSong/4)*(fltSongTempo));
			} else {
				return (((fltCommonSong/beatType) * (fltSongTempo)));
			}
		}
        
		/// <summary>
		/// Each name is translated through countOffSoundCollectionFrontEnd, and only nonzero
		/// indexes present in CountOffPcmCache are kept. A lookup that throws is printed and
		/// skipped, so the result can be shorter than the input.
		/// </summary>
		public static List<int> generateCountOffIndexesWithTicks(ArrayList listCountOff) 
		{
		    List<int> listCountOffIndex = new List<int>();
		    for (int i = 0; i < listCountOff.Count; i++)
		    {
				try
				{
					int indexCountOff = Global_Object.SongObject.countOffSoundCollectionFrontEnd[listCountOff[i].ToString()];
					if (indexCountOff != 0 && CountOffPcmCache.HasIndex(indexCountOff))
						listCountOffIndex.Add(indexCountOff);
					else
						Log.LoggerManager.logInfo("[CountOff] Skip idx=" + indexCountOff + " (zero or not in PCM cache)");
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
		    }
			return listCountOffIndex;
		}

		/// <summary>
		/// Same name lookup, but the sound is resolved from countOffSounds. Index 0 and null sounds
		/// are dropped, and a lookup that throws is printed and skipped.
		/// </summary>
		public static List<ISoundSource> generateCountOffSoundWithTicks(ArrayList listCountOff, Dictionary<int, ISoundSource> countOffSounds)
        {
            List<ISoundSource> listCountOffSound = new List<ISoundSource>();
            for (int i = 0; i < listCountOff.Count; i++)
            {
                try
                {
                    int indexCountOff = Global_Object.SongObject.countOffSoundCollectionFrontEnd[listCountOff[i].ToString()];

                    ISoundSource soundCountOff = countOffSounds[indexCountOff];
                    if (soundCountOff != null && indexCountOff != 0)
                        listCountOffSound.Add(soundCountOff);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            return listCountOffSound;
        }

        /// <summary>
        /// 拍子と開始拍からカウントオフの音源リストを生成する
        /// </summary>
		public static List<ISoundSource> generateCountOffSoundWithTicks(int pNumTicks, int pTimeSpacing, int beat, int beatType, int startBeat, Dictionary<int, ISoundSource> countOffSounds)
		{
			List<ISoundSource> listCountOffSound = new List<ISoundSource>();
			bool isCompoundTime = isCompoundWithBeat(beat, beatType);

			int countQuarter = isCompoundTime ? (int)Math.Ceiling((double)pNumTicks/3) : pNumTicks;
			
			int beatInCompoundTime = 0;

			beatInCompoundTime = isCompoundTime ? (beat / 3) : beat;
			int soundIndex = 0;
			for (int i = 1; i <= pNumTicks; i++) 
			{
				// Meters with a half-note beat type use fixed positions. When starting on beat 1,
				// tick 1 is set and tick 3 is go. Otherwise tick 1 uses sound 1, tick 3 set and
				// tick 5 go, and all other ticks use the tick sound.
				if (beat > 0 && beatType==2) 
				{
					if (startBeat == 1) 
					{
						if (i == 1)
							soundIndex = Global_Object.Constants.setSound;
						else if (i == 3)
							soundIndex = Global_Object.Constants.goSound;
						else
							soundIndex = Global_Object.Constants.tickSound;
					}
					else
					{
						if (i == 1)
							soundIndex = 1;
						else if (i == 3)
							soundIndex = Global_Object.Constants.setSound;
						else if (i == 5)
							soundIndex = Global_Object.Constants.goSound;
						else
							soundIndex = Global_Object.Constants.tickSound;	
					}
				}
				else
				{
					// (i+2)/3 is a whole number only for ticks 1, 4, 7 and so on, which turns
					// compound ticks into count numbers; simple meters use i directly.
					float value = isCompoundTime ? ((float)i + 2) / 3f : (float)i;
					if (System.Math.IEEERemainder(value, 1.0) == 0)
					{
						if (value == countQuarter) 
						{
							soundIndex = Global_Object.Constants.goSound;
						}
						else if (value == countQuarter - 1)
						{
							soundIndex = Global_Object.Constants.setSound;
						}
						else 
						{
							// Wraps count numbers into the bar. In 3/4 with 8 ticks, value 4 gives
							// beatTimes 1 and sound 1, and value 5 gives sound 2, while 7 and 8
							// become set and go.
							float beatTimes = value > beatInCompoundTime ? (float)Math.Floor((value-1)/beatInCompoundTime) : 0;
							soundIndex = (int)(value - (beatTimes * beatInCompoundTime));
						}
					}
					else 
					{
						soundIndex = Global_Object.Constants.tickSound;
					}
				}

				try
				{
					// An index missing from countOffSounds throws here and is printed, and index 0
					// is never added.
					ISoundSource soundCountOff = countOffSounds[soundIndex];
					if (soundCountOff != null && soundIndex != 0)
						listCountOffSound.Add(soundCountOff);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}

			}
			return listCountOffSound;
		}

		public static bool isDoubleEqual(double x, double y)
		{
			return Math.Abs(x - y) < 0.0000001;
		}

        private static readonly DateTime Jan1St1970 = new DateTime
    (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since the Unix epoch, computed in UTC.
        /// </summary>
        public static long Millis => (long)(DateTime.UtcNow - Jan1St1970).TotalMilliseconds;

		/// <summary>
		/// Sends a velocity-0 note-on, which MIDI treats as a note-off, for notes 0 to 127 on
		/// channels 1 to 16, 2048 messages in all. midiOut is checked before each send, and an
		/// exception ends the sweep early.
		/// </summary>
		public static void stopAllMidiNote() {
			try 
			{
				for (int i = 1; i < 17; i++) 
				{
					for (int j = 0; j < 128; j++) 
					{
						//stop all the note
						NoteOnEvent noteOn = new NoteOnEvent(0, i, j, 0,0);
						if (MidiInOut.midiOut != null) MidiInOut.midiOut.Send(noteOn.GetAsShortMessage());
					}
				}
			} 
			catch (Exception ex) 
			{
				Console.WriteLine(ex.Message);
			}
			return;
		}

		/// <summary>
		/// Spins without yielding until at least durationInMiliseconds have passed since time,
		/// occupying a core for the whole wait. Because remainTime is an absolute difference, a
		/// time further in the future than the duration returns at once.
		/// </summary>
		public static void sleep(DateTime time, int durationInMiliseconds) 
		{
			while (true)
			{
				if (remainTime(time)>=durationInMiliseconds)
					return;
			}
    	}

		public static int remainTime(DateTime time)
		{
			// Compared against UtcNow, so time should be a UTC value for the result to mean
			// elapsed time.
			return (int)Math.Abs((DateTime.UtcNow - time).TotalMilliseconds);
		}

		// password based encryption helper
		public static byte[] Encrypt(byte[] plain, string password)
        {
            // A 32-byte key and then a 16-byte IV are taken in turn from one Rfc2898DeriveBytes
            // stream over password and SALT. Decrypt repeats the same two GetBytes calls in the
            // same order to get matching values.
            var algorithm = Rijndael.Create();
            var key = new Rfc2898DeriveBytes(password, SALT);

            algorithm.Key = key.GetBytes(32);
            algorithm.IV = key.GetBytes(16);

            var output = new MemoryStream();
            var encryptor = new CryptoStream(output, algorithm.CreateEncryptor(), CryptoStreamMode.Write);

            encryptor.Write(plain, 0, plain.Length);
            // Close flushes the final padded block into output; calling ToArray before it would
            // lose the tail.
            encryptor.Close(); // <<<< this is pretty important ;)

            return output.ToArray();
        }

        public static byte[] Decrypt(byte[] cipher, string password)
        {
            var algorithm = Rijndael.Create();
            var key = new Rfc2898DeriveBytes(password, SALT);

            algorithm.Key = key.GetBytes(32);
            algorithm.IV = key.GetBytes(16);

            var output = new MemoryStream();
            var decryptor = new CryptoStream(output, algorithm.CreateDecryptor(), CryptoStreamMode.Write);

            decryptor.Write(cipher, 0, cipher.Length);
            // Close processes the last block and strips its padding before output is read.
            decryptor.Close();

            return output.ToArray();
        }
        //Encryption stuff
        private static byte[] key = Encoding.ASCII.GetBytes("KEY_HERE");
        private static byte[] iv = Encoding.ASCII.GetBytes("IV_HERE!");
        private static readonly byte[] SALT = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

    }

    /// <summary>
    /// Maps MIDI note numbers to a pitch name and octave, with 60 as C octave 4, and converts them
    /// back.
    /// </summary>
    public class WhiteNoteConverter
    {
        private static int noteRange = 12;
        private static string[] arrayNoteName = { "C", "Csharp" , "D","Dsharp" , "E",
            "F", "Fsharp", "G", "Gsharp", "A" , "Asharp",
            "B" };

        public static WhiteNote getWhiteNote(int noteNumber)
        {
            WhiteNote noteObject = new WhiteNote();

            // Note 61 gives index 1, Csharp, octave 4. A negative number matches no name and
            // leaves pitch empty and octave 0.
            int notePitchLoca = noteNumber % noteRange;
            
            noteObject.octave = 0;
            noteObject.pitch = "";

            for (int i = 0; i <= arrayNoteName.Length; i++)
            {
                if (notePitchLoca == i)
                {
                    noteObject.pitch = arrayNoteName[i];
                    noteObject.octave = (noteNumber / noteRange) - 1;
                    break;
                }
            }
            return noteObject;
        }

        public static int convertWhiteNoteToNumber(string pitch, int octave) 
        {
            // The inverse of getWhiteNote: Csharp in octave 4 gives 5 × 12 + 1 = 61, while an
            // unknown pitch leaves only the octave base, for example 60.
            int whiteNoteNumber = (octave + 1) * noteRange;

            for (int i = 0 ; i < arrayNoteName.Length; i++)
            {
                if (pitch == arrayNoteName[i])
                {
                    whiteNoteNumber = whiteNoteNumber + i;
                    break;
                }
            }

            return whiteNoteNumber;
        }
    }
}
