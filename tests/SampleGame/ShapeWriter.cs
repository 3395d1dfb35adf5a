using System;
using System.Collections.Generic;
using System.IO;

namespace SampleGame
{
    /// <summary>
    /// Writes SHP pictures in the layout the project's Shape reader reads: "1.10", the frame
    /// count, one (frame offset, palette offset) pair per frame, then each frame's header
    /// (height - 1, width - 1, hot y, hot x as u16; bounds x0, y0, x1, y1 as ints) and its
    /// run-coded rows. Every pixel of a frame is one colour index, so the pictures are blank.
    /// </summary>
    public static class ShapeWriter
    {
        /// <summary>A one-frame picture of width x height pixels of one colour index.</summary>
        public static byte[] Write(int width, int height, byte colour = 0, int hotX = 0, int hotY = 0)
            => WriteFrames(1, width, height, colour, hotX, hotY);

        /// <summary>
        /// count frames of width x height pixels of one colour index. The bounds start at minus
        /// the hot spot, so the hot spot is the drawing position. A palette, when given, is
        /// written after the frames as frame 0's palette block of (index, red, green, blue)
        /// entries with 6-bit colours; otherwise every palette offset is 0.
        /// </summary>
        public static byte[] WriteFrames(int count, int width, int height, byte colour = 0, int hotX = 0, int hotY = 0,
            IList<(byte index, byte red, byte green, byte blue)> palette = null)
        {
            var frame = Frame(width, height, colour, hotX, hotY);
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            w.Write(new[] { (byte)'1', (byte)'.', (byte)'1', (byte)'0' });
            w.Write(count);
            int first = 8 + count * 8;
            int paletteAt = palette == null ? 0 : first + count * frame.Length;
            for (int i = 0; i < count; i++)
            {
                w.Write(first + i * frame.Length);
                w.Write(i == 0 ? paletteAt : 0);
            }
            for (int i = 0; i < count; i++) w.Write(frame);
            if (palette != null)
            {
                w.Write(palette.Count);
                foreach (var (index, red, green, blue) in palette)
                    w.Write(new[] { index, red, green, blue });
            }
            w.Flush();
            return stream.ToArray();
        }

        static byte[] Frame(int width, int height, byte colour, int hotX, int hotY)
        {
            if (width < 1 || height < 1 || width > 65536 || height > 65536)
                throw new ArgumentOutOfRangeException(nameof(width), "a frame is 1 to 65536 pixels each way");
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            w.Write((ushort)(height - 1));
            w.Write((ushort)(width - 1));
            w.Write((ushort)hotY);
            w.Write((ushort)hotX);
            w.Write(-hotX);
            w.Write(-hotY);
            w.Write(width - 1 - hotX);
            w.Write(height - 1 - hotY);
            for (int row = 0; row < height; row++)
            {
                // Runs of at most 127 repeats: the odd code 2n+1 and the colour byte.
                for (int left = width; left > 0; left -= 127)
                {
                    int n = Math.Min(127, left);
                    w.Write((byte)(n * 2 + 1));
                    w.Write(colour);
                }
                w.Write((byte)0);
            }
            w.Flush();
            return stream.ToArray();
        }
    }
}
