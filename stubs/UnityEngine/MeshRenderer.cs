// Stand-in for Unity: MeshRenderer, which draws the MeshFilter's mesh (nothing is drawn here).
namespace UnityEngine
{
    /// <summary>Draws the GameObject's MeshFilter mesh; all settings come from Renderer.</summary>
    public class MeshRenderer : Renderer
    {
    }
}
