using System;
using System.Collections.Generic;
using System.IO;
using MW2.Autopilot;
using MW2.Formats;
using UnityEngine;

namespace MW2;

/// <summary>
/// The game's own input system: once a frame the keyboard and mouse go to it, and
/// the commands and menu keys released that frame are collected.
/// </summary>
public static class Mw2Input
{
    /// <summary>
    /// The input system a Reload set aside; its state is carried into the next one loaded, then
    /// dropped.
    /// </summary>
    private static InputSystem? _replaced;
    private static string? _folder;
    /// <summary>
    /// Starts below any frame count, so the first Poll always runs.
    /// </summary>
    private static int _frame = -1;
    private static readonly List<int> _commands = new();
    private static readonly List<int> _menuKeys = new();

    /// <summary>
    /// Fractional ticks stay in this double between frames. For example, 18.1 then 36.2 give whole
    /// ticks 18 and 36, so the second frame has 18 elapsed.
    /// </summary>
    private static double _clock;
    private static int _lastTick;

    /// <summary>A game window is open; with WindowTakesArrows it also takes Enter,
    /// Tab, Space and its navigation keys.</summary>
    public static bool WindowOpen;
    public static bool WindowTakesArrows;

    public static bool MenuMode;
    public static bool UseMouse = true;

    /// <summary>
    /// The game's input, decoded from its files. Null until the game folder is
    /// known and the files loaded.
    /// </summary>
    public static InputSystem? System { get; private set; }

    /// <summary>
    /// Commands raised this frame.
    /// </summary>
    public static IReadOnlyList<int> Commands
    {
        get
        {
            Poll();
            return _commands;
        }
    }

    /// <summary>
    /// Key codes an open window took this frame: Escape, the digits and, while
    /// it takes arrows, Enter, Tab, Space and its navigation keys.
    /// </summary>
    public static IReadOnlyList<int> MenuKeys
    {
        get
        {
            Poll();
            return _menuKeys;
        }
    }

    /// <summary>
    /// The game folder, taken from the mission director while none is set.
    /// </summary>
    public static string GameFolder
    {
        get
        {
            if (string.IsNullOrEmpty(_folder))
            {
                var dir = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
                if (dir != null) _folder = dir.GameFolder;
            }
            return _folder!;
        }
        set
        {
            _folder = value;
            // A new folder forces a reload on the next poll. Clearing the set-aside system keeps
            // the old folder's state from carrying over.
            System = null;
            _replaced = null;
            Mw2Options.Reset();
        }
    }

    private static bool EnsureLoaded()
    {
        // Returns false with nothing loaded, so callers see empty command and menu-key lists.
        if (System != null) return true;
        var dir = GameFolder;
        // With a store active there is nothing on disk to be missing.
        if (string.IsNullOrEmpty(dir)) return false;
        if (!TableStore.Default.Has("input") && !File.Exists(Path.Combine(dir, "mercsw.dll"))) return false;
        System = InputSystem.Get(dir, null, Mw2Controls.Profile);
        // Carries state over once only, since the set-aside system is cleared right after.
        System.CarryStateFrom(_replaced);
        _replaced = null;
        foreach (string warning in System.Errors)
            Debug.LogWarning("MW2 input: " + warning);
        return true;
    }

    private static readonly KeyCode[] KeyboardBits = BuildKeyboardBits();

    /// <summary>Unity keys with the game's virtual key id and the character they type.</summary>
    private static readonly (KeyCode key, int id, char shift)[] VirtualKeys = BuildVirtualKeys();

