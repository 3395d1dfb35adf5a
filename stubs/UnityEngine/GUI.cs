// Stand-in for Unity: GUI, the immediate-mode controls placed by hand. Nothing is drawn on a screen:
// buttons answer the device script's clicks, text fields its texts, and DrawTexture records what a
// capture of the frame shows.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Immediate-mode GUI controls. A button reports a click on a MouseUp event when the device
    /// script named its label this frame, or, when it named none, when the mouse is inside the
    /// button; the click uses the event. A text field returns the text the script gave the Nth field
    /// drawn in the pass, else its own text. DrawTexture in a Repaint event records the texture and
    /// its screen rectangle for ScreenCapture.
    /// </summary>
    public class GUI
    {
        private static GUISkin _defaultSkin;
        private static GUISkin _skin;
        private static readonly List<Vector2> Groups = new List<Vector2>();
        private static Vector2 _origin;
        private static string _nextControlName;
        private static string _focused;

        private static Event _passEvent;
        private static EventType _passType;
        private static int _passFrame = -1;

        /// <summary>Tint of everything drawn.</summary>
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>Tint of control backgrounds.</summary>
        public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>Tint of control text.</summary>
        public static Color contentColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>Whether controls react to input; disabled buttons report no clicks.</summary>
        public static bool enabled { get; set; } = true;

        /// <summary>Set when a control's value changed in this pass.</summary>
        public static bool changed { get; set; }

        /// <summary>Draw order of this script's GUI among others (lower is on top).</summary>
        public static int depth { get; set; }

        /// <summary>The transform of GUI coordinates to the screen (scale and offset are applied).</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The skin controls use when no style is given; the default skin unless set.</summary>
        public static GUISkin skin
        {
            get
            {
                CheckPass();
                if (_skin == null)
                {
                    if (_defaultSkin == null)
                    {
                        _defaultSkin = new GUISkin();
                        _defaultSkin.name = "GameSkin";
                    }
                    _skin = _defaultSkin;
                }
                return _skin;
            }
            set
            {
                CheckPass();
                _skin = value;
            }
        }

        /// <summary>
        /// Starts an OnGUI call: resets the GUI state (colours, enabled, changed, matrix, skin), the
        /// groups and the layout, as Unity does before each OnGUI. The frame loop calls this before
        /// each OnGUI; a pass is also detected when Event.current or the frame changes.
        /// </summary>
        internal static void BeginOnGUI()
        {
            color = new Color(1f, 1f, 1f, 1f);
            backgroundColor = new Color(1f, 1f, 1f, 1f);
            contentColor = new Color(1f, 1f, 1f, 1f);
            enabled = true;
            changed = false;
            matrix = Matrix4x4.identity;
            _skin = null;
            Groups.Clear();
            _origin = new Vector2(0f, 0f);
            GUILayoutUtility.Reset();
            Event e = Event.current;
            _passEvent = e;
            _passType = e != null ? e.type : EventType.Layout;
            _passFrame = Time.frameCount;
        }

        /// <summary>Starts a new pass when the event, its type (other than being used) or the frame has changed.</summary>
        internal static void CheckPass()
        {
            Event e = Event.current;
            if (!ReferenceEquals(e, _passEvent) || Time.frameCount != _passFrame
                || (e != null && e.type != _passType && e.type != EventType.Used))
            {
                BeginOnGUI();
            }
        }

        /// <summary>The screen rectangle (top-left origin) of a rectangle in the current group's coordinates.</summary>
        internal static Rect ToScreen(Rect r)
        {
            float x = r.x + _origin.x;
            float y = r.y + _origin.y;
            Matrix4x4 m = matrix;
            return new Rect(m.m00 * x + m.m01 * y + m.m03, m.m10 * x + m.m11 * y + m.m13,
                m.m00 * r.width, m.m11 * r.height);
        }

        /// <summary>
        /// Whether a button at the position with the label is clicked in this event (see the class
        /// summary); a click uses the event and sets changed.
        /// </summary>
        internal static bool Clicked(Rect position, string label)
        {
            Event e = Event.current;
            if (e == null || !enabled || e.type != EventType.MouseUp)
            {
                return false;
            }
            bool hit;
            if (Device.ButtonLabels.Count > 0)
            {
                hit = label != null && Device.ButtonLabels.Contains(label);
            }
            else
            {
                hit = ToScreen(position).Contains(e.mousePosition);
            }
            if (hit)
            {
                e.Use();
                changed = true;
            }
            return hit;
        }

        /// <summary>The text of the next text field in the pass: the device script's, else the field's own.</summary>
        internal static string FieldText(string text, int maxLength)
        {
            string r = Device.FieldTexts.TryGetValue(Device.FieldIndex, out string t) ? t : text;
            Device.FieldIndex++;
            _nextControlName = null;
            if (r != null && maxLength >= 0 && r.Length > maxLength)
            {
                r = r.Substring(0, maxLength);
            }
            if (r != text)
            {
                changed = true;
            }
            return r;
        }

        /// <summary>Shows a text; nothing is drawn.</summary>
        public static void Label(Rect position, string text)
        {
            CheckPass();
        }

        /// <summary>Shows a text; nothing is drawn.</summary>
        public static void Label(Rect position, GUIContent content)
        {
            CheckPass();
        }

        /// <summary>Shows a text in a style; nothing is drawn.</summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            CheckPass();
        }

        /// <summary>Shows a box with a text; nothing is drawn.</summary>
        public static void Box(Rect position, string text)
        {
            CheckPass();
        }

        /// <summary>Shows a box with content; nothing is drawn.</summary>
        public static void Box(Rect position, GUIContent content)
        {
            CheckPass();
        }

        /// <summary>A button; true when it is clicked in this event.</summary>
        public static bool Button(Rect position, string text)
        {
            CheckPass();
            return Clicked(position, text);
        }

        /// <summary>A button in a style; true when it is clicked in this event.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            CheckPass();
            return Clicked(position, text);
        }

        /// <summary>A button with content in a style; true when it is clicked in this event.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            CheckPass();
            return Clicked(position, content != null ? content.text : null);
        }

        /// <summary>A button that reports while held; here true when it is clicked in this event.</summary>
        public static bool RepeatButton(Rect position, string text)
        {
            CheckPass();
            return Clicked(position, text);
        }

        /// <summary>A check box; a click switches the value.</summary>
        public static bool Toggle(Rect position, bool value, string text)
        {
            CheckPass();
            return Clicked(position, text) ? !value : value;
        }

        /// <summary>A one-line text field: returns the device script's text for it, else the text.</summary>
        public static string TextField(Rect position, string text)
        {
            CheckPass();
            return FieldText(text, -1);
        }

        /// <summary>A one-line text field of at most maxLength characters.</summary>
        public static string TextField(Rect position, string text, int maxLength)
        {
            CheckPass();
            return FieldText(text, maxLength);
        }

        /// <summary>A text area: returns the device script's text for it, else the text.</summary>
        public static string TextArea(Rect position, string text)
        {
            CheckPass();
            return FieldText(text, -1);
        }

        /// <summary>A masked text field: returns the device script's text for it, else the password.</summary>
        public static string PasswordField(Rect position, string password, char maskChar)
        {
            CheckPass();
            return FieldText(password, -1);
        }

        /// <summary>
        /// Draws a texture stretched over the rectangle: in a Repaint event the texture and its screen
        /// rectangle are recorded for the frame's capture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            CheckPass();
            Record(position, image, new Rect(0f, 0f, 1f, 1f));
        }

        /// <summary>
        /// Draws part of a texture (texCoords in 0..1, from the bottom-left) over the rectangle: in a
        /// Repaint event it is recorded for the frame's capture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            CheckPass();
            Record(position, image, texCoords);
        }

        private static void Record(Rect position, Texture image, Rect texCoords)
        {
            Event e = Event.current;
            if (image == null || e == null || e.type != EventType.Repaint)
            {
                return;
            }
            // The lists are cleared by the frame loop at the start of a frame; the coordinates
            // follow the textures one for one.
            if (Device.DrawnTexCoords.Count > Device.DrawnTextures.Count)
            {
                Device.DrawnTexCoords.RemoveRange(Device.DrawnTextures.Count,
                    Device.DrawnTexCoords.Count - Device.DrawnTextures.Count);
            }
            while (Device.DrawnTexCoords.Count < Device.DrawnTextures.Count)
            {
                Device.DrawnTexCoords.Add(new Rect(0f, 0f, 1f, 1f));
            }
            Device.DrawnTextures.Add((image, ToScreen(position)));
            Device.DrawnTexCoords.Add(texCoords);
        }

        /// <summary>Starts a group: until EndGroup, rectangles are relative to the position's corner.</summary>
        public static void BeginGroup(Rect position)
        {
            CheckPass();
            Groups.Add(_origin);
            _origin = new Vector2(_origin.x + position.x, _origin.y + position.y);
        }

        /// <summary>Ends the innermost group.</summary>
        public static void EndGroup()
        {
            CheckPass();
            if (Groups.Count > 0)
            {
                _origin = Groups[Groups.Count - 1];
                Groups.RemoveAt(Groups.Count - 1);
            }
        }

        /// <summary>Names the next control, so FocusControl can find it.</summary>
        public static void SetNextControlName(string name)
        {
            CheckPass();
            _nextControlName = name;
        }

        /// <summary>Gives the keyboard focus to the named control (null: to none).</summary>
        public static void FocusControl(string name)
        {
            CheckPass();
            _focused = name;
        }
    }
}
