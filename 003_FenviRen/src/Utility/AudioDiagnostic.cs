/*
 * Logs a one-off snapshot of the Windows audio setup: the default render device and its mix
 * format, the device period, the stream latency and buffer size of a shared-mode client, the
 * system timer resolution, and every active render device. Each probe has its own try block, so a
 * failing call is logged with its exception and the later probes still run. The outer catch covers
 * failures before them, such as getting the default endpoint.
 */
using System;
using NAudio.CoreAudioApi;
using FenviRen.Log;

namespace FenviRen.Utility
{
    public static class AudioDiagnostic
    {
        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        private static extern int NtQueryTimerResolution(out uint minResolution, out uint maxResolution, out uint currentResolution);

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint period);

        public static void Run()
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                LoggerManager.logInfo($"GP delay Device: {defaultDevice.FriendlyName} | State: {defaultDevice.State}");

                var client = defaultDevice.AudioClient;
                var format = client.MixFormat;
                LoggerManager.logInfo($"GP delay Mix: {format.SampleRate}Hz {format.Channels}ch {format.BitsPerSample}bit");

                try
                {
                    client.GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
                    // Periods come in 100-nanosecond units, so dividing by 10000 gives
                    // milliseconds: 100000 becomes 10 ms.
                    LoggerManager.logInfo($"GP delay Period: default={defaultPeriod / 10000.0}ms, min={minimumPeriod / 10000.0}ms");
                }
                catch (Exception ex)
                {
                    LoggerManager.logInfo($"GP delay Period FAILED: {ex.GetType().Name}: {ex.Message}");
                }

                try
                {
                    // Initializes in shared mode with the device mix format and a requested buffer
                    // of 10,000,000 × 100 ns; StreamLatency and BufferSize are read only after
                    // this call succeeds.
                    client.Initialize(AudioClientShareMode.Shared,
                        AudioClientStreamFlags.None,
                        10000000L, // 1s buffer
                        0,
                        format,
                        Guid.Empty);
                    var latency = client.StreamLatency;
                    var bufferSize = client.BufferSize;
                    // BufferSize counts frames, so frames × 1000 / sample rate gives milliseconds:
                    // 48000 frames at 48000 Hz logs as 1000.00 ms.
                    var bufferMs = bufferSize * 1000.0 / format.SampleRate;

                    LoggerManager.logInfo($"GP delay StreamLatency: {latency / 10000.0}ms");
                    LoggerManager.logInfo($"GP delay BufferSize: {bufferSize} frames = {bufferMs:F2}ms");
                }
                catch (Exception ex)
                {
                    LoggerManager.logInfo($"GP delay StreamLatency FAILED: {ex.GetType().Name}: {ex.Message} | HR=0x{ex.HResult:X8}");
                }

                try
                {
                    NtQueryTimerResolution(out uint minRes, out uint maxRes, out uint curRes);
                    // The timer values are also in 100-nanosecond units, so 156250 logs as 15.625
                    // ms.
                    LoggerManager.logInfo($"GP delay Timer resolution: current={curRes / 10000.0}ms, min={minRes / 10000.0}ms");
                }
                catch (Exception ex)
                {
                    LoggerManager.logInfo($"GP delay Timer FAILED: {ex.Message}");
                }

                try
                {
                    var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                    foreach (var dev in devices)
                    {
                        // A device is tagged as default when its ID matches the endpoint fetched
                        // above.
                        var isDefault = dev.ID == defaultDevice.ID ? " [DEFAULT]" : "";
                        LoggerManager.logInfo($"GP delay Render device: {dev.FriendlyName}{isDefault}");
                    }
                }
                catch (Exception ex)
                {
                    LoggerManager.logInfo($"GP delay EnumDevices FAILED: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                LoggerManager.logInfo($"GP delay diagnostic FAILED: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
