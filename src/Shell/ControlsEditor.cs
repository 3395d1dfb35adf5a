/*
 * Models the controls screen. The constructor reads default chords per action from inputw.map and
 * default codes for each command of gamekey.map that the input system knows. A working profile
 * cloned from Mw2Controls.Profile overrides those defaults wherever it has a record. Every edit
 * goes through EditChords or EditCodes, which copy the defaults into a new record on first change
 * and clear the cached conflict map. Changes keeps only the bindings that differ from the
 * defaults, and Save hands that result to Mw2Controls.Save. The formatting methods turn chord
 * tokens and command codes into labels. Conflicts groups every binding by a normalized
 * physical-key string. If the tables can't be read, Shipped stays null and the add methods return
 * Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell;

/// <summary>
/// The controls screen's logic, editing a copy of the player's control
/// profile (Mw2Controls.Profile). Entries edit a working copy of the profile;
/// Save writes the result back, so cancelling leaves the saved profile untouched.
/// </summary>
public sealed class ControlsEditor
{
    /// <summary>The game's shipped input tables (inputw.map and gamekey.map), read-only.</summary>
    public readonly InputSystem? Shipped;

    /// <summary>
    /// Set only when the constructor catches an exception; AddKey and AddMouse return it while
    /// Shipped is null.
    /// </summary>
    public readonly string? Error;

    /// <summary>Every command of gamekey.map that the input system knows.</summary>
    public readonly List<string> Commands = new();

    /// <summary>
    /// Keyed by action id. In the fallback every known action maps to an empty list, so Chords
    /// still answers for every id in ControlBindings.Actions.
    /// </summary>
    private readonly Dictionary<string, List<string>> _defaultChords;
    /// <summary>
    /// Holds entries only for commands added to Commands, so the two stay in step.
    /// </summary>
    private readonly Dictionary<string, List<int>> _defaultCodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A record here replaces that binding's defaults as a whole; it does not add to them.
    /// </summary>
    private MW2.Formats.ControlProfile _edit;
    /// <summary>
    /// Maps a binding's display label to the other labels that share one of its physical keys. Null
    /// means stale.
    /// </summary>
    private Dictionary<string, List<string>>? _conflicts;                // lazily rebuilt

    public ControlsEditor(string? gameFolder)
    {
        // a present-but-unreadable input table surfaces as on-screen status
        // rather than an exception
        try
        {
            // If this throws, the map reads below never run and the catch installs the fallback
            // state.
            Shipped = InputSystem.Get(gameFolder);
            _defaultChords = ControlBindings.DefaultChords(InputSystem.ReadMap(gameFolder, "inputw.map"));
            // Commands named in gamekey.map but absent from Shipped.CommandIds are dropped, so
            // they never appear on screen and have no default codes.
            foreach (string command in ControlBindings.CommandNames(InputSystem.ReadMap(gameFolder, "gamekey.map")))
                if (Shipped.CommandIds.ContainsKey(command))
                {
                    Commands.Add(command);
                    _defaultCodes[command] = ControlBindings.CommandCodes(Shipped, command);
                }
        }
        catch (Exception e)
        {
            Shipped = null;
            Error = "The game's input tables could not be read: " + e.Message;
            _defaultChords = ControlBindings.Actions.ToDictionary(a => a.Id, _ => new List<string>());
        }
        // Cloning keeps edits away from the saved profile until Save. With no saved profile the
        // edit starts empty, which means every binding shows its default.
        _edit = Mw2Controls.Profile?.Clone() ?? new MW2.Formats.ControlProfile();
    }

    // ---------------- effective values (edit where present, else the game's) ----------------

    public List<string> Chords(string action) =>
        _edit.FindAction(action)?.Chords ?? _defaultChords[action];

    /// <summary>
    /// When the edit has a record, its live list is returned, not a copy.
    /// </summary>
    public List<int> Codes(string command) =>
        _edit.FindCommand(command)?.Codes ?? _defaultCodes[command];

    /// <summary>
    /// Copy-on-write: the first edit of an action copies its defaults into a new record. This lets
    /// removing one chord keep the others.
    /// </summary>
    private List<string> EditChords(string action)
    {
        var rec = _edit.FindAction(action);
        if (rec == null) _edit.Actions.Add(rec = new MW2.Formats.ControlProfile.ActionBinding
        { Id = action, Chords = new List<string>(_defaultChords[action]) });
        // Every edit path passes through here, so the conflict cache can't outlive a change.
        _conflicts = null;
        return rec.Chords;
    }

    /// <summary>
    /// Same copy-on-write scheme as EditChords, for command codes.
    /// </summary>
    private List<int> EditCodes(string command)
    {
        var rec = _edit.FindCommand(command);
        if (rec == null) _edit.Commands.Add(rec = new MW2.Formats.ControlProfile.CommandBinding
        { Name = command, Codes = new List<int>(_defaultCodes[command]) });
        _conflicts = null;
        return rec.Codes;
    }

    /// <summary>
    /// A record whose chords equal the defaults counts as unchanged, so Changes leaves it out.
    /// </summary>
    public bool ActionChanged(string id) => _edit.FindAction(id) is { } a && !Same(a.Chords, _defaultChords[id]);

    public bool CommandChanged(string name) => _edit.FindCommand(name) is { } c && !Same(c.Codes, _defaultCodes[name]);

    /// <summary>
    /// Lists count as equal when their counts match and every item of a occurs in b, ignoring
    /// order; for example [F, Shift] equals [Shift, F].
    /// </summary>
    private static bool Same<T>(List<T> a, List<T> b) => a.Count == b.Count && !a.Except(b).Any();

    // ---------------- editing ----------------

    /// <summary>Back to the game's defaults (the edits disappear when saved).</summary>
    public void ResetAction(string id) { _edit.Actions.RemoveAll(x => x.Id == id); _conflicts = null; }

    /// <summary>
    /// Matches the command name ignoring case.
    /// </summary>
    public void ResetCommand(string name) { _edit.Commands.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)); _conflicts = null; }

    public void RestoreAll()
    {
        // An empty profile makes every binding fall back to its default. Nothing is written until
        // Save.
        _edit = new MW2.Formats.ControlProfile();
        _conflicts = null;
    }

    /// <summary>
    /// An out-of-range index changes nothing, but EditChords has still created the record.
    /// </summary>
    public void RemoveChord(string action, int index)
    {
        var chords = EditChords(action);
        if (index >= 0 && index < chords.Count) chords.RemoveAt(index);
    }

    public void RemoveCode(string command, int index)
    {
        var codes = EditCodes(command);
        if (index >= 0 && index < codes.Count) codes.RemoveAt(index);
    }

    /// <summary>
    /// Walks every known action and command and keeps only the changed ones. The lists are fresh
    /// copies, so the saved profile shares no list with the editor.
    /// </summary>
    public MW2.Formats.ControlProfile Changes()
    {
        var saved = new MW2.Formats.ControlProfile();
        foreach (var a in ControlBindings.Actions)
            if (ActionChanged(a.Id))
                saved.Actions.Add(new MW2.Formats.ControlProfile.ActionBinding { Id = a.Id, Chords = new List<string>(Chords(a.Id)) });
        foreach (string c in Commands)
            if (CommandChanged(c))
                saved.Commands.Add(new MW2.Formats.ControlProfile.CommandBinding { Name = c, Codes = new List<int>(Codes(c)) });
        return saved;
    }

    public void Save()
    {
        // Only differences from the game's tables are written.
        Mw2Controls.Save(Changes());
    }

    // ---------------- key capture ----------------

    public static bool IsModifier(KeyCode k) => k switch
    {
        KeyCode.LeftShift or KeyCode.RightShift
        or KeyCode.LeftControl or KeyCode.RightControl
        or KeyCode.LeftAlt or KeyCode.RightAlt
        or KeyCode.AltGr => true,
        _ => false,
    };

    /// <summary>
    /// Adds a key to an action's chords or to a command's codes. Returns a
    /// problem description, or null on success.
    /// </summary>
    public string? AddKey(string? action, string? command, KeyCode key, bool ctrl, bool alt, bool shift)
    {
        if (Shipped == null) return Error;
        if (action != null)
        {
            // Alt is refused for actions both as a held modifier and as the captured key.
            if (alt || key is KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.AltGr)
                return "Cockpit actions can't use Alt: the game reads no keys while Alt is held.";
            // The key becomes an input bit, and the shipped table supplies its token name. Names
            // for bits 119 and 118 serve as the Ctrl and Shift tokens.
            int bit = Mw2Input.BitForKey(key);
            string name = Shipped.KeyName(bit).Trim();
            if (bit < 0 || name.Length == 0) return $"{KeyText(key)} can't be used for cockpit actions.";
            var chord = new List<string>
            {
                ControlBindings.Token('+', "keyboard", name),
            };
            // When the captured key is itself Ctrl or Shift, no second token is added for that
            // modifier. For example, F with Shift held gives the tokens for F and bit 118.
            bool lctrl = key is KeyCode.LeftControl or KeyCode.RightControl;
            bool lshift = key is KeyCode.LeftShift or KeyCode.RightShift;
            if (ctrl && !lctrl) chord.Add(ControlBindings.Token('+', "keyboard", Shipped.KeyName(119)));
            if (shift && !lshift) chord.Add(ControlBindings.Token('+', "keyboard", Shipped.KeyName(118)));
            AddChord(action, ControlBindings.Chord(chord));
            return null;
        }
        // A bare modifier can't be a command key.
        if (IsModifier(key)) return "Commands need a key other than Shift, Ctrl or Alt.";
        // The code packs the modifiers over the key. It must lie inside CommandByCode, and zero is
        // refused.
        int code = Mw2Input.CommandCode(Shipped, key, ctrl, alt, shift);
        if (code <= 0 || code >= Shipped.CommandByCode.Length)
            return $"{KeyText(key)} can't be used for commands.";
        var codes = EditCodes(command);
        // An already-bound code is not added twice.
        if (!codes.Contains(code)) codes.Add(code);
        return null;
    }

    public string? AddMouse(string? action, string? command, int button)
    {
        if (Shipped == null) return Error;
        if (action == null) return "Commands use keyboard keys; bind mouse buttons to cockpit actions.";
        // the game's button table lists left, middle, right
        int index = button switch { 0 => 0, 1 => 2, 2 => 1, _ => -1 };
        if (index < 0 || index >= Shipped.MouseButtons.Length) return "That mouse button can't be used.";
        AddChord(action, ControlBindings.Token('+', "mouse", Shipped.MouseButtons[index]));
        return null;
    }

    /// <summary>
    /// A chord string already in the list is not added again.
    /// </summary>
    private void AddChord(string action, string chord)
    {
        var chords = EditChords(action);
        if (!chords.Contains(chord)) chords.Add(chord);
    }

    /// <summary>
    /// Digit and keypad keys are computed from the enum offset, so Keypad5 gives "Num 5". Unlisted
    /// keys fall back to the enum name.
    /// </summary>
    public static string KeyText(KeyCode k) => k switch
    {
        >= KeyCode.Alpha0 and <= KeyCode.Alpha9 => ((int)k - (int)KeyCode.Alpha0).ToString(),
        >= KeyCode.Keypad0 and <= KeyCode.Keypad9 => "Num " + ((int)k - (int)KeyCode.Keypad0),
        KeyCode.KeypadPlus => "Num +",
        KeyCode.KeypadMinus => "Num -",
        KeyCode.KeypadMultiply => "Num *",
        KeyCode.KeypadDivide => "Num /",
        KeyCode.KeypadPeriod => "Num .",
        KeyCode.KeypadEnter => "Num Enter",
        KeyCode.Numlock => "Num Lock",
        KeyCode.Return => "Enter",
        KeyCode.LeftArrow => "Left",
        KeyCode.RightArrow => "Right",
        KeyCode.UpArrow => "Up",
        KeyCode.DownArrow => "Down",
        KeyCode.PageUp => "Page Up",
        KeyCode.PageDown => "Page Down",
        KeyCode.BackQuote => "`",
        KeyCode.Equals => "=",
        KeyCode.Minus => "-",
        KeyCode.Comma => ",",
        KeyCode.Period => ".",
        KeyCode.Slash => "/",
        KeyCode.Backslash => @"\",
        KeyCode.Semicolon => ";",
        KeyCode.Quote => "'",
        KeyCode.LeftBracket => "[",
        KeyCode.RightBracket => "]",
        KeyCode.LeftControl => "Left Ctrl",
        KeyCode.RightControl => "Right Ctrl",
        KeyCode.LeftShift => "Left Shift",
        KeyCode.RightShift => "Right Shift",
        KeyCode.CapsLock => "Caps Lock",
        KeyCode.ScrollLock => "Scroll Lock",
        KeyCode.SysReq => "Print Screen",
        _ => k.ToString(),
    };

    // ---------------- formatting ----------------

    private string TokenText(string token)
    {
        // A token that does not parse is shown as it stands.
        if (!ControlBindings.ParseToken(token, out char _, out string table, out string name)) return token;
        if (table == "mouse") return name switch
        {
            "LeftBtn" => "Mouse left",
            "RightBtn" => "Mouse right",
            "MiddleBtn" => "Mouse middle",
            _ => "Mouse " + name,
        };
        // A keyboard name is looked up by its bit. Bits 118 and 119 read as Shift and Ctrl, and a
        // name with no key is shown without leading asterisks.
        int bit = Shipped != null ? Array.IndexOf(Shipped.KeyboardNames, name) : -1;
        if (bit == 118) return "Shift";
        if (bit == 119) return "Ctrl";
        var key = Mw2Input.KeyForBit(bit);
        return key == KeyCode.None ? name.TrimStart('*') : KeyText(key);
    }

    private bool IsModifierToken(string token)
    {
        return Shipped != null && ControlBindings.ParseToken(token, out char _, out string table, out string name)
            && (name == Shipped.KeyName(118) || name == Shipped.KeyName(119));  // Shift/Ctrl
    }

    public string ChordText(string chord, bool compact = false)
    {
        string[] idx = ControlBindings.Tokens(chord);
        // Only '+' tokens form the label, with modifiers sorted first, so F and Shift print as
        // "Shift+F". Unless compact, '-' tokens follow as "(no ...)".
        var parts = idx.Where(t => t[0] == '+').OrderBy(t => IsModifierToken(t) ? 0 : 1).Select(TokenText);
        var negated = compact ? new List<string>() : idx.Where(t => t[0] == '-').Select(TokenText).ToList();
        return string.Join("+", parts) + (negated.Count > 0 ? " (no " + string.Join(", ", negated) + ")" : "");
    }

    public string CodeText(int code)
    {
        // Ctrl = 0x100, Shift = 0x200, Alt = 0x400 over the key's low byte
        if (Shipped == null) return code.ToString();
        // The whole code is tried as one key first. Otherwise the high bits become prefixes in the
        // order Ctrl, Alt, Shift, followed by the key of the low byte.
        var key = Mw2Input.KeyForCommandCode(Shipped, code);
        if (key != KeyCode.None) return KeyText(key);
        string mods = ((code & 256) != 0 ? "Ctrl+" : "") + ((code & 1024) != 0 ? "Alt+" : "") + ((code & 512) != 0 ? "Shift+" : "");
        key = Mw2Input.KeyForCommandCode(Shipped, code & 0xff);
        // A low byte with no known key is shown in hex.
        return mods + (key != KeyCode.None ? KeyText(key) : $"key 0x{code & 0xff:x2}");
    }

    /// <summary>The chips one binding adds to its row (the row draws its name, then these).</summary>
    public List<string> BindingParts(string? action, string? command, bool compact = false)
    {
        // With no action, command is taken to be non-null.
        return action != null
            ? Chords(action).Select(c => ChordText(c, compact)).ToList()
            : Codes(command!).Select(CodeText).ToList();
    }

    public string BindingsText(string? action, string? command)
    {
        // A binding with nothing bound shows "none".
        string parts = string.Join(", ", BindingParts(action, command));
        return parts.Length > 0 ? parts : "none";
    }

    public static string CommandText(string name) => ControlBindings.CommandText(name);

    public static string CommandGroup(string name) => ControlBindings.CommandGroup(name);

    public static string ActionText(string id) => ControlBindings.Action(id)?.Label ?? id;

    // ---------------- conflicts ----------------

    /// <summary>
    /// The other actions and commands bound to a physical key this binding
    /// uses; the lists are rebuilt when an edit has invalidated them.
    /// </summary>
    public List<string> Conflicts(string? action, string? command)
    {
        if (Shipped == null) return new List<string>();
        if (_conflicts == null)
        {
            // the users of each physical key
            var users = new Dictionary<string, List<string>>();
            // Users are tallied by display label rather than id, and lookups at the end use the
            // same labels.
            foreach (var a in ControlBindings.Actions)
                foreach (string chord in Chords(a.Id))
                    Tally(Physical(chord), a.Label);
            foreach (string c in Commands)
                foreach (int code in Codes(c))
                    Tally(Physical(code), CommandText(c));
            _conflicts = new Dictionary<string, List<string>>();
            foreach (var kv in users)
            {
                // A key with a single user raises no conflict.
                if (kv.Value.Count <= 1) continue;
                foreach (string who in kv.Value)
                {
                    if (!_conflicts.TryGetValue(who, out var others)) _conflicts[who] = others = new List<string>();
                    // Each user collects every other user of the shared key, with no repeats.
                    others.AddRange(kv.Value.Where(o => o != who && !others.Contains(o)));
                }
            }

            void Tally(string key, string who)
            {
                if (!users.TryGetValue(key, out var list)) users[key] = list = new List<string>();
                if (!list.Contains(who)) list.Add(who);
            }
        }
        return _conflicts.TryGetValue(action != null ? ActionText(action) : CommandText(command!), out var found) ? found : new List<string>();
    }

    /// <summary>The physical keys of a chord, as one key.</summary>
    private string Physical(string chord)
    {
        // Builds one sorted, space-joined string from a chord's '+' tokens. Keyboard bits 119 and
        // 118 become "ctrl" and "shift", so a chord and a command code on the same keys give the
        // same string.
        var bits = new List<string>();
        foreach (string token in ControlBindings.Tokens(chord))
        {
            if (token[0] != '+' || !ControlBindings.ParseToken(token, out char prefix, out string table, out string name)) continue;
            int b = table == "keyboard" ? Array.IndexOf(Shipped!.KeyboardNames, name) : -1;
            bits.Add(b switch
            { 119 => "ctrl", 118 => "shift", _ => $"{table}:{(b >= 0 ? b.ToString() : name)}" });
        }
        // Ordinal sorting makes the string independent of token order, for example "keyboard:30
        // shift".
        return string.Join(" ", bits.OrderBy(p => p, StringComparer.Ordinal));
    }

    private string Physical(int code)
    {
        // Ctrl = 0x100, Shift = 0x200, Alt = 0x400 over the key's low byte
        var key = Mw2Input.KeyForCommandCode(Shipped!, code);
        var mods = new List<string>();
        // When the whole code is not a key, the modifier bits are spelled as words matching the
        // chord form. Shift over a key at bit 30 also gives "keyboard:30 shift".
        if (key == KeyCode.None)
        {
            key = Mw2Input.KeyForCommandCode(Shipped!, code & 0xff);
            if ((code & 256) != 0) mods.Add("ctrl");
            if ((code & 512) != 0) mods.Add("shift");
            if ((code & 1024) != 0) mods.Add("alt");
        }
        int bit = Mw2Input.BitForKey(key);
        // A key without an input bit keeps its raw code, so it can only match that same code.
        mods.Add("keyboard:" + (bit >= 0 ? bit.ToString() : "code" + code));
        return string.Join(" ", mods.OrderBy(p => p, StringComparer.Ordinal));
    }
}
