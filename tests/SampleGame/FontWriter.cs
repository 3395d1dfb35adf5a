using System;
using System.IO;

namespace SampleGame
{
    /// <summary>
    /// Writes shell fonts in the layout MW2.Shell.ShellFont reads: the glyph count at byte 4, the
    /// height at 8, one 32-bit glyph offset per character from 16, and per glyph its width (32
    /// bits) and width x height pixel bytes, row by row. Pixel 0 is clear and 1 the ink. The
    /// placeholder glyphs are plain blocks: every printable character is a filled box with a
    /// one-pixel gap to its right and below, and so are 1 and 2 (the mech lab's armour arrows); the
    /// space is a gap, the others have no width.
    /// </summary>
    public static class FontWriter
    {
        /// <summary>A 256-glyph font of the given height.</summary>
        public static byte[] Write(int height)
        {
            if (height < 2) throw new ArgumentOutOfRangeException(nameof(height));
            int width = Math.Max(2, height * 2 / 3);
            const int Count = 256;
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(0);
            w.Write(Count);
            w.Write(height);
            w.Write(0);
            int offset = 16 + Count * 4;
            for (int c = 0; c < Count; c++)
            {
                w.Write(offset);
                offset += 4 + GlyphWidth(c, width) * height;
            }
            for (int c = 0; c < Count; c++)
            {
                int gw = GlyphWidth(c, width);
                w.Write(gw);
                bool ink = c > 32 && c < 127 || c == 1 || c == 2;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < gw; x++)
                        w.Write((byte)(ink && x < gw - 1 && y < height - 1 ? 1 : 0));
            }
            w.Flush();
            return s.ToArray();
        }

        static int GlyphWidth(int c, int width) => c >= 32 && c < 127 || c == 1 || c == 2 ? width : 0;
    }
}
