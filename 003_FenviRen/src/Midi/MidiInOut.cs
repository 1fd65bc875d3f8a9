/*
 * Finds the MIDI input devices, chooses one to open, and sends its key presses and releases to the
 * live piano sound and to whatever the current app state needs. Load rebuilds
 * FenviRenFlow.listDevices from MidiIn's device count and then calls StartMonitoring.
 * StartMonitoring closes any open MidiIn, asks findAcceptDevice for an index, opens that device
 * and subscribes the message handlers. findAcceptDevice and updateActiveDevice keep the stored
 * device records in step with FenviRenFlow.currentMidiDevice through DeviceHelper. Incoming notes
 * pass through midiIn_MessageReceived, which plays or stops them on LivePiano.Shared and,
 * depending on FenviRenFlow.APP_STATE, queues them in listMidiEvents or sends them over the client
 * websocket.
 */
using LoggerManager = FenviRen.Log.LoggerManager;
using System.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NAudio.Midi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using IrrKlang;

namespace FenviRen.Midi
{
    public class MidiInOut
    {
        /// <summary>
        /// Static, so every instance shares one open input; StartMonitoring replaces it and
        /// MidiInOut_Disposed disposes it.
        /// </summary>
        public static MidiIn midiDeviceIn;
        public static MidiOut midiOut; 
        /// <summary>
        /// Per-instance flag that is set only after Start has been called, so StopMonitoring calls
        /// Stop only when this instance started the device.
        /// </summary>
        private bool monitoring = false;


