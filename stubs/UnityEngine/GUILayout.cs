// Stand-in for Unity: GUILayout, the immediate-mode controls placed by the automatic layout
// (see GUILayoutUtility). Clicks and texts behave as for GUI.
using System;

namespace UnityEngine
{
    /// <summary>GUI controls whose rectangles come from the automatic layout.</summary>
    public class GUILayout
    {
        /// <summary>Shows a text in the skin's label style; nothing is drawn.</summary>
        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            GUILayoutUtility.PlaceContent(new GUIContent(text), GUI.skin.label, options);
        }

        /// <summary>Shows a text in a style; nothing is drawn.</summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            GUILayoutUtility.PlaceContent(new GUIContent(text), style, options);
        }

        /// <summary>A button in the skin's button style; true when it is clicked in this event.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            Rect r = GUILayoutUtility.PlaceContent(new GUIContent(text), GUI.skin.button, options);
            return GUI.Clicked(r, text);
        }

        /// <summary>A button in a style; true when it is clicked in this event.</summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            Rect r = GUILayoutUtility.PlaceContent(new GUIContent(text), style, options);
            return GUI.Clicked(r, text);
        }

        /// <summary>A check box with a text; a click switches the value.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            Rect r = GUILayoutUtility.PlaceContent(new GUIContent(text), GUI.skin.toggle, options);
            return GUI.Clicked(r, text) ? !value : value;
        }

        /// <summary>A one-line text field: returns the device script's text for it, else the text.</summary>
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            GUILayoutUtility.PlaceContent(new GUIContent(text), GUI.skin.textField, options);
            return GUI.FieldText(text, -1);
        }

        /// <summary>A one-line text field of at most maxLength characters.</summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            GUILayoutUtility.PlaceContent(new GUIContent(text), GUI.skin.textField, options);
            return GUI.FieldText(text, maxLength);
        }

        /// <summary>A one-line text field in a style.</summary>
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            GUILayoutUtility.PlaceContent(new GUIContent(text), style, options);
            return GUI.FieldText(text, -1);
        }

        /// <summary>Empty room of a number of pixels along the current group.</summary>
        public static void Space(float pixels)
        {
            GUI.CheckPass();
            GUILayoutUtility.Space(pixels);
        }

        /// <summary>Room that would take what is left of the group; this simple layout gives it none.</summary>
        public static void FlexibleSpace()
        {
            GUI.CheckPass();
        }

        /// <summary>Starts a group whose controls sit side by side.</summary>
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            GUILayoutUtility.BeginGroup(true, options);
        }

        /// <summary>Ends the innermost horizontal group.</summary>
        public static void EndHorizontal()
        {
            GUI.CheckPass();
            GUILayoutUtility.EndGroup();
        }

        /// <summary>Starts a group whose controls stack downwards.</summary>
        public static void BeginVertical(params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            GUILayoutUtility.BeginGroup(false, options);
        }

        /// <summary>Ends the innermost vertical group.</summary>
        public static void EndVertical()
        {
            GUI.CheckPass();
            GUILayoutUtility.EndGroup();
        }

        /// <summary>Starts a layout area at a fixed screen rectangle; its controls stack downwards from its corner.</summary>
        public static void BeginArea(Rect screenRect)
        {
            GUI.CheckPass();
            GUI.BeginGroup(screenRect);
            GUILayoutUtility.BeginRoot(screenRect.width, screenRect.height);
        }

        /// <summary>Ends the innermost layout area.</summary>
        public static void EndArea()
        {
            GUI.CheckPass();
            GUILayoutUtility.EndRoot();
        }

        /// <summary>
        /// Starts a scroll view: it takes the given height (else the room left) and the group's
        /// width; its controls are placed from its corner moved back by the scroll position, which
        /// is returned unchanged.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            GUILayoutUtility.Group g = GUILayoutUtility.Current;
            float room = g.horizontal ? g.height : g.height - g.cursor;
            Rect r = GUILayoutUtility.Place(0f, Math.Max(0f, room), true, null, null, options);
            GUI.BeginGroup(new Rect(r.x - scrollPosition.x, r.y - scrollPosition.y, r.width, r.height));
            GUILayoutUtility.BeginRoot(r.width, float.MaxValue);
            return scrollPosition;
        }

        /// <summary>Starts a scroll view with its scroll bar styles (kept only).</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            return BeginScrollView(scrollPosition, options);
        }

        /// <summary>Ends the innermost scroll view.</summary>
        public static void EndScrollView()
        {
            GUI.CheckPass();
            GUILayoutUtility.EndRoot();
        }

        /// <summary>Option: a fixed width.</summary>
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        }

        /// <summary>Option: a fixed height.</summary>
        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        }

        /// <summary>Option: at least this wide.</summary>
        public static GUILayoutOption MinWidth(float minWidth)
        {
            return new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        }

        /// <summary>Option: at most this wide.</summary>
        public static GUILayoutOption MaxWidth(float maxWidth)
        {
            return new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        }

        /// <summary>Option: at least this high.</summary>
        public static GUILayoutOption MinHeight(float minHeight)
        {
            return new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        }

        /// <summary>Option: at most this high.</summary>
        public static GUILayoutOption MaxHeight(float maxHeight)
        {
            return new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        }

        /// <summary>Option: whether the control takes the group's whole width.</summary>
        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        }

        /// <summary>Option: whether the control takes the group's whole height (kept only).</summary>
        public static GUILayoutOption ExpandHeight(bool expand)
        {
            return new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);
        }
    }
}
