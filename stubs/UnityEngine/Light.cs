// Stand-in for Unity: Light, a light source (its values are kept; nothing is lit).
namespace UnityEngine
{
    /// <summary>The shape of a light.</summary>
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    /// <summary>A light source whose settings are kept; it lights nothing.</summary>
    public sealed class Light : Behaviour
    {
        /// <summary>The shape of the light.</summary>
        public LightType type { get; set; } = LightType.Point;

        /// <summary>The light's colour.</summary>
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>The light's brightness.</summary>
        public float intensity { get; set; } = 1f;

        /// <summary>How far a point or spot light reaches.</summary>
        public float range { get; set; } = 10f;
    }
}
