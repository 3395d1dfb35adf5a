// Stand-in for Unity: GUIStyleState, the look of a GUI style in one state (normal, hover, ...).
namespace UnityEngine
{
    /// <summary>The text colour and background of a GUI style in one state; kept only.</summary>
    public sealed class GUIStyleState
    {
        /// <summary>The text colour.</summary>
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        /// <summary>The background picture, or null.</summary>
        public Texture2D background { get; set; }

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { textColor = textColor, background = background };
        }
    }
}
