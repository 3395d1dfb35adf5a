/*
 * Decodes a font resource into widths and pixel arrays for each glyph, measures strings with it
 * and builds a texture atlas. Decode checks the two-byte signature, then follows each glyph's
 * offset. A glyph whose offset or data would run past the buffer, or whose width is not positive,
 * keeps width 0 and null pixels. Measure adds up the widths of characters whose code is below the
 * glyph count and ignores the rest. ToAtlas lays the glyphs out left to right in index order and
 * returns each one's start column in glyphX.
 */
using System;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// A "1." FONT resource: a glyph count at 4, the line height at 8, and from 16 one offset per
    /// glyph to its width followed by width*height 8-bit pixels. Pixel value 14 is ink.
    /// </summary>
    public sealed class HudFont
    {
        public int Height;
        public int[] Widths;
        public byte[][] Pixels;

        public static HudFont Decode(byte[] d)
        {
            if (d.Length < 16 || d[0] != '1' || d[1] != '.')
                throw new ArgumentException("not a FONT resource");
            int count = BitConverter.ToInt32(d, 4);
            var f = new HudFont { Height = BitConverter.ToInt32(d, 8),
                Widths = new int[count], Pixels = new byte[count][] };
            for (int c = 0; c < count; c++)
            {
                int p = BitConverter.ToInt32(d, 16 + c * 4);
                // The 4-byte width must fit inside the buffer; an offset of 0 or less means the
                // glyph is absent.
                if (p <= 0 || p + 4 > d.Length) continue;
                int w = BitConverter.ToInt32(d, p);
                // For example, a width of 5 at height 8 needs 40 pixel bytes after the width
                // field.
                if (w <= 0 || p + 4 + w * f.Height > d.Length) continue;
                f.Widths[c] = w;
                f.Pixels[c] = new byte[w * f.Height];
                Buffer.BlockCopy(d, p + 4, f.Pixels[c], 0, w * f.Height);
            }
            return f;
        }

        public int Measure(string text)
        {
            int x = 0;
            foreach (char ch in text)
                if (ch < Widths.Length) x += Widths[ch];
            return x;
        }

        /// <summary>Glyph atlas, ink at full alpha: draw with a coloured material for any hue.</summary>
        public Texture2D ToAtlas(string name, out int[] glyphX)
        {
            glyphX = new int[Widths.Length];
            int ax = 0;
            for (int c = 0; c < Widths.Length; c++) { glyphX[c] = ax; ax += Widths[c]; }
            // At least 1 pixel wide, so a font with no usable glyphs still yields a valid texture.
            var tex = new Texture2D(Math.Max(1, ax), Height, TextureFormat.RGBA32, false)
            { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Color32 defaults to zero alpha, so every non-ink pixel stays transparent.
            var px = new Color32[tex.width * Height];
            for (int c = 0; c < Widths.Length; c++)
            {
                if (Pixels[c] == null) continue;
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Widths[c]; x++)
                        if (Pixels[c][y * Widths[c] + x] == 14)
                            px[(Height - 1 - y) * tex.width + glyphX[c] + x] = new Color32(255, 255, 255, 255);
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }
    }
}
