// Stand-in for Unity: RenderTexture, a texture that cameras render into (here it only keeps its size).
namespace UnityEngine
{
    /// <summary>A render target: keeps its size and depth-buffer bits; nothing is ever drawn into it.</summary>
    public class RenderTexture : Texture
    {
        /// <summary>Makes a render target of the given size and depth-buffer bits.</summary>
        public RenderTexture(int width, int height, int depth)
        {
            _width = width;
            _height = height;
            this.depth = depth;
        }

        /// <summary>Bits of the depth buffer.</summary>
        public int depth { get; set; }

        /// <summary>Frees the target's memory on the graphics device; here there is none.</summary>
        public void Release()
        {
        }
    }
}
