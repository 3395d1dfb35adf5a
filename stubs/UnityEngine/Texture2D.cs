// Stand-in for Unity: Texture2D, a texture whose pixels are kept in memory (row 0 is the bottom row).
using System;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>A 2D texture with real pixel storage: one Color32 per pixel, row 0 at the bottom.</summary>
    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private static Texture2D _black;

        internal Color32[] _pixels;

        /// <summary>Makes an RGBA32 texture with mipmaps, all pixels transparent black.</summary>
        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        /// <summary>Makes a texture of the given format, all pixels transparent black.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>Makes a texture of the given format and colour space, all pixels transparent black.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _width = width;
            _height = height;
            format = textureFormat;
            _pixels = new Color32[Math.Max(0, width) * Math.Max(0, height)];
        }

        /// <summary>The pixel format the texture was made with.</summary>
        public TextureFormat format { get; private set; }

        /// <summary>A shared 4x4 texture whose pixels are all opaque white.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = Filled(new Color32(255, 255, 255, 255), "UnityWhite");
                }
                return _white;
            }
        }

        /// <summary>A shared 4x4 texture whose pixels are all opaque black.</summary>
        public static Texture2D blackTexture
        {
            get
            {
                if (_black == null)
                {
                    _black = Filled(new Color32(0, 0, 0, 255), "UnityBlack");
                }
                return _black;
            }
        }

        private static Texture2D Filled(Color32 c, string name)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.name = name;
            for (int i = 0; i < t._pixels.Length; i++)
            {
                t._pixels[i] = c;
            }
            return t;
        }

        /// <summary>Uploads the pixels to the renderer; here the pixels are already current.</summary>
        public void Apply()
        {
        }

        /// <summary>Uploads the pixels to the renderer; here the pixels are already current.</summary>
        public void Apply(bool updateMipmaps)
        {
        }

        /// <summary>Sets pixel (x, y), y counted from the bottom; positions outside the texture are ignored.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height)
            {
                return;
            }
            _pixels[y * _width + x] = color;
        }

        /// <summary>Reads pixel (x, y), y counted from the bottom; positions outside are clamped to the edge.</summary>
        public Color GetPixel(int x, int y)
        {
            if (_pixels.Length == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            x = Math.Clamp(x, 0, _width - 1);
            y = Math.Clamp(y, 0, _height - 1);
            return _pixels[y * _width + x];
        }

        /// <summary>Replaces every pixel, row by row from the bottom.</summary>
        public void SetPixels(Color[] colors)
        {
            int n = Math.Min(colors.Length, _pixels.Length);
            for (int i = 0; i < n; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        /// <summary>All pixels as Color, row by row from the bottom.</summary>
        public Color[] GetPixels()
        {
            var result = new Color[_pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = _pixels[i];
            }
            return result;
        }

        /// <summary>Replaces every pixel, row by row from the bottom.</summary>
        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        }

        /// <summary>A copy of all pixels, row by row from the bottom.</summary>
        public Color32[] GetPixels32()
        {
            return (Color32[])_pixels.Clone();
        }

        /// <summary>
        /// Fills the pixels from raw data in the texture's own format (RGBA32: four bytes r, g, b, a
        /// per pixel; R8: one byte of red per pixel, green and blue 0, alpha 255), from the bottom row.
        /// Only mip level 0 is kept.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            if (mipLevel != 0 || data == null || data.Length == 0)
            {
                return;
            }
            int total = Buffer.ByteLength(data);
            int elementSize = total / data.Length;
            int start = sourceDataStartIndex * elementSize;
            var bytes = new byte[total - start];
            Buffer.BlockCopy(data, start, bytes, 0, bytes.Length);
            int stride = format == TextureFormat.R8 ? 1 : 4;
            int n = Math.Min(_pixels.Length, bytes.Length / stride);
            for (int i = 0; i < n; i++)
            {
                int o = i * stride;
                _pixels[i] = stride == 1
                    ? new Color32(bytes[o], 0, 0, 255)
                    : new Color32(bytes[o], bytes[o + 1], bytes[o + 2], bytes[o + 3]);
            }
        }

        /// <summary>
        /// Decodes a PNG, JPG, BMP or TGA file into this texture, which takes the picture's size and
        /// the RGBA32 format. Returns false, leaving the texture as it was, when the data is not a picture.
        /// </summary>
        internal bool Decode(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null)
            {
                return false;
            }
            int w = image.Width;
            int h = image.Height;
            var pixels = new Color32[w * h];
            byte[] src = image.Data;
            // The decoder gives the top row first; Unity keeps the bottom row first.
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int o = row + x * 4;
                    pixels[y * w + x] = new Color32(src[o], src[o + 1], src[o + 2], src[o + 3]);
                }
            }
            _width = w;
            _height = h;
            _pixels = pixels;
            format = TextureFormat.RGBA32;
            return true;
        }
    }
}
