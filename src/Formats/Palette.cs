using UnityEngine;

namespace MW2.Formats
{
    /// <summary>RGB.PAL: 256 colours, 6 bits each.</summary>
    public static class Palette
    {
        /// <summary>
        /// Example: Expand(63) is 252 | 3 = 255 and Expand(32) is 130. Bytes above 63 would pass
        /// 255 and are clamped.
        /// </summary>
        public static Color32[] Decode(byte[] data)
        {
            // data must hold at least 768 bytes, three per entry in R, G, B order. Every colour is
            // opaque.
            Color32[] colors = new Color32[256];
            for (int i = 0; i < 256; i++)
                colors[i] = new Color32(Expand(data[i * 3 + 0]), Expand(data[i * 3 + 1]), Expand(data[i * 3 + 2]), 255);
            return colors;
        }

        // 6-bit to 8-bit: shift up two, then repeat the top two bits into the bottom
        // two, so ramps stay exact at the ends.
        public static byte Expand(byte v) { return (byte)Mathf.Min(255, (v << 2) | (v >> 4)); }

        // One row, point filtered, one texel per palette entry.
        public static Texture2D ToTexture(Color32[] colors, string name)
        {
            // With no mipmaps and point filtering, each lookup lands on exactly one entry.
            var tex = new Texture2D(256, 1, TextureFormat.RGBA32, false)
            {
                name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
            };
            // colors must have exactly 256 entries to fill the 256 by 1 texture.
            tex.SetPixels32(colors);
            tex.Apply();
            return tex;
        }
    }
}
