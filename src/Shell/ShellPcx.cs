using System;

namespace MW2.Shell
{
    /// <summary>The shell's 8-bit PCX decoder. The palette is scaled from 8-bit to 6-bit
    /// components.</summary>
    public sealed class ShellPcx
    {
        public int Width, Height;
        public byte[] Pixels;                 // 1 palette index per pixel.
        public readonly byte[] Palette6 = new byte[768];   // 6-bit VGA RGB

        public static ShellPcx Decode(byte[] d)
        {
            var p = new ShellPcx
            {
                Width = BitConverter.ToInt16(d, 8) - BitConverter.ToInt16(d, 4) + 1,
                Height = BitConverter.ToInt16(d, 10) - BitConverter.ToInt16(d, 6) + 1,
            };
            // Bytes per line, read from header offset 66.
            int bpl = BitConverter.ToUInt16(d, 66);
            p.Pixels = new byte[p.Width * p.Height];

            // A line is padded out to bpl and can be wider than the picture;
            // only the picture's width is kept.
            byte[] line = new byte[bpl];
            // Pixel data starts after the 128-byte header.
            int src = 128;
            for (int y = 0; y < p.Height; y++)
            {
                int li = 0;
                while (li < bpl && src < d.Length)
                {
                    int b = d[src++];
                    // With the top two bits set, the low six give a repeat count (0..63) for the
                    // next byte.
                    if ((b & 0xC0) == 0xC0)
                    {
                        int run = b & 63;
                        byte val = d[src++];
                        for (int i = 0; i < run && li < bpl; i++) line[li++] = val;
                    }
                    else line[li++] = (byte)b;
                }
                Buffer.BlockCopy(line, 0, p.Pixels, y * p.Width, Math.Min(p.Width, bpl));
            }

            // The palette is the file's last 768 bytes. Shifting by 2 maps 0..255 to 0..63, so 255
            // becomes 63.
            for (int i = 0; i < 768; i++) p.Palette6[i] = (byte)(d[d.Length - 768 + i] >> 2);
            return p;
        }
    }
}
