using System;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// One frame of a SHP picture. The file starts with a 4-byte version ("1.10"), the frame
    /// count as an int at 4, and from 8 one pair of ints per frame: the frame's offset and the
    /// offset of its palette block (0 for none; a block is an int count, then count entries of
    /// index, red, green, blue). A frame starts with its height - 1 (u16 at +0), width - 1
    /// (u16 at +2), hot spot y and x (u16 at +4 and +6) and its bounds x0, y0, x1, y1 (ints
    /// at +8..+23, inclusive), then from +24 one run-coded row per bounds line, top row first:
    /// code 0 ends the row, code 1 and a count byte skip that many pixels, an even code 2n is
    /// followed by n pixel bytes, and an odd code 2n+1 by one byte repeated n times. Pixels no
    /// code fills are holes. The hot spot and pixel coding are the project's own reading of the
    /// parts the code gives no hint of.
    /// </summary>
    public sealed class Shape
    {
        /// <summary>Size of the pixel box, from the bounds.</summary>
        public int Width, Height;
        /// <summary>Palette indices, row by row from the top; -1 is a hole.</summary>
        public int[] Pixels;
        /// <summary>Top-left corner of the pixel box relative to the drawing position.</summary>
        public int BoundsX0, BoundsY0;
        public int HotX, HotY;
        /// <summary>Size from the frame header: the stored values plus one.</summary>
        public int HeaderWidth, HeaderHeight;

        /// <summary>The first frame of a SHP picture.</summary>
        public static Shape Decode(byte[] data)
        {
            CheckHeader(data);
            return DecodeFrame(data, BitConverter.ToInt32(data, 8));
        }

        /// <summary>Every frame of a SHP picture, in table order.</summary>
        public static Shape[] DecodeFrames(byte[] data)
        {
            CheckHeader(data);
            int count = BitConverter.ToInt32(data, 4);
            var frames = new Shape[count];
            // Frame i's offset sits at 8 + i*8; the int after it is its palette offset.
            for (int i = 0; i < count; i++)
                frames[i] = DecodeFrame(data, BitConverter.ToInt32(data, 8 + i * 8));
            return frames;
        }

        static void CheckHeader(byte[] data)
        {
            // The version must start "1." and the header must hold the frame count and the first
            // table entry.
            if (data.Length < 16 || data[0] != '1' || data[1] != '.')
                throw new ArgumentException("not a SHP picture");
        }

        static Shape DecodeFrame(byte[] d, int at)
        {
            var s = new Shape
            {
                HeaderHeight = BitConverter.ToUInt16(d, at) + 1,
                HeaderWidth = BitConverter.ToUInt16(d, at + 2) + 1,
                HotY = BitConverter.ToUInt16(d, at + 4),
                HotX = BitConverter.ToUInt16(d, at + 6),
                BoundsX0 = BitConverter.ToInt32(d, at + 8),
                BoundsY0 = BitConverter.ToInt32(d, at + 12),
            };
            // Bounds are inclusive, so x0 = -2 and x1 = 5 give a width of 8.
            s.Width = BitConverter.ToInt32(d, at + 16) - s.BoundsX0 + 1;
            s.Height = BitConverter.ToInt32(d, at + 20) - s.BoundsY0 + 1;
            s.Pixels = new int[s.Width * s.Height];
            for (int i = 0; i < s.Pixels.Length; i++) s.Pixels[i] = -1;
            int p = at + 24;
            for (int row = 0; row < s.Height; row++)
            {
                int x = 0;
                int line = row * s.Width;
                while (true)
                {
                    int code = d[p++];
                    if (code == 0) break;
                    if (code == 1) { x += d[p++]; continue; }
                    int n = code >> 1;
                    // Pixels past the row's end are dropped rather than spilling into the next
                    // row.
                    if ((code & 1) == 0)
                    {
                        for (int k = 0; k < n; k++, x++)
                            if (x < s.Width) s.Pixels[line + x] = d[p + k];
                        p += n;
                    }
                    else
                    {
                        int value = d[p++];
                        for (int k = 0; k < n; k++, x++)
                            if (x < s.Width) s.Pixels[line + x] = value;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// RGBA texture of the pixel box through the palette, holes fully transparent, row 0 at
        /// the bottom.
        /// </summary>
        public Texture2D ToTexture(Color32[] palette, string name)
        {
            var tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
            };
            var colors = new Color32[Width * Height];
            for (int row = 0; row < Height; row++)
            {
                for (int col = 0; col < Width; col++)
                {
                    int p = Pixels[row * Width + col];
                    // Shape rows are stored top-first; Unity textures are bottom-first.
                    colors[(Height - 1 - row) * Width + col] = p < 0 ? new Color32(0, 0, 0, 0) : palette[p];
                }
            }
            tex.SetPixels32(colors);
            tex.Apply();
            return tex;
        }
    }
}
