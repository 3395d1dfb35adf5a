// Stand-in for Unity: GUILayoutUtility and the automatic layout behind GUILayout: a simple flow
// layout (vertical groups stack down, horizontal groups run right) inside the current area.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Rectangles for GUILayout controls. Each control is placed in one pass, in the order it is
    /// called: a vertical group stacks its items downwards, a horizontal group puts them side by
    /// side; margins are kept around each item. A stretching item in a vertical group takes the
    /// group's whole width; elsewhere items take their content's size. FlexibleSpace takes nothing.
    /// </summary>
    public class GUILayoutUtility
    {
        /// <summary>One open layout group, in the coordinates of the GUI group it was opened in.</summary>
        internal sealed class Group
        {
            internal bool horizontal;
            internal float x;
            internal float y;
            internal float width;
            internal float height;
            internal float cursor;
            internal float extent;
            internal bool endsGuiGroup;
        }

        private static readonly List<Group> Stack = new List<Group>();
        private static Rect _lastRect;

        /// <summary>Drops every open group: called when a new OnGUI pass starts.</summary>
        internal static void Reset()
        {
            Stack.Clear();
            _lastRect = new Rect(0f, 0f, 1f, 1f);
        }

        /// <summary>The rectangle of the last control placed by the layout.</summary>
        public static Rect GetLastRect()
        {
            GUI.CheckPass();
            return _lastRect;
        }

        /// <summary>Reserves a rectangle of the given size (it expands only when an option says so).</summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            return Place(width, height, false, null, null, options);
        }

        /// <summary>Reserves a rectangle big enough for the content in the style.</summary>
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.CheckPass();
            return PlaceContent(content, style, options);
        }

        /// <summary>The innermost open group; a screen-wide vertical group is opened when there is none.</summary>
        internal static Group Current
        {
            get
            {
                if (Stack.Count == 0)
                {
                    Stack.Add(new Group { x = 0f, y = 0f, width = Screen.width, height = Screen.height });
                }
                return Stack[Stack.Count - 1];
            }
        }

        /// <summary>Places a control sized from its content in the style.</summary>
        internal static Rect PlaceContent(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            style = style ?? GUIStyle.none;
            Vector2 size = style.CalcSize(content);
            return Place(size.x, size.y, style.stretchWidth, style, content, options);
        }

        /// <summary>
        /// Places an item of the given content size in the current group and moves the group's
        /// cursor past it and its margin. With word wrap the height follows the final width.
        /// </summary>
        internal static Rect Place(float width, float height, bool stretch, GUIStyle style, GUIContent content,
            GUILayoutOption[] options)
        {
            Group g = Current;
            RectOffset m = style != null ? style.margin : new RectOffset();
            bool fixedW = style != null && style.fixedWidth > 0f;
            bool fixedH = style != null && style.fixedHeight > 0f;
            float? optW = null;
            float? optH = null;
            float minW = 0f;
            float maxW = float.MaxValue;
            float minH = 0f;
            float maxH = float.MaxValue;
            if (options != null)
            {
                foreach (GUILayoutOption o in options)
                {
                    switch (o.kind)
                    {
                        case GUILayoutOption.Kind.Width:
                            optW = o.value;
                            break;
                        case GUILayoutOption.Kind.Height:
                            optH = o.value;
                            break;
                        case GUILayoutOption.Kind.MinWidth:
                            minW = o.value;
                            break;
                        case GUILayoutOption.Kind.MaxWidth:
                            maxW = o.value;
                            break;
                        case GUILayoutOption.Kind.MinHeight:
                            minH = o.value;
                            break;
                        case GUILayoutOption.Kind.MaxHeight:
                            maxH = o.value;
                            break;
                        case GUILayoutOption.Kind.ExpandWidth:
                            stretch = o.value != 0f;
                            break;
                    }
                }
            }

            float w = width;
            if (optW.HasValue)
            {
                w = optW.Value;
            }
            else if (!fixedW && stretch && !g.horizontal)
            {
                w = Math.Max(width, g.width - m.horizontal);
            }
            w = Math.Min(Math.Max(w, minW), maxW);

            float h = height;
            if (optH.HasValue)
            {
                h = optH.Value;
            }
            else if (!fixedH && style != null && style.wordWrap && content != null)
            {
                h = style.CalcHeight(content, w);
            }
            h = Math.Min(Math.Max(h, minH), maxH);

            Rect r;
            if (g.horizontal)
            {
                r = new Rect(g.x + g.cursor + m.left, g.y + m.top, w, h);
                g.cursor += w + m.horizontal;
                g.extent = Math.Max(g.extent, h + m.vertical);
            }
            else
            {
                r = new Rect(g.x + m.left, g.y + g.cursor + m.top, w, h);
                g.cursor += h + m.vertical;
                g.extent = Math.Max(g.extent, w + m.horizontal);
            }
            _lastRect = r;
            return r;
        }

        /// <summary>Moves the current group's cursor by a number of pixels.</summary>
        internal static void Space(float pixels)
        {
            Current.cursor += pixels;
        }

        /// <summary>
        /// Opens a horizontal or vertical group as the next item of the current group: it starts at
        /// the cursor and is as wide as a Width option or the room left in the current group.
        /// </summary>
        internal static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            Group parent = Current;
            float w = parent.horizontal ? parent.width - parent.cursor : parent.width;
            float h = parent.horizontal ? parent.height : parent.height - parent.cursor;
            if (options != null)
            {
                foreach (GUILayoutOption o in options)
                {
                    if (o.kind == GUILayoutOption.Kind.Width)
                    {
                        w = o.value;
                    }
                    else if (o.kind == GUILayoutOption.Kind.Height)
                    {
                        h = o.value;
                    }
                }
            }
            var g = new Group
            {
                horizontal = horizontal,
                x = parent.horizontal ? parent.x + parent.cursor : parent.x,
                y = parent.horizontal ? parent.y : parent.y + parent.cursor,
                width = Math.Max(0f, w),
                height = Math.Max(0f, h),
            };
            Stack.Add(g);
        }

        /// <summary>Closes the innermost group and moves its parent's cursor past what it used.</summary>
        internal static void EndGroup()
        {
            if (Stack.Count == 0)
            {
                return;
            }
            Group g = Stack[Stack.Count - 1];
            Stack.RemoveAt(Stack.Count - 1);
            float usedW = g.horizontal ? g.cursor : g.extent;
            float usedH = g.horizontal ? g.extent : g.cursor;
            _lastRect = new Rect(g.x, g.y, usedW, usedH);
            if (Stack.Count == 0)
            {
                return;
            }
            Group parent = Stack[Stack.Count - 1];
            if (parent.horizontal)
            {
                parent.cursor += usedW;
                parent.extent = Math.Max(parent.extent, usedH);
            }
            else
            {
                parent.cursor += usedH;
                parent.extent = Math.Max(parent.extent, usedW);
            }
        }

        /// <summary>
        /// Opens a vertical group at (0, 0) of a GUI group that the caller has just begun (an area or
        /// a scroll view); closing it ends that GUI group too.
        /// </summary>
        internal static void BeginRoot(float width, float height)
        {
            Stack.Add(new Group { x = 0f, y = 0f, width = width, height = height, endsGuiGroup = true });
        }

        /// <summary>Closes the innermost area or scroll-view group and its GUI group.</summary>
        internal static void EndRoot()
        {
            if (Stack.Count > 0)
            {
                bool endsGuiGroup = Stack[Stack.Count - 1].endsGuiGroup;
                Stack.RemoveAt(Stack.Count - 1);
                if (endsGuiGroup)
                {
                    GUI.EndGroup();
                }
            }
        }
    }
}
