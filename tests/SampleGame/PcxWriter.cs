using System;
using System.IO;

namespace SampleGame
{
    /// <summary>
    /// Writes 8-bit PCX pictures in the layout MW2.Shell.ShellPcx reads: the 128-byte header
    /// (x0, y0, x1, y1 at 4..10, one plane, bytes per line at 66), run-coded rows (a byte with
    /// the top two bits set repeats the next byte its low six bits' times), then the marker 12 and
    /// the 768-byte palette of 8-bit components, which the reader scales to 6 bits.
    /// </summary>
    public static class PcxWriter
    {
        /// <summary>A width x height picture, every pixel the colour index, with the palette given (768 bytes, 8-bit RGB).</summary>
        public static byte[] Write(int width, int height, byte colour, byte[] palette)
        {
            var pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
            return Write(width, height, pixels, palette);
        }

        /// <summary>A width x height picture of palette indices, row by row from the top.</summary>
        public static byte[] Write(int width, int height, byte[] pixels, byte[] palette)
        {
            if (palette.Length != 768) throw new ArgumentException("a palette has 768 bytes", nameof(palette));
            int bytesPerLine = (width + 1) & ~1;
            var s = new MemoryStream();
            var header = new byte[128];
            header[0] = 10;                 // ZSoft
            header[1] = 5;                  // version 3.0 with a 256-colour palette
            header[2] = 1;                  // run coding
            header[3] = 8;                  // bits per pixel
            Put16(header, 8, width - 1);
            Put16(header, 10, height - 1);
            Put16(header, 12, 72);
            Put16(header, 14, 72);
            header[65] = 1;                 // planes
            Put16(header, 66, bytesPerLine);
            Put16(header, 68, 1);           // colour palette
            s.Write(header, 0, header.Length);
            var line = new byte[bytesPerLine];
            for (int y = 0; y < height; y++)
            {
                Buffer.BlockCopy(pixels, y * width, line, 0, width);
                for (int x = 0; x < bytesPerLine;)
                {
                    byte v = line[x];
                    int run = 1;
                    while (x + run < bytesPerLine && run < 63 && line[x + run] == v) run++;
                    if (run > 1 || (v & 0xC0) == 0xC0)
                    {
                        s.WriteByte((byte)(0xC0 | run));
                    }
                    s.WriteByte(v);
                    x += run;
                }
            }
            s.WriteByte(12);
            s.Write(palette, 0, palette.Length);
            return s.ToArray();
        }

        static void Put16(byte[] d, int o, int v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
        }
    }
}
