// Stand-in for Unity: Event, the IMGUI event that OnGUI handles (layout, repaint, keys, clicks).
namespace UnityEngine
{
    /// <summary>The kinds of IMGUI event, with Unity's numbers.</summary>
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        DragUpdated = 9,
        DragPerform = 10,
        Ignore = 11,
        Used = 12,
        ValidateCommand = 13,
        ExecuteCommand = 14,
        DragExited = 15,
        ContextClick = 16,
        MouseEnterWindow = 20,
        MouseLeaveWindow = 21,
    }

    /// <summary>
    /// An IMGUI event. The frame loop makes one for each OnGUI pass: a Layout pass, one per key or
    /// click of the frame, then a Repaint pass. The modifier keys are those held when it happened.
    /// </summary>
    public sealed class Event
    {
        internal static Event s_current;

        private EventType _type;

        internal Event()
        {
        }

        /// <summary>The event that the current OnGUI call handles; null outside OnGUI.</summary>
        public static Event current
        {
            get { return s_current; }
        }

        /// <summary>What kind of event this is; Used once a handler took it.</summary>
        public EventType type
        {
            get { return _type; }
        }

        /// <summary>The key of a key event; None for a typed character.</summary>
        public KeyCode keyCode { get; internal set; }

        /// <summary>The character a key event typed, or '\0'.</summary>
        public char character { get; internal set; }

        /// <summary>The mouse button of a mouse event: 0 left, 1 right, 2 middle.</summary>
        public int button { get; internal set; }

        /// <summary>The mouse position in GUI space: pixels from the top-left corner.</summary>
        public Vector2 mousePosition { get; internal set; }

        /// <summary>How many clicks in a row made a mouse event.</summary>
        internal int clickCount { get; set; }

        /// <summary>Whether shift was held.</summary>
        public bool shift { get; internal set; }

        /// <summary>Whether control was held.</summary>
        public bool control { get; internal set; }

        /// <summary>Whether alt was held.</summary>
        public bool alt { get; internal set; }

        /// <summary>Marks the event as taken: later handlers see EventType.Used.</summary>
        public void Use()
        {
            _type = EventType.Used;
        }

        /// <summary>A new event of the given kind at the current mouse position, with the modifier keys held now.</summary>
        internal static Event Make(EventType type)
        {
            Event e = new Event();
            e._type = type;
            e.mousePosition = Input.s_mouse;
            e.shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            e.control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            e.alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
            return e;
        }
    }
}
