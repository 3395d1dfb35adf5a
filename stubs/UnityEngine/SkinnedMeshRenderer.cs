// Stand-in for Unity: SkinnedMeshRenderer, a renderer for bone-deformed meshes (nothing is drawn here).
namespace UnityEngine
{
    /// <summary>A renderer for skinned meshes; only its type is used.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
    }
}
