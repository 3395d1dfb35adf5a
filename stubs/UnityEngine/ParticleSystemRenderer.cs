// Stand-in for Unity: ParticleSystemRenderer, the drawing settings of a particle system (kept only).
namespace UnityEngine
{
    /// <summary>How a particle system's particles are drawn; the values are kept, nothing is drawn.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        /// <summary>Billboards or streaks.</summary>
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;

        /// <summary>How much a streak is stretched along its direction.</summary>
        public float lengthScale { get; set; } = 2f;

        /// <summary>How much a streak is stretched by its speed.</summary>
        public float velocityScale { get; set; }
    }
}