    /// <summary>
    /// Unity's key for each of the game's keyboard bits; None where there is none.
    /// </summary>
    private static KeyCode[] BuildKeyboardBits()
    {
        // 121 bits. Entries never set stay KeyCode.None, which is zero. Bits 118 and 119 are not
        // looked up here: Poll answers them from either Shift or either Control.
        var keys = new KeyCode[121];
        keys[0] = KeyCode.Escape;
        for (int i = 1; i <= 9; i++) keys[i] = KeyCode.Alpha0 + i;
        // Bit 10 is zero, after bits 1 to 9 for the digits one to nine.
        keys[10] = KeyCode.Alpha0;
        keys[11] = KeyCode.Minus;
        keys[12] = KeyCode.Equals;
        keys[13] = KeyCode.Backspace;
        keys[14] = KeyCode.Tab;
        KeyCode[] row1 = { KeyCode.Q, KeyCode.W, KeyCode.E, KeyCode.R, KeyCode.T, KeyCode.Y,
                           KeyCode.U, KeyCode.I, KeyCode.O, KeyCode.P };
        for (int i = 0; i < row1.Length; i++) keys[15 + i] = row1[i];
        keys[25] = KeyCode.LeftBracket;
        keys[26] = KeyCode.RightBracket;
        keys[27] = KeyCode.Return;
        keys[28] = KeyCode.LeftControl;
        KeyCode[] row2 = { KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.F, KeyCode.G, KeyCode.H,
                           KeyCode.J, KeyCode.K, KeyCode.L };
        for (int i = 0; i < row2.Length; i++) keys[29 + i] = row2[i];
        keys[38] = KeyCode.Semicolon;
        keys[39] = KeyCode.Quote;
        keys[40] = KeyCode.BackQuote;
        keys[41] = KeyCode.LeftShift;
        keys[42] = KeyCode.Backslash;
        KeyCode[] row3 = { KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B, KeyCode.N, KeyCode.M };
        for (int i = 0; i < row3.Length; i++) keys[43 + i] = row3[i];
        keys[50] = KeyCode.Comma;
        keys[51] = KeyCode.Period;
        keys[52] = KeyCode.Slash;
        keys[53] = KeyCode.RightShift;
        keys[54] = KeyCode.KeypadMultiply;
        keys[55] = KeyCode.LeftAlt;
        keys[56] = KeyCode.Space;
        keys[57] = KeyCode.CapsLock;
        for (int i = 0; i < 10; i++) keys[58 + i] = KeyCode.F1 + i;
        keys[68] = KeyCode.Numlock;
        keys[69] = KeyCode.ScrollLock;
        keys[70] = KeyCode.Keypad7;
        keys[71] = KeyCode.Keypad8;
        keys[72] = KeyCode.Keypad9;
        keys[73] = KeyCode.KeypadMinus;
        keys[74] = KeyCode.Keypad4;
        keys[75] = KeyCode.Keypad5;
        keys[76] = KeyCode.Keypad6;
        keys[77] = KeyCode.KeypadPlus;
        keys[78] = KeyCode.Keypad1;
        keys[79] = KeyCode.Keypad2;
        keys[80] = KeyCode.Keypad3;
        keys[81] = KeyCode.Keypad0;
        keys[82] = KeyCode.KeypadPeriod;
        keys[83] = KeyCode.SysReq;
        keys[84] = KeyCode.KeypadEnter;
        keys[86] = KeyCode.F11;
        keys[87] = KeyCode.F12;
        keys[88] = KeyCode.KeypadDivide;
        keys[93] = KeyCode.Home;
        keys[94] = KeyCode.UpArrow;
        keys[95] = KeyCode.PageUp;
        keys[96] = KeyCode.LeftArrow;
        keys[97] = KeyCode.RightArrow;
        keys[98] = KeyCode.End;
        keys[99] = KeyCode.DownArrow;
        keys[100] = KeyCode.PageDown;
        keys[101] = KeyCode.Insert;
        keys[102] = KeyCode.Delete;
        keys[111] = KeyCode.RightControl;
        keys[112] = KeyCode.RightAlt;
        return keys;
    }

