// Stand-in for Unity: ImageConversion, the picture-file helpers for Texture2D.
namespace UnityEngine
{
    /// <summary>Loads picture files into textures.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Decodes a PNG or JPG (also BMP and TGA) file into the texture, which takes the picture's
        /// size. Returns false when the data cannot be decoded.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return tex.Decode(data);
        }
    }
}
