// Stand-in for Unity: Texture, the base of every texture (size, filtering and wrapping are kept values).
namespace UnityEngine
{
    /// <summary>How a texture is filtered when it is scaled.</summary>
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    /// <summary>How texture coordinates outside 0..1 are treated.</summary>
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    /// <summary>The layout of a texture's pixel data.</summary>
    public enum TextureFormat
    {
        RGBA32 = 4,
        R8 = 63,
    }

    /// <summary>A picture the renderer can use; this base keeps its size and sampling settings.</summary>
    public class Texture : Object
    {
        internal int _width;
        internal int _height;

        /// <summary>Width in pixels.</summary>
        public virtual int width
        {
            get { return _width; }
            set { _width = value; }
        }

        /// <summary>Height in pixels.</summary>
        public virtual int height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>Filtering used when the texture is scaled (kept only).</summary>
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>Wrapping of coordinates outside 0..1 (kept only).</summary>
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }
}
