// Stand-in for Unity: GUIContent, the text (and image) a GUI control shows.
namespace UnityEngine
{
    /// <summary>What a GUI control shows: a text, an image and a tooltip.</summary>
    public class GUIContent
    {
        private static readonly GUIContent None = new GUIContent("");

        /// <summary>Empty content.</summary>
        public GUIContent()
        {
            text = "";
        }

        /// <summary>Content with only a text.</summary>
        public GUIContent(string text)
        {
            this.text = text;
        }

        /// <summary>Shared empty content.</summary>
        public static GUIContent none
        {
            get { return None; }
        }

        /// <summary>The text shown.</summary>
        public string text { get; set; }

        /// <summary>The image shown, or null.</summary>
        public Texture image { get; set; }

        /// <summary>The tooltip text.</summary>
        public string tooltip { get; set; } = "";
    }
}
