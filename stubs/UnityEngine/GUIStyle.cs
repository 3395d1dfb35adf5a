// Stand-in for Unity: GUIStyle, the look and the sizing rules of an IMGUI control, and its enums.
using System;

namespace UnityEngine
{
    /// <summary>The weight and slant of a font.</summary>
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    /// <summary>Where text sits in its rectangle.</summary>
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    /// <summary>What happens to text too big for its rectangle.</summary>
    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    /// <summary>
    /// The look of an IMGUI control (kept only) and its sizing: text is measured as 7 pixels per
    /// character at font size 14, scaled with the size, and lines are the font size plus 4 high.
    /// </summary>
    public sealed class GUIStyle
    {
        private static readonly GUIStyle None = new GUIStyle { name = "none" };

        /// <summary>A style with no padding, margin or border, and the default font.</summary>
        public GUIStyle()
        {
        }

        /// <summary>A copy of another style, with its own copies of the states and edge sizes.</summary>
        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy();
            margin = other.margin.Copy();
            padding = other.padding.Copy();
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        /// <summary>A shared empty style.</summary>
        public static GUIStyle none
        {
            get { return None; }
        }

        /// <summary>The style's name.</summary>
        public string name { get; set; } = "";

        /// <summary>Look when shown normally.</summary>
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>Look when the mouse is over the control.</summary>
        public GUIStyleState hover { get; set; } = new GUIStyleState();

        /// <summary>Look while the control is pressed.</summary>
        public GUIStyleState active { get; set; } = new GUIStyleState();

        /// <summary>Look when the control has the keyboard focus.</summary>
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        /// <summary>Look when shown normally and switched on.</summary>
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();

        /// <summary>Look under the mouse and switched on.</summary>
        public GUIStyleState onHover { get; set; } = new GUIStyleState();

        /// <summary>Look pressed and switched on.</summary>
        public GUIStyleState onActive { get; set; } = new GUIStyleState();

        /// <summary>Look focused and switched on.</summary>
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        /// <summary>Edges of the background that are not stretched.</summary>
        public RectOffset border { get; set; } = new RectOffset();

        /// <summary>Space kept around the control in a layout.</summary>
        public RectOffset margin { get; set; } = new RectOffset();

        /// <summary>Space between the control's edge and its content.</summary>
        public RectOffset padding { get; set; } = new RectOffset();

        /// <summary>Font size in points; 0 is the default size.</summary>
        public int fontSize { get; set; }

        /// <summary>Weight and slant of the text.</summary>
        public FontStyle fontStyle { get; set; }

        /// <summary>Where the text sits.</summary>
        public TextAnchor alignment { get; set; }

        /// <summary>Whether long text breaks onto more lines.</summary>
        public bool wordWrap { get; set; }

        /// <summary>Whether markup tags in the text are read.</summary>
        public bool richText { get; set; }

        /// <summary>What happens to text too big for the control.</summary>
        public TextClipping clipping { get; set; }

        /// <summary>A fixed width (0: sized from the content).</summary>
        public float fixedWidth { get; set; }

        /// <summary>A fixed height (0: sized from the content).</summary>
        public float fixedHeight { get; set; }

        /// <summary>Whether a layout may make the control wider than its content.</summary>
        public bool stretchWidth { get; set; } = true;

        /// <summary>Whether a layout may make the control taller than its content.</summary>
        public bool stretchHeight { get; set; }

        /// <summary>Height of one line of text: the font size (14 by default) plus 4.</summary>
        public float lineHeight
        {
            get { return FontPixels + 4f; }
        }

        private float FontPixels
        {
            get { return fontSize > 0 ? fontSize : 14f; }
        }

        private float CharWidth
        {
            get { return 7f * FontPixels / 14f; }
        }

        /// <summary>
        /// The size the content needs: its longest line at 7 pixels per character (font size 14,
        /// scaled with the size) by its lines at line height, plus padding; fixed sizes win.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            float w = longest * CharWidth + padding.horizontal;
            float h = lines.Length * lineHeight + padding.vertical;
            if (content != null && content.image != null)
            {
                w += content.image.width;
                h = Math.Max(h, content.image.height + padding.vertical);
            }
            if (fixedWidth > 0f)
            {
                w = fixedWidth;
            }
            if (fixedHeight > 0f)
            {
                h = fixedHeight;
            }
            return new Vector2(w, h);
        }

        /// <summary>
        /// The height the content needs at a width: with word wrap each line takes as many rows as
        /// its width needs inside the padding; a fixed height wins.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f)
            {
                return fixedHeight;
            }
            if (!wordWrap)
            {
                return CalcSize(content).y;
            }
            float room = Math.Max(CharWidth, width - padding.horizontal);
            int rows = 0;
            foreach (string line in Lines(content))
            {
                rows += Math.Max(1, (int)Math.Ceiling(line.Length * CharWidth / room));
            }
            return rows * lineHeight + padding.vertical;
        }

        /// <summary>Draws the style with the content; there is no screen, so nothing is drawn.</summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
        }

        private string[] Lines(GUIContent content)
        {
            string text = content != null && content.text != null ? content.text : "";
            if (richText)
            {
                text = StripTags(text);
            }
            return text.Split('\n');
        }

        /// <summary>The text without its markup tags (the parts between angle brackets).</summary>
        private static string StripTags(string text)
        {
            var sb = new System.Text.StringBuilder(text.Length);
            bool inTag = false;
            foreach (char c in text)
            {
                if (c == '<')
                {
                    inTag = true;
                }
                else if (c == '>' && inTag)
                {
                    inTag = false;
                }
                else if (!inTag)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
