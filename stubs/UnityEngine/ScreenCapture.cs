// Stand-in for Unity: ScreenCapture. A capture is a PNG of the textures that GUI.DrawTexture drew in
// the frame, written at the frame's end.
using System;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>Screenshots: a picture of what the GUI drew with DrawTexture in the frame, nothing more.</summary>
    public static class ScreenCapture
    {
        /// <summary>Asks for a PNG of the screen at the path, written at the end of this frame.</summary>
        public static void CaptureScreenshot(string filename)
        {
            Device.PendingCaptures.Add(filename);
        }

        /// <summary>Asks for a PNG of the screen at the path; the size factor is not applied.</summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            Device.PendingCaptures.Add(filename);
        }

        /// <summary>
        /// Writes the frame's picture as a PNG at the path, making its folder: a black screen-sized
        /// image with every drawn Texture2D laid over its rectangle in drawing order, scaled by
        /// nearest pixel and blended by its alpha. Render textures draw nothing. Called by the frame
        /// loop at the end of a frame for each pending capture.
        /// </summary>
        internal static void WriteCapture(string path)
        {
            int w = Math.Max(1, Screen.width);
            int h = Math.Max(1, Screen.height);
            var image = new byte[w * h * 4];
            for (int i = 3; i < image.Length; i += 4)
            {
                image[i] = 255;
            }
            for (int n = 0; n < Device.DrawnTextures.Count; n++)
            {
                (Texture texture, Rect rect) = Device.DrawnTextures[n];
                Rect uv = n < Device.DrawnTexCoords.Count ? Device.DrawnTexCoords[n] : new Rect(0f, 0f, 1f, 1f);
                if (texture is Texture2D t2d)
                {
                    Draw(image, w, h, t2d, rect, uv);
                }
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            using (var stream = File.Create(path))
            {
                new ImageWriter().WritePng(image, w, h, ColorComponents.RedGreenBlueAlpha, stream);
            }
        }

        /// <summary>
        /// Lays the texture's part uv (0..1 from the bottom-left) over the screen rectangle (top-left
        /// origin): each covered pixel takes the nearest texel, blended over the image by its alpha.
        /// </summary>
        private static void Draw(byte[] image, int w, int h, Texture2D tex, Rect rect, Rect uv)
        {
            int tw = tex.width;
            int th = tex.height;
            Color32[] px = tex._pixels;
            bool clamp = tex.wrapMode == TextureWrapMode.Clamp;
            if (tw <= 0 || th <= 0 || rect.width == 0f || rect.height == 0f)
            {
                return;
            }
            float left = Math.Min(rect.x, rect.x + rect.width);
            float top = Math.Min(rect.y, rect.y + rect.height);
            float rw = Math.Abs(rect.width);
            float rh = Math.Abs(rect.height);
            int x0 = Math.Max(0, (int)Math.Round(left));
            int y0 = Math.Max(0, (int)Math.Round(top));
            int x1 = Math.Min(w, (int)Math.Round(left + rw));
            int y1 = Math.Min(h, (int)Math.Round(top + rh));
            for (int sy = y0; sy < y1; sy++)
            {
                // v runs upwards in the texture while the screen's y runs down.
                float fy = (sy + 0.5f - top) / rh;
                float v = uv.y + uv.height * (1f - fy);
                int ty = Wrap((int)Math.Floor(v * th), th, clamp);
                for (int sx = x0; sx < x1; sx++)
                {
                    float fx = (sx + 0.5f - left) / rw;
                    float u = uv.x + uv.width * fx;
                    int tx = Wrap((int)Math.Floor(u * tw), tw, clamp);
                    Color32 c = px[ty * tw + tx];
                    int o = (sy * w + sx) * 4;
                    int a = c.a;
                    if (a == 0)
                    {
                        continue;
                    }
                    image[o] = (byte)((c.r * a + image[o] * (255 - a)) / 255);
                    image[o + 1] = (byte)((c.g * a + image[o + 1] * (255 - a)) / 255);
                    image[o + 2] = (byte)((c.b * a + image[o + 2] * (255 - a)) / 255);
                }
            }
        }

        /// <summary>A texel index held inside 0..size-1: clamped to the edge, or else repeated.</summary>
        private static int Wrap(int i, int size, bool clamp)
        {
            if (clamp)
            {
                return Math.Clamp(i, 0, size - 1);
            }
            i %= size;
            return i < 0 ? i + size : i;
        }
    }
}