        /// <summary>
        /// Returns the result of StartMonitoring (0 when there is nothing to open or a device was
        /// started) or -999 if listing the devices throws; the exception is logged, not rethrown.
        /// </summary>
        public int Load()
        {
            try
            {
                // The list is created on first use and cleared on later calls, so each Load
                // reflects only the devices present now.
                if (FenviRenFlow.listDevices == null)
                {
                    FenviRenFlow.listDevices = new System.Collections.ArrayList();
                }
                else
                {
                    FenviRen.Utility.Utility.clearListMidiDevices();
                }
                for (int inputDevice = 0; inputDevice < MidiIn.NumberOfDevices; inputDevice++)
                {
                    MidiDevice midiDeviceObject = new MidiDevice();
                    // The name and the id both end with the index, so identical product names stay
                    // distinct, e.g. two ports of one product at indices 0 and 1 end in " 0" and "
                    // 1". findAcceptDevice matches stored records on this name, so the same device
                    // at another index counts as a different device.
                    midiDeviceObject.deviceName = MidiIn.DeviceInfo(inputDevice).ProductName + " " + inputDevice.ToString();
                    midiDeviceObject.id = MidiIn.DeviceInfo(inputDevice).ProductName + " " + inputDevice.ToString();
                    midiDeviceObject.deviceIndex = inputDevice;
                    FenviRenFlow.listDevices.Add(midiDeviceObject);
                }
                System.Console.WriteLine("MIDI_IN_OUT_FenviRenFlow.listDevices:" + FenviRenFlow.listDevices.Count.ToString());
                return StartMonitoring();
            }catch(System.Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
                return -999;
            }
        }
        private int StartMonitoring()
        {
            try
            {
                if (FenviRenFlow.listDevices == null)
                {
                    FenviRenFlow.listDevices = new System.Collections.ArrayList();
                }

                // With an empty list there is nothing to open; the existing input is left as it is
                // and 0 is returned.
                if (FenviRenFlow.listDevices.Count == 0)
                {
                    return 0;
                }

                // A previously opened input is stopped, unsubscribed and disposed before a new one
                // is opened, so the handlers are never attached twice. A failure inside Stop is
                // swallowed so the teardown still completes.
                if (MidiInOut.midiDeviceIn != null)
                {
                    LoggerManager.logInfo("No MIDI input devices available: midiDeviceIn != null");
                    try
                    {
                        MidiInOut.midiDeviceIn.Stop();
                    }
                    catch
                    {
                    }
                    MidiInOut.midiDeviceIn.MessageReceived -= midiIn_MessageReceived;
                    MidiInOut.midiDeviceIn.ErrorReceived -= midiIn_ErrorReceived;
                    MidiInOut.midiDeviceIn.Dispose();
                    MidiInOut.midiDeviceIn = null;
                }
                if (MidiInOut.midiDeviceIn == null && MidiIn.NumberOfDevices > 0)
                {
                    LoggerManager.logInfo("No MIDI input devices available: midiDeviceIn == null && MidiIn.NumberOfDevices > 0");
                    // findAcceptDevice also sets FenviRenFlow.currentMidiDevice and its note
                    // range. It returns -1 only when it threw; then nothing is opened and 0 is
                    // still returned.
                    int deviceNumber = MidiInOut.findAcceptDevice();
                    if(deviceNumber == -1)
                    {
                        LoggerManager.logInfo("No MIDI input devices available: midiDeviceIn == null && MidiIn.NumberOfDevices > 0 RETURNNNNNNNNN");
                        return 0;
                    }
                    MidiInOut.midiDeviceIn = new MidiIn(deviceNumber);

                    MidiInOut.midiDeviceIn.MessageReceived += midiIn_MessageReceived;
                    MidiInOut.midiDeviceIn.ErrorReceived += midiIn_ErrorReceived;
                }

                if (MidiInOut.midiDeviceIn != null)
                {
                    MidiInOut.midiDeviceIn.Start();
                    monitoring = true;
                }
                return 0;
            }
            catch(System.Exception ex)
            {
                // This driver message sets MidiMonitoring.isForceReload, so the monitoring loop
                // calls Load again on its next pass instead of waiting for the device count to
                // change.
                if (ex.Message == "MemoryAllocationError calling midiInOpen")
                {
                    FenviRen.Midi.MidiMonitoring.isForceReload = true;
                    LoggerManager.logInfo("[MidiInOut] MemoryAllocationError calling midiInOpen");
                }
                return -999;
            }
        }
        /// <summary>
        /// Chooses the input in three tiers. First, a listed device whose stored record has
        /// isLatest set. Otherwise, the first listed device that has any stored record, which is
        /// then made latest. Otherwise, the first listed device, inserted as a new latest record.
        /// The outer loops walk the listed devices in index order, so the first match wins. Returns
        /// the device index, or -1 if an exception escapes, e.g. an empty list reaching
        /// listDevices[0].
        /// </summary>
        public static int findAcceptDevice()
        {
            try
            {
                System.Collections.ArrayList allDevices = FenviRen.DB.DeviceHelper.getAllDevices();
                // search with last time
                
                foreach (MidiDevice device in FenviRenFlow.listDevices)
                {
                    foreach (FenviRen.DB.Device storedDevice in allDevices)
                    {
                        if (storedDevice.deviceName == device.deviceName && storedDevice.isLatest)
                        {
                            FenviRenFlow.currentMidiDevice = device;
                            try
                            {
                                // The stored note limits are strings; a missing or non-numeric
                                // value falls back to 0 instead of failing the selection.
                                FenviRenFlow.currentMidiDevice.lowestNote = int.Parse(storedDevice.lowestNote);
                            }
                            catch (System.Exception)
                            {
                                FenviRenFlow.currentMidiDevice.lowestNote = 0;
                            }

                            try
                            {
                                FenviRenFlow.currentMidiDevice.highestNote = int.Parse(storedDevice.highestNote);
                            }
                            catch (System.Exception)
                            {
                                FenviRenFlow.currentMidiDevice.highestNote = 0;
                            }
                            
                            return device.deviceIndex;
                        }
                    }
                }
                // not found -> set curren device and is latest
                foreach (MidiDevice device in FenviRenFlow.listDevices)
                {
                    foreach (FenviRen.DB.Device storedDevice in allDevices)
                    {
                        if (storedDevice.deviceName == device.deviceName)
                        {
                            try
                            {
                                // resetIsLatest is called before this record is flagged and saved.
                                // A database failure here is ignored and the device is still
                                // selected.
                                FenviRen.DB.DeviceHelper.resetIsLatest();
                                storedDevice.isLatest = true;
                                FenviRen.DB.DeviceHelper.updateDevice(storedDevice);
                            }
                            catch (System.Exception)
                            {
                            }

                            FenviRenFlow.currentMidiDevice = device;
                            try
                            {
                                FenviRenFlow.currentMidiDevice.lowestNote = int.Parse(storedDevice.lowestNote);
                            }
                            catch (System.Exception)
                            {
                                FenviRenFlow.currentMidiDevice.lowestNote = 0;
                            }

                            try
                            {
                                FenviRenFlow.currentMidiDevice.highestNote = int.Parse(storedDevice.highestNote);
                            }
                            catch (System.Exception)
                            {
                                FenviRenFlow.currentMidiDevice.highestNote = 0;
                            }

                            return device.deviceIndex;
                        }

                    }
                }
                // not found again -> set curren device and is latest
                MidiDevice deviceSelected = (MidiDevice)FenviRenFlow.listDevices[0];
                
                // set to DB
                try
                {
                    // The new record carries only the name, the creation date and isLatest.
                    // currentMidiDevice keeps whatever note range the listed object already has.
                    DB.Device newDevice = new DB.Device();
                    newDevice.deviceName = deviceSelected.deviceName;
                    newDevice.createdDate = FenviRen.Utility.Utility.strCurrentDate();
                    newDevice.isLatest = true;
                    FenviRen.DB.DeviceHelper.insertNewDevice(newDevice);
                }
                catch (System.Exception)
                {
                }
                
                FenviRenFlow.currentMidiDevice = deviceSelected;
                // return
                return deviceSelected.deviceIndex;
            }
            catch(System.Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// Makes the device current in memory first, then saves the choice. A stored record with
        /// the same name is flagged latest after resetIsLatest; otherwise a new latest record is
        /// inserted. Database errors are logged and never undo the in-memory selection.
        /// </summary>
        public static void updateActiveDevice(MidiDevice device)
        {
            FenviRenFlow.currentMidiDevice = device;
            try
            {
                System.Collections.ArrayList allDevices = FenviRen.DB.DeviceHelper.getAllDevices();
                 // not found -> set curren device and is latest
                foreach (FenviRen.DB.Device storedDevice in allDevices)
                {
                    if (storedDevice.deviceName == device.deviceName)
                    {
                        try
                        {
                            FenviRen.DB.DeviceHelper.resetIsLatest();
                            storedDevice.isLatest = true;
                            FenviRen.DB.DeviceHelper.updateDevice(storedDevice);
                        }
                        catch (System.Exception e) 
                        {
                            LoggerManager.logInfo(e.Message);
                        }
                        
                        return;
                    }

                }
                // set to DB
                try
                {
                    FenviRen.DB.DeviceHelper.resetIsLatest();
                    DB.Device newDevice = new DB.Device();
                    newDevice.deviceName = device.deviceName;
                    newDevice.createdDate = FenviRen.Utility.Utility.strCurrentDate();
                    newDevice.isLatest = true;
                    FenviRen.DB.DeviceHelper.insertNewDevice(newDevice);
                }
                catch (System.Exception ex)
                {
                    LoggerManager.logInfo(ex.Message);
                }
            }
            catch (System.Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
            }
        }
        /// <summary>
        /// NAudio raises this for each incoming short message. AutoSensing keep-alive messages are
        /// dropped, and only NoteOn and NoteOff are acted on.
        /// </summary>
        void midiIn_MessageReceived(object sender, MidiInMessageEventArgs e)
        {
            try
            {
                if (e == null || sender == null || e.MidiEvent == null)
                    return;
                if (e.MidiEvent != null && e.MidiEvent.CommandCode == MidiCommandCode.AutoSensing)
                    return;
                // A NoteOn with velocity 0 is the MIDI form of a note-off, so it takes the else
                // branch and is handled as a release.
                if (e.MidiEvent.CommandCode == MidiCommandCode.NoteOn)
                {
                    NoteEvent noteEvent = (NoteEvent)e.MidiEvent;
                    try
                    {
                        if (noteEvent.Velocity > 0)
                        {
                            try
                            {
                                // speakerPcVelocity is a percentage string, e.g. "80" gives 0.8. A
                                // parse failure keeps the previous valueVolume. A volume of 0
                                // skips the live piano, but the note is still routed below.
                                FenviRenFlow.valueVolume = float.Parse(FenviRenFlow.currentUser.speakerPcVelocity) / 100;
                            }
                            catch (System.Exception) { }
                            if (FenviRenFlow.valueVolume > 0)
                            {
                                try
                                {
                                    LivePiano.Shared.NoteOn(noteEvent.NoteNumber, noteEvent.Velocity);
                                }
                                catch (System.Exception ex)
                                {
                                    LoggerManager.logInfo(ex.Message);
                                }
                            }
                            // In device-setting mode the list is cleared first, so it holds only
                            // the most recent key press.
                            if (FenviRenFlow.APP_STATE == Global_Object.Constants.DEVICESETTING)
                            {
                                FenviRen.Utility.Utility.clearListMidiEvents();
                                MidiEvent midiEvent = new MidiEvent();
                                midiEvent.note = noteEvent;
                                lock (FenviRenFlow.listMidiEvents)
                                {
                                    FenviRenFlow.listMidiEvents.Add(midiEvent);
                                }
                            }
                            // Single-connection device setting forwards only presses (1), while
                            // WAIT4MEMODE below forwards both presses (1) and releases (0).
                            if (FenviRenFlow.APP_STATE == Global_Object.Constants.DEVICESETTING_SINGLECONNECTION)
                            {
                                sendDataToSocketClient(noteEvent, 1);
                            }
                            if (FenviRenFlow.APP_STATE == Global_Object.Constants.PLAYMIDI)
                            {
                                MidiEvent midiEvent = new MidiEvent();
                                midiEvent.note = noteEvent;
                                // pressTime is milliseconds since FenviRenFlow.baseTime, the same
                                // clock that sendDataToSocketClient stamps with.
                                midiEvent.pressTime = (int)(System.DateTime.UtcNow - FenviRenFlow.baseTime).TotalMilliseconds;
                                lock (FenviRenFlow.listMidiEvents)
                                {
                                    FenviRenFlow.listMidiEvents.Add(midiEvent);
                                }
                            }
                            if (FenviRenFlow.APP_STATE == Global_Object.Constants.WAIT4MEMODE)
                            {
                                sendDataToSocketClient(noteEvent, 1);
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("Note OFF: " + noteEvent.NoteNumber.ToString());
                            try
                            {
                                LivePiano.Shared.NoteOff(noteEvent.NoteNumber);
                            }
                            catch { }
                            if (FenviRenFlow.APP_STATE == Global_Object.Constants.WAIT4MEMODE)
                            {
                                sendDataToSocketClient(noteEvent, 0);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        LoggerManager.logInfo(ex.Message);
                    }
                }
                // This is a separate if, not an else-if: a true NoteOff message takes the same
                // release path as a velocity-0 NoteOn above.
                if (e.MidiEvent.CommandCode == MidiCommandCode.NoteOff)
                {
                    NoteEvent noteEvent = (NoteEvent)e.MidiEvent;
                    try
                    {
                        LivePiano.Shared.NoteOff(noteEvent.NoteNumber);
                    }
                    catch { }
                    System.Console.WriteLine("Note OFF: " + noteEvent.NoteNumber.ToString());
                    if (FenviRenFlow.APP_STATE == Global_Object.Constants.WAIT4MEMODE)
                    {
                        sendDataToSocketClient(noteEvent, 0);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
            }
        }
        /// <summary>
        /// Converts the note number to a pitch and octave through WhiteNoteConverter, stamps it in
        /// milliseconds since baseTime and sends it as indented JSON to Program.clientConnection
        /// when the socket is alive. Any failure, including a null connection, is swallowed.
        /// </summary>
        public void sendDataToSocketClient(NoteEvent note ,int isNoteOn)
        {
            MidiEventWait4Me midiEvent = new MidiEventWait4Me();
            WhiteNote whiteNote = FenviRen.Utility.WhiteNoteConverter.getWhiteNote(note.NoteNumber);
            midiEvent.pitch = whiteNote.pitch;
            midiEvent.octave = whiteNote.octave;
            midiEvent.isNoteOn = isNoteOn;
            midiEvent.pressTime = (int)(System.DateTime.UtcNow - FenviRenFlow.baseTime).TotalMilliseconds;
            try
            {
                if (Program.clientConnection.Context.WebSocket.IsAlive)
                    Program.clientConnection.Context.WebSocket.Send(Newtonsoft.Json.JsonConvert.SerializeObject(midiEvent, Formatting.Indented));
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Runs stopWaveSound on a new thread so the 30 ms wait does not block the caller.
        /// </summary>
        public void startToStopWaveSound(int stopId, int count)
        {
            System.Threading.Thread t = new System.Threading.Thread(() => stopWaveSound(stopId, count));
            t.Start();
        }
        /// <summary>
        /// After 30 ms, mutes listPlayingWave[stopId] only if listPlayingWaveCount[stopId] still
        /// equals count; if the counter changed in the meantime, the sound is left alone. The sound
        /// is set to volume 0 rather than stopped.
        /// </summary>
        public void stopWaveSound(int stopId, int count)
        {
            try
            {
                System.Threading.Thread.Sleep(30);     
                if (FenviRenFlow.listPlayingWaveCount[stopId] == count)
                {
                    ISound playingWave = FenviRenFlow.listPlayingWave[stopId];
                    playingWave.Volume = 0;
                }                                           
            }
            catch(System.Exception ex)
            {
                LoggerManager.logInfo(ex.Message);
            }
        }
        void midiIn_ErrorReceived(object sender, MidiInMessageEventArgs e)
        {
        }
        /// <summary>
        /// Stops monitoring first, then disposes both shared static devices and nulls them, so a
        /// later StartMonitoring opens them afresh.
        /// </summary>
        void MidiInOut_Disposed(object sender, System.EventArgs e)
        {
            StopMonitoring();
            if (midiDeviceIn != null)
            {
                midiDeviceIn.Dispose();
                midiDeviceIn = null;
            }
            if (midiOut != null)
            {
                midiOut.Dispose();
                midiOut = null;
            }
        }
        /// <summary>
        /// Acts only when this instance started the device; the ?. operator covers an input that
        /// was already disposed and nulled.
        /// </summary>
        private void StopMonitoring()
        {
            if (monitoring)
            {
                midiDeviceIn?.Stop();
                monitoring = false;
                LoggerManager.logInfo("StopMonitoring");
            }
        }
    }
}
