using System;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// Writes silent SFLX sounds in the layout MW2.Formats.SoundSample reads: "SFLX", four zero
    /// bytes, the block count (32 bits) and the block size (16 bits) at 8 and 12, then one header
    /// byte per block. Header 0 (mode 0, no scaling) is a block of silence with no data after it,
    /// and the reader plays every sample at 11025 Hz, mono.
    /// </summary>
    public static class SoundWriter
    {
        /// <summary>The samples per second the reader gives every SFLX sound.</summary>
        public const int Rate = 11025;

        /// <summary>A silent sound of at least the given length in milliseconds, in blocks of 512 samples.</summary>
        public static byte[] Silence(int milliseconds = 100)
        {
            const int BlockSize = 512;
            int samples = (int)Math.Max(1, (long)milliseconds * Rate / 1000);
            int blocks = (samples + BlockSize - 1) / BlockSize;
            var d = new byte[14 + blocks];
            Encoding.ASCII.GetBytes("SFLX", 0, 4, d, 0);
            BitConverter.GetBytes(blocks).CopyTo(d, 8);
            BitConverter.GetBytes((ushort)BlockSize).CopyTo(d, 12);
            return d;
        }
    }
}
