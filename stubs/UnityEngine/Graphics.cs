// Stand-in for Unity: Graphics, the draw calls outside renderers. Nothing is drawn.
namespace UnityEngine
{
    /// <summary>Draw calls issued by code; there is no renderer, so nothing is drawn.</summary>
    public class Graphics
    {
        /// <summary>Draws a mesh for one frame; nothing is drawn.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
        }

        /// <summary>Draws a mesh for one frame; nothing is drawn.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera,
            int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
        }
    }
}
