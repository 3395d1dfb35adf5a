// Stand-in for Unity: UnityEngine.Rendering.IndexFormat, the width of a mesh's index buffer.
namespace UnityEngine.Rendering
{
    /// <summary>16-bit or 32-bit mesh indices; kept as a setting only.</summary>
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}