    /// <summary>Unity codes straight to virtual key ids: letters, digits, F1-F12, keypad and the rest.</summary>
    private static (KeyCode, int, char)[] BuildVirtualKeys()
    {
        var keys = new List<(KeyCode, int, char)>();
        // Letters carry their lower-case character. Shift and the other modifiers are applied by
        // System.KeyCode.
        for (int i = 0; i < 26; i++)
            keys.Add((KeyCode.A + i, 65 + i, (char)('a' + i)));
        for (int i = 0; i < 10; i++)
            keys.Add((KeyCode.Alpha0 + i, 48 + i, (char)('0' + i)));
        for (int i = 0; i < 12; i++)
            keys.Add((KeyCode.F1 + i, 112 + i, '\0'));
        for (int i = 0; i < 10; i++)
            keys.Add((KeyCode.Keypad0 + i, 96 + i, (char)('0' + i)));
        keys.AddRange(new[]
        {
            (KeyCode.Space, 32, ' '), (KeyCode.Return, 13, '\r'), (KeyCode.KeypadEnter, 13, '\r'),
            (KeyCode.Backspace, 8, '\b'), (KeyCode.Tab, 9, '\t'), (KeyCode.Escape, 27, '\x1b'),
            (KeyCode.Pause, 19, '\0'),
            (KeyCode.PageUp, 33, '\0'), (KeyCode.PageDown, 34, '\0'), (KeyCode.End, 35, '\0'),
            (KeyCode.Home, 36, '\0'), (KeyCode.LeftArrow, 37, '\0'), (KeyCode.UpArrow, 38, '\0'),
            (KeyCode.RightArrow, 39, '\0'), (KeyCode.DownArrow, 40, '\0'), (KeyCode.Insert, 45, '\0'),
            (KeyCode.Delete, 46, '\0'),
            (KeyCode.KeypadMultiply, 106, '*'), (KeyCode.KeypadPlus, 107, '+'),
            (KeyCode.KeypadMinus, 109, '-'), (KeyCode.KeypadPeriod, 110, '.'), (KeyCode.KeypadDivide, 111, '/'),
            (KeyCode.Semicolon, 186, ';'), (KeyCode.Equals, 187, '='), (KeyCode.Comma, 188, ','),
            (KeyCode.Minus, 189, '-'), (KeyCode.Period, 190, '.'), (KeyCode.Slash, 191, '/'),
            (KeyCode.BackQuote, 192, '`'), (KeyCode.LeftBracket, 219, '['), (KeyCode.Backslash, 220, '\\'),
            (KeyCode.RightBracket, 221, ']'), (KeyCode.Quote, 222, '\'')
        });
        return keys.ToArray();
    }

    /// <summary>
    /// Once a frame: feed the keyboard and mouse to the input system and collect
    /// the commands and menu keys of the keys released this frame.
    /// </summary>
    public static void Poll()
    {
        // Every public reader polls first. This guard keeps one update per frame whatever the
        // number or order of calls, and the lists hold only this frame's results.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        _commands.Clear();
        _menuKeys.Clear();
        if (!EnsureLoaded()) return;
        // Outside pause, each clock delta unit adds 181 ticks. In pause no ticks are added, so
        // elapsed is 0.
        if (!Mw2Pause.PauseMode) _clock += MissionTestRunner.ClockDelta * 181;
        int now = (int)_clock;
        int elapsed = now - _lastTick;
        _lastTick = now;
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        Vector3 mouse = Input.mousePosition;
        InputSystem.DeviceState state = new()
        {
            KeyboardBit = bit => !alt && (bit switch {
                118 => shift,
                119 => ctrl,
                _ => bit >= 0 && bit < KeyboardBits.Length && KeyboardBits[bit] != KeyCode.None
                    && Input.GetKey(KeyboardBits[bit])
            }),
            MouseButtons = !UseMouse ? 0
                : (Input.GetMouseButton(0) ? 1 : 0) | (Input.GetMouseButton(2) ? 2 : 0)
                | (Input.GetMouseButton(1) ? 4 : 0),
            MouseInside = UseMouse && mouse.x >= 0 && mouse.y >= 0 && mouse.x < Screen.width && mouse.y < Screen.height,
            // Up is negative, right is positive
            MouseY = (int)(((Screen.height - mouse.y) * 2 - Screen.height) * 65536f / Mathf.Max(1, Screen.height)),
            MouseX = (int)((mouse.x * 2 - Screen.width) * 65536f / Mathf.Max(1, Screen.width))
        };
        // Elapsed is clamped so the system is never handed a negative tick count.
        System!.Frame(state, Mathf.Max(0, elapsed), MenuMode);

        bool handled = false;
        void Press(KeyCode key, int id, char typed)
        {
            // Keys act on release, not on press.
            if (!Input.GetKeyUp(key)) return;
            int code = System.KeyCode(id, typed, ctrl, alt, shift);
                // Zero means the key with these modifiers has no event.
                if (code == 0) return;
                // Set for any key with an event, including ones an open window takes, and passed
                // to Mw2Pause.Update.
                handled = true;
                // An open window takes Escape and the digits and, while it takes
                // arrows, Enter, Tab, Space and its navigation keys.
                if (WindowOpen && (code == 27 || code >= 48 && code <= 57 ||
                    WindowTakesArrows && (code == 13 || code == 9 || code == 32 ||
                    code == 521 || (code > 197 && code < 202)))) { _menuKeys.Add(code); return; }
                // While paused, keys become neither commands nor a pause request.
                if (!Mw2Pause.PauseMode)
                {
                    int command = System.CommandFor(code);
                    if (command == 112) // pause
                        Mw2Pause.RequestPause();
                    else if (command != 0 && !System.ApplyCommand(command))
                        _commands.Add(command);
                }
        }
        // Every entry is checked, so Return and KeypadEnter released together yield two events.
        foreach (var (key, id, typed) in VirtualKeys) Press(key, id, typed);
        Mw2Pause.Update(handled);
        // Runs after this frame's commands are complete.
        MechAutopilot.ApplyInput(System, _commands);
    }

