using System;
using System.Collections.Generic;
using UnityEngine;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>
    /// The 640x480 byte planes every screen draws on, the picture's palette,
    /// the changed rectangle and the fillers the shell uses.
    /// </summary>
    public sealed class ShellSurface
    {
        public const int Width = 640;
        public const int Height = 480;

        /// <summary>
        /// Front is what gets presented, and Back holds the background that Restore copies back.
        /// </summary>
        public readonly byte[] Front = new byte[Width * Height];
        public readonly byte[] Back = new byte[Width * Height];
        /// <summary>
        /// 256 colours of three bytes each.
        /// </summary>
        public readonly byte[] Palette6 = new byte[768];   // the picture's 6-bit palette
        public bool PaletteDirty;

        // The colour key Restore copies with; -1 copies everything.
        public int RestoreKey = -1;

        /// <summary>The changed rectangle, inclusive; x0 greater than x1 when
        /// nothing changed since the last present.</summary>
        int _dx0 = Width - 1, _dy0 = Height - 1, _dx1 = 0, _dy1 = 0;

        // The texts drawn after and before the items.
        public readonly List<ShellText> DrawAfter = new List<ShellText>();
        public readonly List<ShellText> DrawBefore = new List<ShellText>();

        /// <summary>
        /// True while DrawList runs: text is then drawn only where it touches
        /// the changed rectangle.
        /// </summary>
        public bool InDrawListPass = false;

        public void MarkInclusive(int x0, int y0, int x1, int y1)
        {
            if (x0 < _dx0) _dx0 = x0;
            if (y0 < _dy0) _dy0 = y0;
            if (_dx1 < x1) _dx1 = x1;
            if (_dy1 < y1) _dy1 = y1;
        }

        /// <summary>
        /// Sizes become inclusive corners: x 3 with w 10 marks columns 3 to 12.
        /// </summary>
        public void Mark(int x, int y, int w, int h)
            => MarkInclusive(x, y, x - 1 + w, y - 1 + h);

        public void MarkAll() => MarkInclusive(0, 0, Width - 1, Height - 1);

        /// <summary>
        /// Does the rectangle intersect the changed rectangle.
        /// </summary>
        public bool Touches(int x, int y, int w, int h)
            => _dx1 >= x && x - 1 + w >= _dx0 && _dy1 >= y && y - 1 + h >= _dy0;

        public bool HasDirty { get { return _dx0 <= _dx1 && _dy0 <= _dy1; } }

        /// <summary>
        /// The rectangle to present: the whole screen after a palette change,
        /// otherwise the changed rectangle; false when there is nothing to
        /// present. Clears the changed rectangle and the palette flag as it
        /// answers.
        /// </summary>
        public bool Present(out int x0, out int y0, out int x1, out int y1)
        {
            // Mark and Fill store off-screen coordinates unclipped, so the rectangle is clamped to
            // the screen here first.
            if (_dx0 < 0) _dx0 = 0;
            if (_dy0 < 0) _dy0 = 0;
            if (_dx1 > Width - 1) _dx1 = Width - 1;
            if (_dy1 > Height - 1) _dy1 = Height - 1;
            bool dirty = PaletteDirty || (_dx0 <= _dx1 && _dy0 <= _dy1);
            x0 = PaletteDirty ? 0 : _dx0;
            y0 = PaletteDirty ? 0 : _dy0;
            x1 = PaletteDirty ? Width - 1 : _dx1;
            y1 = PaletteDirty ? Height - 1 : _dy1;
            PaletteDirty = false;
            // Back to the empty state, x0 greater than x1, so the next Mark starts fresh.
            _dx0 = Width - 1; _dy0 = Height - 1; _dx1 = 0; _dy1 = 0;
            return dirty;
        }

        /// <summary>
        /// The picture lands in both buffers, so a later Restore brings it back.
        /// </summary>
        public void LoadBackground(ShellPcx pcx)
        {
            // Only a palette that differs from the current one is flagged.
            bool same = true;
            for (int i = 0; i < 768 && same; i++)
                if (pcx.Palette6[i] != Palette6[i]) same = false;
            if (!same)
            {
                Buffer.BlockCopy(pcx.Palette6, 0, Palette6, 0, 768);
                PaletteDirty = true;
            }
            // Back is filled first and then copied whole, so Front matches it even where a smaller
            // picture left old pixels.
            CopyPcx(pcx, Back);
            Buffer.BlockCopy(Back, 0, Front, 0, Front.Length);
            MarkAll();
        }

        /// <summary>
        /// The picture goes straight to the front buffer and the palette flag
        /// is raised; the back buffer is left as it was. A smaller picture
        /// lands in the top-left corner.
        /// </summary>
        public void ShowPicture(ShellPcx pcx)
        {
            Buffer.BlockCopy(pcx.Palette6, 0, Palette6, 0, 768);
            CopyPcx(pcx, Front);
            MarkAll();
            PaletteDirty = true;
        }

        static void CopyPcx(ShellPcx pcx, byte[] target)
        {
            // Pixels beyond the picture keep what the target held. A picture wider than 640 is
            // cut, with rows still read at its own pitch.
            int cw = Math.Min(Width, pcx.Width);
            int ch = Math.Min(Height, pcx.Height);
            for (int y = 0; y < ch; y++)
                Buffer.BlockCopy(pcx.Pixels, y * pcx.Width, target, y * Width, cw);
        }

        public void FrontToBack()
        {
            // Front is unchanged, so nothing is marked.
            Buffer.BlockCopy(Front, 0, Back, 0, Front.Length);
        }

        public void BackToFront()
        {
            Buffer.BlockCopy(Back, 0, Front, 0, Front.Length);
            MarkAll();
        }

        /// <summary>Copies the back buffer over the front within the
        /// rectangle, keyed by RestoreKey.</summary>
        public void Restore(int x, int y, int w, int h)
        {
            Blit(Back, Width, x, y, w, h, Front, x, y, RestoreKey);
            Mark(x, y, w, h);
        }

        /// <summary>
        /// Copies a byte rectangle onto the front buffer, every pixel.
        /// onlyDirty skips a rectangle that misses the changed rectangle.
        /// </summary>
        public void DrawBuffer(byte[] pixels, int x, int y, int w, int h, bool onlyDirty = false)
        {
            if (onlyDirty && !Touches(x, y, w, h)) return;
            // The source rows lie w bytes apart, and key -1 copies index 0 too.
            Blit(pixels, w, 0, 0, w, h, Front, x, y, -1);
            Mark(x, y, w, h);
        }

        /// <summary>A keyed blit with clipping: key -1 copies everything.</summary>
        static void Blit(byte[] src, int srcPitch, int sx, int sy, int w, int h,
                         byte[] dst, int dx, int dy, int key)
        {
            // Clip against the destination first, then the source. For example, dx -5 with w 20
            // gives sx + 5, w 15 and dx 0.
            if (dx < 0) { sx -= dx; w += dx; dx = 0; }
            if (dy < 0) { sy -= dy; h += dy; dy = 0; }
            if (sx < 0) { dx -= sx; w += sx; sx = 0; }
            if (sy < 0) { dy -= sy; h += sy; sy = 0; }
            if (dx + w > Width) w = Width - dx;
            if (dy + h > Height) h = Height - dy;
            // srcPitch must be positive, and the row count is what the source array actually
            // holds.
            int srcRows = src.Length / srcPitch;
            if (sy + h > srcRows) h = srcRows - sy;
            if (sx + w > srcPitch) w = srcPitch - sx;
            if (w <= 0 || h <= 0) return;
            for (int r = 0; r < h; r++)
            {
                int si = (sy + r) * srcPitch + sx;
                int di = (dy + r) * Width + dx;
                // Unkeyed rows go in one block copy; keyed rows are copied pixel by pixel,
                // skipping the key.
                if (key < 0)
                    Buffer.BlockCopy(src, si, dst, di, w);
                else
                    for (int c = 0; c < w; c++)
                    {
                        byte p = src[si + c];
                        if (p != key) dst[di + c] = p;
                    }
            }
        }

        /// <summary>
        /// Draws a shape frame offset by its bounds; negative pixels are
        /// holes and leave the front buffer as it is. onlyDirty skips a
        /// rectangle that misses the changed rectangle.
        /// </summary>
        public void DrawShape(Shape frame, int x, int y, int w, int h,
                              bool onlyDirty = false)
        {
            // Both the test and the Mark use the caller's rectangle, not the frame's offset
            // bounds.
            if (onlyDirty && !Touches(x, y, w, h)) return;
            int left = x + frame.BoundsX0;
            int top = y + frame.BoundsY0;
            for (int fy = 0; fy < frame.Height; fy++)
            {
                int yy = top + fy;
                if (yy < 0 || yy >= Height) continue;
                for (int fx = 0; fx < frame.Width; fx++)
                {
                    int p = frame.Pixels[fy * frame.Width + fx];
                    int xx = left + fx;
                    if (p < 0 || xx < 0 || xx >= Width) continue;
                    Front[yy * Width + xx] = (byte)p;
                }
            }
            Mark(x, y, w, h);
        }

        /// <summary>
        /// Draws one glyph through a remap into the front buffer; a pixel
        /// remapped to 255 is transparent. A null remap uses DefaultRemap.
        /// Returns the glyph's width.
        /// </summary>
        public int DrawChar(ShellFont font, int x, int y, char ch, byte[] remap)
        {
            int w = font.Width(ch);
            // In a draw-list pass only glyphs touching the changed
            // rectangle are drawn.
            if (InDrawListPass && !Touches(x, y, w, font.Height)) return w;
            if (remap == null) remap = DefaultRemap;
            for (int gy = 0; gy < font.Height; gy++)
            {
                int yy = y + gy;
                if (yy < 0 || yy >= Height) continue;
                for (int gx = 0; gx < w; gx++)
                {
                    int xx = x + gx;
                    if (xx < 0 || xx >= Width) continue;
                    byte v = remap[font.Pixel(ch, gx, gy)];
                    // With an identity remap, font pixel 255 stays 255 and so is transparent as
                    // well.
                    if (v == 255) continue;
                    Front[yy * Width + xx] = v;
                }
            }
            Mark(x, y, w, font.Height);
            return w;
        }

        /// <summary>
        /// Draws the translated string from x; returns its width.
        /// </summary>
        public int DrawString(ShellFont font, int x, int y, string s, byte[] remap)
        {
            return DrawRawString(font, x, y, ShellFont.Tr(s), remap);
        }

        /// <summary>DrawString without the translation.</summary>
        public int DrawRawString(ShellFont font, int x, int y, string s, byte[] remap)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int width = font.RawWidth(s);
            // A string outside the changed rectangle still returns its width, so callers can lay
            // out after it.
            if (width == 0 || (InDrawListPass && !Touches(x, y, width, font.Height)))
                return width;
            // A string that touches the changed rectangle is drawn whole.
            bool wasPass = InDrawListPass;
            // The flag is saved and restored rather than cleared, because this also runs outside a
            // pass.
            InDrawListPass = false;
            int pen = x;
            foreach (char ch in s) pen += DrawChar(font, pen, y, ch, remap);
            InDrawListPass = wasPass;
            return width;
        }

        /// <summary>Fills the inclusive rectangle of the front buffer.</summary>
        public void Fill(int x0, int y0, int x1, int y1, byte color)
        {
            for (int y = Math.Max(0, y0); y <= Math.Min(Height - 1, y1); y++)
                for (int x = Math.Max(0, x0); x <= Math.Min(Width - 1, x1); x++)
                    Front[y * Width + x] = color;
            // The mark is not clipped; Present clamps it.
            MarkInclusive(x0, y0, x1, y1);
        }

        /// <summary>
        /// An identity remap with index 0 transparent (255); index 1 becomes
        /// color1 when color1 is not negative.
        /// </summary>
        public static byte[] MakeRemap(int color1)
        {
            var remap = new byte[256];
            // 255 is the value DrawChar treats as transparent.
            remap[0] = 255;
            for (int i = 1; i < 256; i++) remap[i] = (byte)i;
            if (color1 >= 0) remap[1] = (byte)color1;
            return remap;
        }

        /// <summary>Draws the before (0) or after list.</summary>
        public void DrawList(int which)
        {
            InDrawListPass = true;
            // The list is copied because drawing a typing text can add it to DrawAfter while the
            // pass runs.
            foreach (var item in (which == 0 ? DrawBefore : DrawAfter).ToArray())
                item.Draw();
            InDrawListPass = false;
        }

        /// <summary>A neutral remap: index 0 transparent, the rest identity.</summary>
        public static readonly byte[] DefaultRemap = MakeRemap(-1);
    }
}
