// Stand-in for Unity: MeshTopology, how a sub-mesh's indices make primitives.
namespace UnityEngine
{
    /// <summary>The kind of primitive a sub-mesh's indices describe.</summary>
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }
}
