using System;
using System.IO;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// Writes blank Smacker movies in the layout MW2.Formats.Smacker decodes: the 104-byte header
    /// ("SMK2", width, height, frame count, frame rate as milliseconds per frame, flags, the
    /// audio sizes, the size of the tree block and of each of the four trees, the audio rates),
    /// one size and one type byte per frame, the tree block, then the frames. All four trees are
    /// absent (one 0 bit each), so every 4x4 block decodes as a one-colour block of index 0; the
    /// first frame carries a palette chunk that sets colour 0, and there is no sound.
    /// </summary>
    public static class SmackerWriter
    {
        /// <summary>
        /// A movie of frames blank frames of width x height (multiples of 4) shown for
        /// msPerFrame each, in the colour of 6-bit red, green and blue.
        /// </summary>
        public static byte[] Blank(int width, int height, int frames, int msPerFrame, byte red = 0, byte green = 0, byte blue = 0)
        {
            if (width < 4 || height < 4 || width % 4 != 0 || height % 4 != 0)
                throw new ArgumentException("the size is a multiple of 4 pixels each way");
            if (frames < 1) throw new ArgumentOutOfRangeException(nameof(frames));
            if (red > 63 || green > 63 || blue > 63) throw new ArgumentException("colours have 6 bits");
            // The palette chunk: its length in 4-byte units (counting this byte), colour 0 as
            // three 6-bit values, then two skips over the other 255 colours (128 and 127).
            byte[] palette = { 2, red, green, blue, 0x80 | 127, 0x80 | 126, 0, 0 };
            byte[] trees = { 0 };
            var bodies = new byte[frames][];
            bodies[0] = palette;
            for (int i = 1; i < frames; i++) bodies[i] = new byte[4];

            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(Encoding.ASCII.GetBytes("SMK2"));
            w.Write(width);
            w.Write(height);
            w.Write(frames);
            w.Write(msPerFrame);
            w.Write(0);                                     // flags: no ring frame
            for (int i = 0; i < 7; i++) w.Write(0);         // audio sizes
            w.Write(trees.Length);
            for (int i = 0; i < 4; i++) w.Write(0);         // tree sizes
            for (int i = 0; i < 7; i++) w.Write(0);         // audio rates: no sound
            w.Write(0);
            foreach (var b in bodies) w.Write(b.Length);
            for (int i = 0; i < frames; i++) w.Write((byte)(i == 0 ? 1 : 0));
            w.Write(trees);
            foreach (var b in bodies) w.Write(b);
            w.Flush();
            return s.ToArray();
        }
    }
}
