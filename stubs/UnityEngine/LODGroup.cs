// Stand-in for Unity: LODGroup, which picks a level of detail by screen size (nothing is drawn here).
namespace UnityEngine
{
    /// <summary>A level-of-detail group; only its type is used.</summary>
    public class LODGroup : Component
    {
    }
}
