/*
 * Opens a Windows MIDI output device through winmm and forwards short MIDI messages to it. Open
 * returns null on platforms other than Windows NT, or when opening both the mapper and device 0
 * fails.
 */
using System;
using System.Runtime.InteropServices;

namespace MW2
{
    /// <summary>Thin P/Invoke wrapper around the Windows MIDI out device.</summary>
    public sealed class WindowsMidiOutput : IDisposable
    {
        private IntPtr _handle;

        [DllImport("winmm.dll")]
        private static extern uint midiOutOpen(out IntPtr handle, uint device, UIntPtr callback, UIntPtr instance,
            uint flags);

        [DllImport("winmm.dll")]
        private static extern uint midiOutShortMsg(IntPtr handle, uint message);

        [DllImport("winmm.dll")]
        private static extern uint midiOutClose(IntPtr handle);

        /// <summary>
        /// First tries device ID uint.MaxValue, which winmm treats as MIDI_MAPPER, then falls back
        /// to device 0. A nonzero return is a winmm error code.
        /// </summary>
        public static WindowsMidiOutput Open()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return null;
            WindowsMidiOutput output = new WindowsMidiOutput();
            if (midiOutOpen(out output._handle, uint.MaxValue, UIntPtr.Zero, UIntPtr.Zero, 0) != 0)
                if (midiOutOpen(out output._handle, 0, UIntPtr.Zero, UIntPtr.Zero, 0) != 0)
                    return null;
            return output;
        }

        /// <summary>
        /// The message packs the status byte and up to two data bytes into the low three bytes.
        /// Calls after Dispose are ignored, and the winmm result is discarded.
        /// </summary>
        public void Send(uint message)
        {
            if (_handle != IntPtr.Zero)
                midiOutShortMsg(_handle, message);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                midiOutClose(_handle);
                // Zeroing the handle makes a second Dispose, and any later Send, do nothing.
                _handle = IntPtr.Zero;
            }
        }
    }
}
