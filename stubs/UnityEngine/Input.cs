// Stand-in for Unity: Input, the state of keyboard and mouse in the current frame, fed by the
// Player's device script (--input FILE) through the frame loop.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keys and mouse buttons held, pressed and released this frame; text typed; the mouse position.</summary>
    public class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();

        /// <summary>Keys and buttons that a key or click line pressed, to be released at the next frame's start.</summary>
        internal static readonly HashSet<KeyCode> s_releaseNext = new HashSet<KeyCode>();

        /// <summary>The IMGUI events of the current frame (keys and clicks), in the order they happened.</summary>
        internal static readonly List<Event> s_events = new List<Event>();

        internal static string s_inputString = "";

        /// <summary>Mouse position in screen pixels from the top-left corner, as in a picture.</summary>
        internal static Vector2 s_mouse = Vector2.zero;

        /// <summary>True while the key is held down.</summary>
        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key);
        }

        /// <summary>True in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        /// <summary>True in the frame the key came up.</summary>
        public static bool GetKeyUp(KeyCode key)
        {
            return s_up.Contains(key);
        }

        /// <summary>True while the mouse button (0 left, 1 right, 2 middle) is held down.</summary>
        public static bool GetMouseButton(int button)
        {
            return s_held.Contains(KeyCode.Mouse0 + button);
        }

        /// <summary>True in the frame the mouse button went down.</summary>
        public static bool GetMouseButtonDown(int button)
        {
            return s_down.Contains(KeyCode.Mouse0 + button);
        }

        /// <summary>True while any key or mouse button is held down.</summary>
        public static bool anyKey
        {
            get { return s_held.Count > 0; }
        }

        /// <summary>The characters typed this frame; backspace is '\b' and Enter '\n'.</summary>
        public static string inputString
        {
            get { return s_inputString; }
        }

        /// <summary>The mouse position in pixels, from the bottom-left corner of the screen.</summary>
        public static Vector3 mousePosition
        {
            get { return new Vector3(s_mouse.x, Device.ScreenHeight - s_mouse.y, 0f); }
        }

        /// <summary>Starts a frame: what went down or up last frame is over, and keys pressed by a key line come up.</summary>
        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            s_events.Clear();
            s_inputString = "";
            foreach (KeyCode k in s_releaseNext)
            {
                Release(k);
            }
            s_releaseNext.Clear();
        }

        /// <summary>A key or button goes down: held, down this frame, and for a key a KeyDown event and its character.</summary>
        internal static void Press(KeyCode k)
        {
            if (!s_held.Add(k))
            {
                return;
            }
            s_down.Add(k);
            if (k < KeyCode.Mouse0 || k > KeyCode.Mouse6)
            {
                Event e = Event.Make(EventType.KeyDown);
                e.keyCode = k;
                char c = CharOf(k, e.shift);
                e.character = c;
                if (c != '\0')
                {
                    s_inputString += c;
                }
                s_events.Add(e);
            }
        }

        /// <summary>A key or button comes up: up this frame, and for a key a KeyUp event.</summary>
        internal static void Release(KeyCode k)
        {
            if (!s_held.Remove(k))
            {
                return;
            }
            s_up.Add(k);
            if (k < KeyCode.Mouse0 || k > KeyCode.Mouse6)
            {
                Event e = Event.Make(EventType.KeyUp);
                e.keyCode = k;
                s_events.Add(e);
            }
        }

        /// <summary>Typed text: each character joins inputString and makes a KeyDown event carrying it.</summary>
        internal static void Type(string text)
        {
            foreach (char c in text)
            {
                s_inputString += c;
                Event e = Event.Make(EventType.KeyDown);
                e.character = c;
                s_events.Add(e);
            }
        }

        /// <summary>A click of a mouse button at a point: down now and up next frame; in OnGUI both MouseDown and MouseUp this frame.</summary>
        internal static void Click(int button, float x, float y)
        {
            s_mouse = new Vector2(x, y);
            KeyCode k = KeyCode.Mouse0 + button;
            Press(k);
            s_releaseNext.Add(k);
            Event down = Event.Make(EventType.MouseDown);
            down.button = button;
            down.clickCount = 1;
            s_events.Add(down);
            Event up = Event.Make(EventType.MouseUp);
            up.button = button;
            up.clickCount = 1;
            s_events.Add(up);
        }

        /// <summary>The character a key types: letters (upper case with shift), printable ASCII keys, backspace and Enter.</summary>
        private static char CharOf(KeyCode k, bool shift)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z)
            {
                char c = (char)k;
                return shift ? char.ToUpperInvariant(c) : c;
            }
            if (k >= KeyCode.Space && k <= KeyCode.Tilde)
            {
                return (char)k;
            }
            switch (k)
            {
                case KeyCode.Backspace:
                    return '\b';
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return '\n';
                default:
                    return '\0';
            }
        }

        /// <summary>Nothing held, nothing typed, the mouse at the top-left corner.</summary>
        internal static void Reset()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_releaseNext.Clear();
            s_events.Clear();
            s_inputString = "";
            s_mouse = Vector2.zero;
        }
    }
}
