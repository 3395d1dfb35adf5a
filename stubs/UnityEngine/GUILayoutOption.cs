// Stand-in for Unity: GUILayoutOption, one sizing wish that a GUILayout control passes to the layout.
namespace UnityEngine
{
    /// <summary>A sizing wish for a GUILayout control: a fixed, least or most size, or whether it expands.</summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind
        {
            Width,
            Height,
            MinWidth,
            MaxWidth,
            MinHeight,
            MaxHeight,
            ExpandWidth,
            ExpandHeight,
        }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }
}
