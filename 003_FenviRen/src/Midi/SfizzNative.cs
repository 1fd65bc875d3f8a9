/*
 * Declares cdecl P/Invoke bindings into the native sfizz synthesizer library. sfizz_create_synth
 * returns an opaque handle that every other function takes as its first argument, and sfizz_free
 * releases it. The event senders take a delay in frames within the next rendered block, and
 * sfizz_render_block writes the audio for that block.
 */
using System;
using System.Runtime.InteropServices;

namespace FenviRen.Midi
{
    internal static class SfizzNative
    {
        const string DLL = "sfizz.dll";
        const CallingConvention CC = CallingConvention.Cdecl;

        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr sfizz_create_synth();
        [DllImport(DLL, CallingConvention = CC)] public static extern void   sfizz_free(IntPtr synth);
        /// <summary>
        /// The return value is marshaled as a one-byte bool to match C's bool, and the path is
        /// passed as a null-terminated ANSI string.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)] [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool sfizz_load_file(IntPtr synth, [MarshalAs(UnmanagedType.LPStr)] string path);
        [DllImport(DLL, CallingConvention = CC)] public static extern void   sfizz_set_sample_rate(IntPtr synth, float sampleRate);
        [DllImport(DLL, CallingConvention = CC)] public static extern void   sfizz_set_samples_per_block(IntPtr synth, int samplesPerBlock);
        [DllImport(DLL, CallingConvention = CC)] public static extern void   sfizz_send_note_on(IntPtr synth, int delay, int noteNumber, int velocity);
        [DllImport(DLL, CallingConvention = CC)] public static extern void   sfizz_send_note_off(IntPtr synth, int delay, int noteNumber, int velocity);
        [DllImport(DLL, CallingConvention = CC)] public static extern void   sfizz_send_cc(IntPtr synth, int delay, int ccNumber, int ccValue);
        [DllImport(DLL, CallingConvention = CC)] public static extern void   sfizz_send_pitch_wheel(IntPtr synth, int delay, int pitch);
        /// <summary>
        /// channels points to an array of numChannels float buffer pointers, each with room for
        /// numFrames samples.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)] public static extern void   sfizz_render_block(IntPtr synth, IntPtr channels, int numChannels, int numFrames);
    }
}
