// Stand-in for Unity: the UnityEngine.Rendering enums, with Unity's numbers.
namespace UnityEngine.Rendering
{
    /// <summary>A factor of a blend equation.</summary>
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }

    /// <summary>A depth or stencil comparison.</summary>
    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }

    /// <summary>Which faces are not drawn.</summary>
    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    /// <summary>Whether and how a renderer casts shadows.</summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}