    /// <summary>Held right now, as the game reads its controls.</summary>
    public static bool Held(int offset)
    {
        Poll();
        // The offset is not checked here.
        return System is { } s && s.Block[offset] != 0;
    }

    /// <summary>
    /// Clear one entry of the input block, without polling.
    /// </summary>
    public static void Clear(int offset)
    {
        // Does not poll, so calling it never processes a frame.
        if (System != null) System.Block[offset] = 0;
    }

    /// <summary>Raise one entry of the input block.</summary>
    public static void Set(int offset)
    {
        // Polls first, so this frame's update has already run; until the next frame no poll
        // touches the raised entry.
        Poll();
        if (System != null) System.Block[offset] = 1;
    }

    public static float Float(int offset)
    {
        Poll();
        return System == null ? 0f : System.Float(offset);
    }

    public static void SetFloat(int offset, float value)
    {
        Poll();
        if (System != null) System.SetFloat(offset, value);
    }

    /// <summary>Whether a command was raised this frame.</summary>
    public static bool Command(int id)
    {
        Poll();
        return _commands.Contains(id);
    }

    /// <summary>
    /// Polling here may load the input files.
    /// </summary>
    public static bool Loaded { get { Poll(); return System != null; } }

    /// <summary>After settings change where the input files live: pick them up.</summary>
    public static void Reload()
    {
        // Keeps an earlier set-aside system when none is loaded, so the next load still inherits
        // its state.
        if (System != null) _replaced = System;
        System = null;
    }

    /// <summary>
    /// The keyboard bit for a Unity key, or -1.
    /// </summary>
    public static int BitForKey(KeyCode key)
    {
        // Unset bits hold None, so without this check IndexOf would return one of them.
        if (key == KeyCode.None) return -1;
        return Array.IndexOf(KeyboardBits, key);
    }

    /// <summary>The key a key-mapping bit triggers on (None for none); the inverse of <see cref="BitForKey"/>.</summary>
    public static KeyCode KeyForBit(int bit) => bit < 0 || bit >= KeyboardBits.Length ? KeyCode.None : KeyboardBits[bit];

    /// <summary>
    /// The key event for a Unity key with the given modifiers, or 0.
    /// </summary>
    public static int CommandCode(InputSystem s, KeyCode key, bool ctrl, bool alt, bool shift)
    {
        // Keys missing from VirtualKeys give 0.
        foreach (var (code, id, typed) in VirtualKeys)
            if (code == key) return s.KeyCode(id, typed, ctrl, alt, shift);
        return 0;
    }

    /// <summary>The key Unity reports for a key event, or none.</summary>
    public static KeyCode KeyForCommandCode(InputSystem s, int code)
    {
        // Compares without modifiers and returns the first match. Code 13 gives Return, which is
        // listed before KeypadEnter.
        foreach (var (key, id, shift) in VirtualKeys)
            if (s.KeyCode(id, shift, false, false, false) == code) return key;
        return KeyCode.None;
    }
}
