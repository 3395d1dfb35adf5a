// Stand-in for Unity: GUISkin, the set of styles IMGUI controls use by default.
namespace UnityEngine
{
    /// <summary>The styles that IMGUI controls use when none is given.</summary>
    public sealed class GUISkin : Object
    {
        /// <summary>A skin with the default styles: sizes close to Unity's built-in skin, white text.</summary>
        public GUISkin()
        {
            label = Style("label", new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2));
            label.wordWrap = true;
            button = Style("button", new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 2, 2));
            button.alignment = TextAnchor.MiddleCenter;
            box = Style("box", new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4));
            box.alignment = TextAnchor.UpperCenter;
            textField = Style("textfield", new RectOffset(3, 3, 2, 2), new RectOffset(4, 4, 2, 2));
            textArea = Style("textarea", new RectOffset(3, 3, 2, 2), new RectOffset(4, 4, 2, 2));
            textArea.wordWrap = true;
            toggle = Style("toggle", new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 2, 2));
            window = Style("window", new RectOffset(8, 8, 18, 8), new RectOffset(0, 0, 0, 0));
            verticalScrollbar = Style("verticalscrollbar", new RectOffset(0, 0, 1, 1), new RectOffset(1, 4, 1, 1));
            verticalScrollbar.fixedWidth = 15f;
            verticalScrollbar.stretchWidth = false;
            verticalScrollbar.stretchHeight = true;
            horizontalScrollbar = Style("horizontalscrollbar", new RectOffset(1, 1, 0, 0), new RectOffset(4, 4, 1, 4));
            horizontalScrollbar.fixedHeight = 15f;
        }

        /// <summary>Style of labels.</summary>
        public GUIStyle label { get; set; }

        /// <summary>Style of buttons.</summary>
        public GUIStyle button { get; set; }

        /// <summary>Style of boxes.</summary>
        public GUIStyle box { get; set; }

        /// <summary>Style of one-line text fields.</summary>
        public GUIStyle textField { get; set; }

        /// <summary>Style of text areas.</summary>
        public GUIStyle textArea { get; set; }

        /// <summary>Style of toggles.</summary>
        public GUIStyle toggle { get; set; }

        /// <summary>Style of windows.</summary>
        public GUIStyle window { get; set; }

        /// <summary>Style of vertical scroll bars.</summary>
        public GUIStyle verticalScrollbar { get; set; }

        /// <summary>Style of horizontal scroll bars.</summary>
        public GUIStyle horizontalScrollbar { get; set; }

        private static GUIStyle Style(string name, RectOffset padding, RectOffset margin)
        {
            var s = new GUIStyle();
            s.name = name;
            s.padding = padding;
            s.margin = margin;
            s.normal.textColor = new Color(1f, 1f, 1f, 1f);
            return s;
        }
    }
}
