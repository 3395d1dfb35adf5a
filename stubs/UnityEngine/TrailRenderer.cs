// Stand-in for Unity: TrailRenderer and BillboardRenderer (values kept; nothing is drawn).
namespace UnityEngine
{
    /// <summary>A trail left behind a moving object; nothing is drawn.</summary>
    public sealed class TrailRenderer : Renderer
    {
        /// <summary>Whether new trail points are added as the object moves.</summary>
        public bool emitting { get; set; } = true;
    }

    /// <summary>A billboard drawn in place of a far object; nothing is drawn.</summary>
    public sealed class BillboardRenderer : Renderer
    {
    }
}
