/*
 * Reads the game's control tables from its DLL image or from a stored table file, parses the two
 * text mapping files, and runs a per-tick state machine over a 160-byte control block and 40
 * floats. Load and Get build the tables. WithMaps then parses inputw.map into discrete and analog
 * bindings, and gamekey.map into the CommandByCode array. Each Frame call clears non-analog block
 * bytes, ORs in held chords, integrates analog sinks from their _plus/_minus bytes or the mouse,
 * and writes scaled results into Floats. Between frames, KeyCode, CommandFor and ApplyCommand turn
 * keystrokes into block writes, and InputTableFile carries the tables through the table store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MW2.Formats;

/// <summary>
/// MechWarrior 2's control state machine.
/// The game fills a 160-byte sym block and decodes it into float globals
/// once per game tick. The key/token and virtual-key tables come straight
/// from mercsw.dll, so every key name the game's own gamekey.map accepts
/// works here. Analog channels integrate keyboard with acceleration, apply
/// _set/_reset sinks, and clamp at 2^16; the mouse axis writes the value
/// directly.
/// </summary>
public sealed class InputSystem
{
    public const uint ControlTableVa = 0x10094628;   /* 89 x 32: name,block va,type,init,min,max,accel,out */
    public const uint ControlCount = 89;
    public const uint ControlBlockVa = 0x100A7AE8;   /* 160-byte sym block */
    public const uint CommandTableVa = 0x10095148;   /* 190 x 5: name va, code */
    public const uint CommandCount = 190;
    public const uint KeyTokenTableVa = 0x10095500;  /* 27 x 6: token va, value */
    public const uint KeyTokenCount = 27;
    public const uint KeyboardNamesVa = 0x10097530;  /* 121 x name va */
    public const uint KeyboardKeyCount = 121;
    public const uint VirtualKeyTableVa = 0x10097900; /* 256 x ushort VK -> keycode */
    public const uint MouseAxisNamesVa = 0x1009C5D8; /* 2 x name va */
    public const uint MouseButtonNamesVa = 0x1009C5F0; /* 3 x name va */
    /// <summary>
    /// 160 bytes is 40 four-byte floats, so the offset/4 indexing in Float and SetFloat stays
    /// inside Floats for every block offset 0..159.
    /// </summary>
    public const int BlockSize = 0xA0;
    public const string TableName = "input";
    /// <summary>
    /// Both are indexes into KeyboardNames; WithMaps passes the names at these indexes to the
    /// profile map builder.
    /// </summary>
    public const int ShiftBit = 118;
    public const int ControlBit = 119;

    /* Two commands bound in code rather than through gamekey.map. Applied
       by FixedCommands after the tables are installed. */
    internal void FixedCommands()
    {
        // 32 is the space character with no modifier bits; 369 is 'q' (113) plus the ctrl bit 256
        // that KeyCode sets. FromDll and ToSystem run this before any map is parsed, so
        // ParseGameKeys reports a conflict if gamekey.map binds either code to another command.
        CommandByCode[32] = 103;   // space
        CommandByCode[369] = 113;  // ctrl+q
    }

    /// <summary>One of the 40 command floats, by byte offset.</summary>
    public float Float(int offset) => Floats[offset / 4];

    /// <summary>
    /// Same byte-offset indexing as Float: offset 8 reaches Floats[2], and the remainder is
    /// dropped, so offsets 8..11 all address that one float.
    /// </summary>
    public void SetFloat(int offset, float value) => Floats[offset / 4] = value;

    /// <summary>
    /// Build from the game folder's mercsw.dll, then read the game's mapping
    /// files from the folder when present.
    /// </summary>
    public static InputSystem Load(
        string gameFolder, ControlProfile? profile = null) =>
        WithMaps(FromDll(File.ReadAllBytes(Path.Combine(gameFolder, "mercsw.dll"))),
                 gameFolder, profile);

    /// <summary>
    /// The control tables from the table store, extracted from mercsw.dll
    /// when missing.
    /// </summary>
    public static InputSystem Get(
        string gameFolder, TableStore? store = null,
        ControlProfile? profile = null)
    {
        // With no store given, the default table store is used.
        store ??= TableStore.Default;
        var table = store.Extract(TableName, () =>
            InputTableFile.From(FromDll(File.ReadAllBytes(
                Path.Combine(gameFolder, "mercsw.dll")))));
        // A mismatched format throws instead of reading a file laid out for another format; the
        // message names the stored file's path.
        if (table.Format != InputTableFile.CurrentFormat)
            throw new InvalidDataException(
                $"{store.PathFor(TableName)} has format {table.Format}, this build reads " +
                $"{InputTableFile.CurrentFormat}: move it aside (keeping your edits) and run " +
                "MW2 -> Tables -> Extract missing.");
        return WithMaps(table.ToSystem(), gameFolder, profile);
    }

    /// <summary>
    /// CommandRecords keeps every record in table order, repeated names included, so
    /// InputTableFile.From can write them all back. CommandIds keeps only the first id per name,
    /// case-insensitive, and ParseGameKeys resolves names against it.
    /// </summary>
    internal void AddCommand(string name, int id)
    {
        CommandRecords.Add((name, id));
        if (!CommandIds.ContainsKey(name))
            CommandIds[name] = id;
    }

    /// <summary>
    /// Order matters: inputw.map is parsed first, gamekey.map second, then ApplyCommands with the
    /// profile. Missing files are recorded in Errors rather than thrown, and a missing gamekey.map
    /// leaves CommandByCode with only the fixed commands.
    /// </summary>
    private static InputSystem WithMaps(
        InputSystem s, string gameFolder, ControlProfile? profile = null)
    {
        var map = ReadMap(gameFolder, "inputw.map");
        if (map is null)
            s.Errors.Add("Can't open input mapping file");
        // A profile with actions still builds a map when inputw.map was missing; the modifier
        // names passed are empty strings if the keyboard name table is too short.
        if (profile is not null && profile.Actions.Count > 0)
            map = ControlBindings.BuildInputMap(
                map, profile, s.KeyName(ShiftBit), s.KeyName(ControlBit));
        if (map is not null)
            s.ParseInputMap(map);
        var gamekey = ReadMap(gameFolder, "gamekey.map");
        if (gamekey is not null) s.ParseGameKeys(gamekey);
        else s.Errors.Add("Can't open gamekey mapping file");
        ControlBindings.ApplyCommands(s, profile);
        return s;
    }

    public static string[]? ReadMap(string gameFolder, string name)
    {
        // A null folder is treated as empty, so the name resolves against the current directory; a
        // missing file yields null rather than an exception.
        var path = Path.Combine(gameFolder ?? "", name);
        return File.Exists(path) ? File.ReadAllLines(path) : null;
    }

    // ---- tables ----

    public readonly List<ChannelDef> Channels = new();        // the 89 statics, table order
    public readonly Dictionary<string, int> CommandIds =
        new(StringComparer.OrdinalIgnoreCase);                // first id per command name
    public readonly List<(string Name, int Id)> CommandRecords = new(); // every table record
    public readonly List<(string Token, int Value)> KeyTokens = new(); // 27 key names
    public string[] KeyboardNames  = Array.Empty<string>();   // 121 key names
    public string[] MouseAxes  = Array.Empty<string>();
    public string[] MouseButtons = Array.Empty<string>();
    public readonly ushort[] VirtualKeyCodes = new ushort[256]; // VK -> gamekey code

    public string KeyName(int bit)
    {
        // Out-of-range bits give "" instead of throwing.
        return bit < 0 || bit >= KeyboardNames.Length ? "" : KeyboardNames[bit];
    }
    /// <summary>
    /// 2048 entries cover every KeyCode result: the largest is 255 plus ctrl 256, shift 512 and alt
    /// 1024, which is 2047.
    /// </summary>
    public readonly byte[] CommandByCode = new byte[2048];    // key code -> command, 0 = none
    /// <summary>
    /// Errors only accumulate; nothing here removes an entry.
    /// </summary>
    public readonly List<string> Errors = new(); // load and parse errors

    /// <summary>
    /// The control tables read straight out of mercsw.dll: the channel,
    /// command and key token tables, the keyboard and mouse names, and the
    /// VK_* -> key code table behind Windows virtual keys.
    /// </summary>
    public static InputSystem FromDll(byte[] d)
    {
        var r = new InputSystem();
        // Control records are 32 bytes: a name pointer, then a pointer into the control block
        // turned into a byte offset by subtracting ControlBlockVa, then six ints. A block pointer
        // of ControlBlockVa + 0x24 gives Offset 36.
        for (uint i = 0; i < ControlCount; i++)
        {
            int o = PeImage.FileOffset(d, ControlTableVa + i * 32);
            r.Channels.Add(new ChannelDef
            {
                Name = CString(d, BitConverter.ToUInt32(d, o)),
                Offset = (int)(BitConverter.ToUInt32(d, o + 4) - ControlBlockVa),
                Type = BitConverter.ToInt32(d, o + 8),
                Initial = BitConverter.ToInt32(d, o + 12),
                Min = BitConverter.ToInt32(d, o + 16),
                Max = BitConverter.ToInt32(d, o + 20),
                AccelShift = BitConverter.ToInt32(d, o + 24),
                OutShift = BitConverter.ToInt32(d, o + 28),
            });
        }
        // Command records are packed 5 bytes, a 4-byte name pointer then one id byte, so ids read
        // here lie in 0..255.
        for (uint i = 0; i < CommandCount; i++)
        {
            int o = PeImage.FileOffset(d, CommandTableVa + i * 5);
            r.AddCommand(CString(d, BitConverter.ToUInt32(d, o)), d[o + 4]);
        }
        // Key token records are 6 bytes; the value is read as a signed 16-bit number and widened
        // to int.
        for (uint i = 0; i < KeyTokenCount; i++)
        {
            int o = PeImage.FileOffset(d, KeyTokenTableVa + i * 6);
            r.KeyTokens.Add((CString(d, BitConverter.ToUInt32(d, o)),
                             BitConverter.ToInt16(d, o + 4)));
        }
        r.KeyboardNames = ReadNames(d, KeyboardNamesVa, (int)KeyboardKeyCount);
        r.MouseAxes = ReadNames(d, MouseAxisNamesVa, 2);
        r.MouseButtons = ReadNames(d, MouseButtonNamesVa, 3);
        // The VK table is 256 ushorts indexed by Windows virtual-key code; a 0 entry means no
        // translation, and KeyCode then falls back to the character.
        int vk = PeImage.FileOffset(d, VirtualKeyTableVa);
        for (int i = 0; i < 256; i++)
            r.VirtualKeyCodes[i] = BitConverter.ToUInt16(d, vk + i * 2);
        // Run last so its two entries sit in CommandByCode before any map is parsed.
        r.FixedCommands();
        return r;
    }

    private static string[] ReadNames(byte[] d, uint va, int count)
    {
        var names = new string[count];
        for (int i = 0; i < count; i++)
        {
            var ptr = BitConverter.ToUInt32(d, PeImage.FileOffset(d, va + (uint)i * 4));
            // A null pointer gives "" for that slot; Lookup skips empty names, so such a slot can
            // only be reached by a digit-led key, never by name.
            names[i] = ptr == 0 ? "" : CString(d, ptr);
        }
        return names;
    }

    private static string CString(byte[] d, uint va)
    {
        // Bytes run from the translated offset up to the first NUL or the end of the image,
        // decoded as ASCII.
        int o = PeImage.FileOffset(d, va), e = o;
        while (e < d.Length && d[e] != 0) e++;
        return Encoding.ASCII.GetString(d, o, e - o);
    }

    /// <summary>
    /// Linear, case-insensitive search; the first channel with the name wins.
    /// </summary>
    private ChannelDef? Channel(string name) =>
        Channels.Find(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 0 is keyboard, 1 is mouse, and any other device name gives -1.
    /// </summary>
    private static int DeviceIndex(string name) =>
        name.Equals("keyboard", StringComparison.OrdinalIgnoreCase) ? 0
        : name.Equals("mouse", StringComparison.OrdinalIgnoreCase) ? 1 : -1;

    /// <summary>A number when the key starts with a digit, else the index of its name, -1 if none.</summary>
    private int Lookup(string[] names, string key)
    {
        // A digit-led key is a raw index, not a name: "12" gives 12, but "12a" fails to parse and
        // gives 0, never -1.
        if (key.Length > 0 && char.IsDigit(key[0]))
            return int.TryParse(key, out var value) ? value : 0;
        for (int i = 0; i < names.Length; i++)
            if (names[i].Length > 0 && names[i].Equals(key, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    // ---- binding parse ----

    private bool _reported;

    private void ChannelError(string key, string device)
    {
        // Only the first unresolved keyboard key per instance is reported, because _reported is
        // never cleared; mouse misses are never reported.
        if (_reported || device == "Mouse") return;
        _reported = true;
        Errors.Add($"The input channel \"{key}\" on device \"{device}\" does not exist");
    }

    private static bool ReadLine(string[] lines, ref int i, out string line)
    {
        // Everything from '#' on is dropped and blank results are skipped. i ends past the
        // returned line, so it then equals that line's 1-based number for error messages, and the
        // line always has a non-blank character for callers' TrimStart()[0].
        while (i < lines.Length)
        {
            var l = lines[i++];
            int hash = l.IndexOf('#');
            line = hash < 0 ? l : l.Substring(0, hash);
            if (line.Trim().Length > 0) return true;
        }
        line = "";
        return false;
    }

    /// <summary>Reads one binding, sign + device + key.</summary>
    private static bool ScanBinding(string line, out char sign, out string device, out string key)
    {
        sign = '+'; device = key = "";
        var t = line.Trim();
        // "+keyboard a" and "+ keyboard a" both give sign '+', device "keyboard" and key "a";
        // tokens after the key are ignored, and a line not starting with + or - fails.
        if (t.Length == 0 || (t[0] != '+' && t[0] != '-')) return false;
        sign = t[0];
        var parts = t.Substring(1).Split(new[] { ' ', '\t' },
                                         StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        device = parts[0]; key = parts[1];
        return true;
    }

    /// <summary>Reads binding lines until '}'; unresolved keys are skipped with an error message.</summary>
    private bool ReadChord(string[] lines, ref int i, out ChordKey[] keys)
    {
        // Lines are read until one whose first non-blank character is '}', or the input ends.
        var list = new List<ChordKey>();
        int last = 0;
        keys = Array.Empty<ChordKey>();
        while (ReadLine(lines, ref i, out var line) && line.TrimStart()[0] != '}')
        {
            if (!ScanBinding(line, out char sign, out var device, out var key))
            { Errors.Add($"input mapping error: line {i}, read error"); return false; }
            // The check runs before the key is looked up, so once 8 keys are in the chord, any
            // further binding line fails the read.
            if (list.Count > 7) { Errors.Add($"input mapping error: line {i}, chord too big"); return false; }
            int dev = DeviceIndex(device);
            last = dev switch
            {
                0 => Lookup(KeyboardNames, key),
                1 => Lookup(MouseButtons, key),
                _ => -1,
            };
            // An unresolved key is dropped from the chord but leaves last at -1. The result
            // reflects only the final binding line: a trailing unresolved key returns false even
            // if earlier keys were kept, while a block with no binding lines returns true with an
            // empty chord.
            if (last < 0)
            {
                // Digit-led keys never reach here, since Lookup never returns -1 for them; only
                // name misses on a known device are reported.
                if (dev >= 0 && key.Length > 0 && !char.IsDigit(key[0]))
                    ChannelError(key, dev == 1 ? "Mouse" : "Keyboard");
                continue;
            }
            list.Add(new ChordKey { Device = dev, Bit = last, Released = sign == '-' });
        }
        keys = list.ToArray();
        return last != -1;
    }

    /// <summary>The clamp sink a signed channel writes through, shared with its _plus/_minus/_set/_reset.</summary>
    private Sink SinkFor(ChannelDef c)
    {
        // There is one sink per block offset, so a second binding on the same channel reuses the
        // accumulator, and keyboard and mouse drive one value. At most 50 sinks exist; past that
        // an error is recorded and null returned.
        var existing = _sinks.Find(s => s.Offset == c.Offset);
        if (existing is not null) return existing;
        const int MaxSinks = 50;
        if (_sinks.Count >= MaxSinks)
        { Errors.Add("Too many analog sinks"); return null!; }
        // Value lives in -65536..65536, with -65536 standing for Min and 65536 for Max; MinFixed
        // is Min in 16.16 fixed point.
        var s = new Sink
        {
            Offset = c.Offset,
            Delta = c.Name.Contains("_delta"),
            Range = c.Max - c.Min,
            MinFixed = c.Min << 16,
            OutShift = c.OutShift,
            AccelShift = c.AccelShift,
        };
        // Initial is mapped into that range: Min 0, Max 100, Initial 50 gives (3276800 - 0) * 2 /
        // 100 - 65536 = 0, Initial 0 gives -65536, and Initial 100 gives 65536.
        s.ResetValue = ((c.Initial << 16) - s.MinFixed) * 2 / s.Range - (1 << 16);
        s.Value = s.ResetValue;
        // _plus/_minus are looked up with "_delta" removed, but _set/_reset keep the full name:
        // for "x_delta" the partners are x_plus, x_minus, x_delta_set and x_delta_reset. Absent
        // partners stay -1, and Frame and Integrate skip them.
        string canonical = c.Name.Replace("_delta", "");
        var plus = Channel(canonical + "_plus");
        var minus = Channel(canonical + "_minus");
        var set = Channel(c.Name + "_set");
        var reset = Channel(c.Name + "_reset");
        s.Plus = plus?.Offset ?? -1;
        s.Minus = minus?.Offset ?? -1;
        s.Set = set?.Offset ?? -1;
        s.Reset = reset?.Offset ?? -1;
        _sinks.Add(s);
        return s;
    }

    private Analog AnalogFor(ChannelDef c, int device, int axis)
    {
        // A call with device -1 returns any analog already on this sink. A mouse call instead
        // claims an analog on the sink that has no device yet, so an analog created for
        // _plus/_minus picks up the mouse axis. Otherwise a new analog is made, sharing the sink
        // through SinkFor.
        foreach (var a in _analog)
            if (a.Sink is { } s && s.Offset == c.Offset)
            {
                if (device < 0) return a;
                if (a.Device < 0)
                { a.Device = device; a.Axis = axis; return a; }
            }
        const int MaxAnalog = 50;
        if (_analog.Count >= MaxAnalog)
        { Errors.Add("Too many analog controls"); return null!; }
        var an = new Analog
        {
            Device = device,
            Axis = axis,
            Sink = SinkFor(c),
            Menu = c.Name.StartsWith("menu_"),
        };
        _analog.Add(an);
        return an;
    }

    public void ParseInputMap(string[] lines)
    {
        int i = 0;
        while (ReadLine(lines, ref i, out var line))
        {
            var t = line.Trim();
            int brace = t.IndexOf('{');
            // The channel name is the first whitespace-separated token before any '{' on the
            // block's opening line.
            var head = (brace < 0 ? t : t.Substring(0, brace)).Trim();
            var nameTok = head.Split(new[] { ' ', '\t' })[0];
            var c = Channel(nameTok);
            if (c is null)
            {
                Errors.Add($"input mapping error: line {i}, bad channel \"{nameTok}\"");
                SkipBlock(lines, ref i);
                continue;
            }
            // Type 0 channels are analog. The first line inside is a signed mouse axis binding,
            // where a '-' sets Sign to -1 and inverts the axis, and the remaining lines up to '}'
            // form the chord that must be held for the mouse to drive it. A keyboard device always
            // fails the axis lookup here.
            if (c.Type == 0)
            {
                if (!ReadLine(lines, ref i, out var binding) || !ScanBinding(binding, out char sign, out var device, out var key))
                { Errors.Add($"input mapping error: line {i}, read error"); SkipBlock(lines, ref i); continue; }
                int dev = DeviceIndex(device);
                int axis = dev == 1 ? Lookup(MouseAxes, key) : -1;
                if (axis < 0)
                {
                    if (dev >= 0)
                        ChannelError(key, dev == 1 ? "Mouse" : "Keyboard");
                    SkipBlock(lines, ref i);
                    continue;
                }
                var a = AnalogFor(c, dev, axis);
                // A null analog means a cap was hit, and the rest of the file is abandoned; a
                // failed analog chord also ends parsing, while a failed discrete chord only moves
                // on to the next line.
                if (a is null) return;
                a.Sign = sign == '-' ? -1 : 1;
                if (!ReadChord(lines, ref i, out a.Chord)) return;
                continue;
            }
            // Type 1 is level-triggered and every other nonzero type is edge-triggered. At most
            // 100 discrete bindings are kept, and reaching the cap ends parsing.
            if (!ReadChord(lines, ref i, out var keys)) continue;
            const int MaxDiscrete = 100;
            if (_discrete.Count >= MaxDiscrete)
            { Errors.Add("Too many discrete controls"); return; }
            _discrete.Add(new Discrete
            {
                Offset = c.Offset,
                Edge = c.Type != 1,
                Menu = c.Name.StartsWith("menu_"),
                Chord = keys,
            });
            // For a Type 1 name containing _plus or _minus, the text before it names the axis,
            // tried bare and then with _delta: "turn_plus" tries "turn", then "turn_delta". An
            // analog with device -1 makes Frame integrate that axis from the keyboard even without
            // a mouse binding.
            if (c.Type == 1) // a direction pair drives its axis too
            {
                int p = c.Name.IndexOf("_plus", StringComparison.OrdinalIgnoreCase);
                if (p < 0) p = c.Name.IndexOf("_minus", StringComparison.OrdinalIgnoreCase);
                if (p >= 0)
                {
                    var baseName = c.Name.Substring(0, p);
                    var ax = Channel(baseName) ?? Channel(baseName + "_delta");
                    if (ax is not null && ax.Type == 0)
                        AnalogFor(ax, -1, 0);
                }
            }
        }
    }

    private static void SkipBlock(string[] lines, ref int i)
    {
        // Lines are consumed through the next '}' or to the end of the input.
        while (ReadLine(lines, ref i, out var line) && line.TrimStart()[0] != '}') { }
    }

    public void ParseGameKeys(string[] lines)
    {
        int i = 0;
        while (ReadLine(lines, ref i, out var line))
        {
            // Each line is a command name, then a '+'-joined key spec.
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            { Errors.Add($"gamekey mapping error: line {i}, read error"); return; }
            int code = 0;
            foreach (var token in parts[1].Split('+'))
            {
                if (token.Length == 0) continue;
                int value = 0;
                foreach (var (name, v) in KeyTokens)
                    if (name.Equals(token, StringComparison.OrdinalIgnoreCase)) { value = v; break; }
                // Each token adds its KeyTokens value, or, when it has none or a zero value, its
                // lower-cased first character: "x" gives 120, and an unknown multi-letter token
                // contributes only its first letter.
                code += value != 0 ? value : char.ToLowerInvariant(token[0]); // single chars pass through
            }
            // A read error, unknown command or conflicting key stops the rest of the file.
            if (!CommandIds.TryGetValue(parts[0], out var cmd))
            { Errors.Add($"gamekey mapping error: line {i}, no command \"{parts[0]}\""); return; }
            // Codes outside the array are dropped silently; rebinding a code to the same command
            // is allowed.
            if (code < 0 || code >= CommandByCode.Length) continue;
            if (CommandByCode[code] != 0 && CommandByCode[code] != cmd)
            { Errors.Add($"gamekey mapping error: line {i}, multiply defined key \"{line.Trim()}\""); return; }
            CommandByCode[code] = (byte)cmd;
        }
    }

    /// <summary>
    /// Virtual key and held modifiers to the key code the game maps commands through.
    /// The VK table's own translations run first; the lower-cased character
    /// is the fallback.
    /// </summary>
    public int KeyCode(int virtualKey, char unshiftedChar, bool ctrl, bool alt, bool shift)
    {
        // The VK translation comes first, then the lower-cased character, and 0 means no key. A VK
        // with no table entry, 'A' and ctrl gives 97 | 256 = 353.
        int code = virtualKey is >= 0 and < 256 ? VirtualKeyCodes[virtualKey] : 0;
        if (code == 0) code = char.ToLowerInvariant(unshiftedChar);
        if (code == 0) return 0;
        if (ctrl) code |= 256;
        if (alt) code |= 1024;
        if (shift) code |= 512;
        return code;
    }

    /// <summary>
    /// Gives 0 for unbound, zero or out-of-range codes; the result is a command for ApplyCommand.
    /// </summary>
    public int CommandFor(int keyCode) =>
        keyCode > 0 && keyCode < CommandByCode.Length ? CommandByCode[keyCode] : 0;

    // ---- the state machine ----
    public readonly byte[] Block = new byte[BlockSize];       // the sym block, 40 dwords
    public readonly float[] Floats = new float[40];           // the global command floats

    /// <summary>
    /// These lists are filled only by ParseInputMap; before a map is parsed, Frame only clears
    /// channel bytes.
    /// </summary>
    private readonly List<Discrete> _discrete = new();
    private readonly List<Sink> _sinks = new();
    private readonly List<Analog> _analog = new();

    /// <summary>Keyboard, mouse buttons and mouse position from the host, raw not edge-detected.</summary>
    public struct DeviceState
    {
        /// <summary>
        /// Called with KeyboardNames indexes taken from chord keys.
        /// </summary>
        public Func<int, bool> KeyboardBit;
        /// <summary>
        /// Bitmask in which bit k is MouseButtons entry k.
        /// </summary>
        public int MouseButtons;
        public bool MouseInside;
        /// <summary>
        /// Analog axis 0 reads MouseY and axis 1 reads MouseX.
        /// </summary>
        public int MouseY, MouseX;
    }

    private bool ChordHeld(ChordKey[] chord, in DeviceState dev)
    {
        // Every key must match: pressed keys down, Released keys up. An empty chord is always
        // held, and a key on any other device counts as up.
        foreach (var k in chord)
        {
            bool down = k.Device == 0 ? dev.KeyboardBit(k.Bit)
                      : k.Device == 1 && (dev.MouseButtons & (1 << k.Bit)) != 0;
            if (k.Released == down) return false; // a released key must be up
        }
        return true;
    }

    /// <summary>
    /// Carries the block, the floats and the sink values over from an older
    /// InputSystem, so a rebuilt one keeps the held inputs.
    /// </summary>
    public void CarryStateFrom(InputSystem old)
    {
        // Call after this instance's maps are parsed, since only sinks already in _sinks get
        // values. A sink with no old counterpart at the same offset takes its value from the
        // carried float; velocity and Touched restart so integration begins fresh.
        if (old is null) return;
        Array.Copy(old.Block, Block, BlockSize);
        Array.Copy(old.Floats, Floats, Floats.Length);
        foreach (var s in _sinks)
        {
            var prior = old._sinks.Find(o => o.Offset == s.Offset);
            s.Value = prior?.Value ?? ValueFromFloat(s);
            s.Vel = 0;
            s.Touched = false;
        }
    }

    /// <summary>
    /// The sink value that matches the channel's stored float.
    /// </summary>
    private int ValueFromFloat(Sink s)
    {
        // Inverse of Frame's output scaling: float 50 with Min 0, Max 100, OutShift 0 gives fixed
        // 3276800, then (3276800 - 0) * 2 / 100 - 65536 = 0. The float is rounded to the nearest
        // 1/65536 before the shift.
        int fixedValue = (int)(Floats[s.Offset / 4] * 65536f + 0.5f) << s.OutShift;
        return (int)(((double)fixedValue - s.MinFixed) * 2.0 / s.Range - 65536);
    }

    /// <summary>
    /// One pass over the controls. Call once per game tick, device state first;
    /// menuOnly updates only the menu_ channels.
    /// </summary>
    public void Frame(in DeviceState dev, int ticks, bool menuOnly = false)
    {
        // This pass acts on _reset and _set bytes left in Block before the call, for example by
        // ApplyCommand, ahead of the clearing pass below; reset wins over set. It also clears
        // Touched on every sink, which Integrate relies on.
        foreach (var a in _analog)
        {
            var s = a.Sink!;
            if (s.Reset >= 0 && Block[s.Reset] != 0)
            {
                s.Value = s.ResetValue; s.Vel = 0; a.Last = 0;
            }
            else if (s.Set >= 0 && Block[s.Set] != 0)
            {
                int v = ValueFromFloat(s);
                s.Vel = 0;
                s.Value = v;
            }
            s.Touched = false;
        }

        // Only bytes of nonzero-type channels are cleared; analog channel bytes and bytes no
        // channel owns persist across ticks.
        foreach (var c in Channels)
            if (c.Type != 0 && c.Offset >= 0 && c.Offset < BlockSize)
                Block[c.Offset] = 0;

        // Chords OR into their byte, so several bindings on one byte combine. An edge binding
        // writes only on the tick its chord becomes held, a level binding on every held tick, and
        // a binding skipped by menuOnly keeps its old Previous.
        foreach (var d in _discrete)
        {
            if (menuOnly && !d.Menu) continue;
            bool held = ChordHeld(d.Chord, dev);
            if (!d.Edge || !d.Previous) Block[d.Offset] |= held ? (byte)1 : (byte)0;
            d.Previous = held;
        }

        // Sinks are shared, so once one analog has changed a sink this tick Touched makes a later
        // analog on it skip both keyboard integration and mouse input. Mouse input applies only
        // when integration left the sink unchanged, the pointer is inside and the chord is held.
        foreach (var a in _analog)
        {
            if (menuOnly && !a.Menu) continue;
            var s = a.Sink!;
            bool integrated = Integrate(a, ticks);
            if (!integrated && a.Device == 1 && dev.MouseInside && ChordHeld(a.Chord, dev))
            {
                int v = (a.Axis == 0 ? dev.MouseY : dev.MouseX) * a.Sign;
                // When the reading equals the last one, Value is replaced only if it equals Vel,
                // which always holds for a _delta sink because Vel is Value there.
                if (a.Last == v) { if (s.Value == s.Vel) s.Value = v; }
                else s.Value = v;
                a.Last = v;
            }
            // Maps -65536..65536 back to Min..Max: Value 0 with Min 0, Max 100, OutShift 0 gives
            // (65536 * 100 / 2 + 0 >> 0) / 65536 = 50.0; OutShift divides by a power of two before
            // the float conversion.
            int clamped = Math.Clamp(s.Value, -65536, 65536);
            Floats[s.Offset / 4] = ((clamped + 65536) * s.Range / 2 + s.MinFixed
                                     >> s.OutShift) / 65536f;
        }
    }

    /// <summary>Per-tick velocity-with-acceleration integration to the ±2^16 clamp.</summary>
    private bool Integrate(Analog a, int ticks)
    {
        var s = a.Sink!;
        bool changed = s.Touched;
        // Set and reset bytes seen here reflect this tick's chords, since the clearing and
        // discrete passes already ran.
        if (s.Reset >= 0 && Block[s.Reset] != 0) { s.Vel = 0; s.Value = s.ResetValue; changed = true; }
        else if (s.Set >= 0 && Block[s.Set] != 0)
        {
            int v = ValueFromFloat(s); // the float globals are the channel's values
            s.Vel = 0;
            s.Value = v;
            changed = true;
        }

        if (!s.Touched)
        {
            // Step is ticks * 3 shifted by AccelShift: 2 ticks with AccelShift 4 gives 96.
            // Velocity caps at ±0x8000 and Value at ±65536, pressing the opposite direction first
            // drops velocity to 0, and with both bytes set plus applies before minus.
            int step = ticks * 3 << s.AccelShift;
            if (s.Plus >= 0 && Block[s.Plus] != 0)
            {
                if (s.Vel < 0) s.Vel = 0;
                s.Vel = Math.Min(s.Vel + step, 0x8000);
                s.Value = Math.Min(s.Value + s.Vel, 1 << 16);
                changed = true;
            }
            if (s.Minus >= 0 && Block[s.Minus] != 0)
            {
                if (s.Vel > 0) s.Vel = 0;
                s.Vel = Math.Max(s.Vel - step, -0x8000);
                s.Value = Math.Max(s.Value + s.Vel, -(1 << 16));
                changed = true;
            }
            // Without any change, velocity falls back to 0, so the next press accelerates from
            // rest.
            if (!changed) s.Vel = 0;
        }
        s.Touched = changed;
        return changed;
    }

    /// <summary>
    /// A menu command's write into the control block; false for a command
    /// that has none.
    /// </summary>
    public bool ApplyCommand(int command)
    {
        // Each case sets byte flags in Block; case 86 toggles byte 48 instead and case 198 sets
        // two bytes. A flag on a nonzero-type channel's byte lasts until the next Frame's clearing
        // pass.
        switch (command)
        {
            case 1:
                foreach (int o in new[] { 24, 28, 114, 117, 124, 127 })
                    Block[o] = 1;
                return true;
            case 41: Block[59] = 1; return true;
            case 46: Block[136] = 1; return true;
            case 59: Block[61] = 1; return true;
            case 60: Block[62] = 1; return true;
            case 61: Block[63] = 1; return true;
            case 63: Block[49] = 1; return true;
            case 64: Block[50] = 1; return true;
            case 65: Block[51] = 1; return true;
            case 66: Block[64] = 1; return true;
            case 67: Block[65] = 1; return true;
            case 68: Block[66] = 1; return true;
            case 86: Block[48] = (byte)(Block[48] != 0 ? 0 : 1); return true;
            case 97: Block[67] = 1; return true;
            case 98: Block[44] = 1; return true;
            case 99: Block[45] = 1; return true;
            case 100: Block[52] = 1; return true;
            case 101: Block[53] = 1; return true;
            case 102: Block[54] = 1; return true;
            case 104: Block[57] = 1; return true;
            case 105: Block[56] = 1; return true;
            case 106: Block[55] = 1; return true;
            case 107: Block[58] = 1; return true;
            case 108: Block[60] = 1; return true;
            case 111: Block[68] = 1; return true;
            case 179: Block[43] = 1; return true;
            case 180: Block[39] = 1; return true;
            case 181: Block[40] = 1; return true;
            case 182: Block[41] = 1; return true;
            case 183: Block[42] = 1; return true;
            case 198: Block[39] = 1; Block[43] = 1; return true;
            default:
                if (command is >= 49 and <= 58)
                {
                    // Commands 49 through 58 write a float directly: 52 gives 3 * 50 / 28800 ≈
                    // 0.0052 in Floats[2], with byte 36 flagged.
                    Floats[2] = (command - 49) * (50f / 28800f);
                    Block[36] = 1;
                    return true;
                }
                return false;
        }
    }

    // ---- binding structures ----
    [Serializable]
    public sealed class ChannelDef
    {
        public string Name = "";
        /// <summary>
        /// Byte offset into Block, from the block pointer minus ControlBlockVa.
        /// </summary>
        public int Offset;
        /// <summary>
        /// 0 is analog, 1 level-triggered discrete, and any other value edge-triggered discrete.
        /// </summary>
        public int Type;
        public int Initial;
        public int Min;
        public int Max;
        /// <summary>
        /// AccelShift scales Integrate's keyboard step; OutShift divides the scaled output in Frame
        /// and ValueFromFloat.
        /// </summary>
        public int AccelShift;
        public int OutShift;
    }
    private sealed class Discrete
    {
        public int Offset;               // current-tick byte
        /// <summary>
        /// Previous holds the chord state from the last evaluated tick, for edge detection.
        /// </summary>
        public bool Edge, Menu, Previous;
        public ChordKey[] Chord = Array.Empty<ChordKey>();
    }
    private sealed class Sink
    {
        /// <summary>
        /// Plus, Minus, Reset and Set are byte offsets of the partner channels, -1 when absent.
        /// </summary>
        public int Offset, AccelShift, Plus = -1, Minus = -1, Reset = -1, Set = -1;
        public bool Delta;               // a _delta channel keeps its velocity in Value
        /// <summary>
        /// Range is Max - Min and MinFixed is Min &lt;&lt; 16.
        /// </summary>
        public int Range, MinFixed, ResetValue, OutShift;
        public bool Touched;             // a channel already wrote this tick
        public int Velocity;             // per-tick velocity counter
        /// <summary>
        /// Reads and writes Value for a _delta sink, Velocity otherwise.
        /// </summary>
        public int Vel { get => Delta ? Value : Velocity; set { if (Delta) Value = value; else Velocity = value; } }
        public int Value;                // accumulator, starts at ResetValue
    }
    private sealed class Analog
    {
        /// <summary>
        /// Device -1 means keyboard-only and 1 means mouse; Sign is -1 for a '-' axis binding.
        /// </summary>
        public int Device = -1, Axis, Sign = 1;
        public Sink? Sink;
        public ChordKey[] Chord = Array.Empty<ChordKey>();
        public int Last;                 // mouse channels only
        public bool Menu;
    }
    /// <summary>
    /// Bit indexes KeyboardNames or a mouse button bit; Released requires the key to be up.
    /// </summary>
    private struct ChordKey { public int Device, Bit; public bool Released; }
}

/// <summary>
/// One command name and id of the input table file.
/// </summary>
[Serializable]
public sealed class InputCommandDef
{
    public string Name = "";
    public int Id;
}

/// <summary>
/// One key token and its value, widened from the DLL's 16-bit field.
/// </summary>
[Serializable]
public sealed class InputKeyTokenDef
{
    public string Token = "";
    public int Value;
}

/// <summary>
/// The table store's input tables: channels, commands, key tokens, keyboard
/// and mouse names, and the VK table.
/// </summary>
[Serializable]
public sealed class InputTableFile
{
    /// <summary>
    /// Get compares a stored file's Format with this and throws when they differ.
    /// </summary>
    public const int CurrentFormat = 1;
    public int Format = CurrentFormat;
    public List<InputSystem.ChannelDef> Channels = new();
    public List<InputCommandDef> Commands = new();
    public List<InputKeyTokenDef> KeyTokens = new();
    public string[] KeyboardNames = Array.Empty<string>();
    public string[] MouseAxes = Array.Empty<string>();
    public string[] MouseButtons = Array.Empty<string>();
    /// <summary>
    /// Stored as ints; ToSystem narrows them back to ushort.
    /// </summary>
    public int[] VirtualKeyCodes = new int[256];

    public static InputTableFile From(InputSystem s)
    {
        var f = new InputTableFile();
        f.Channels.AddRange(s.Channels);
        // Taken from CommandRecords rather than CommandIds, so repeated command names survive the
        // round trip.
        foreach (var (name, id) in s.CommandRecords)
            f.Commands.Add(new InputCommandDef { Name = name, Id = id });
        foreach (var (token, value) in s.KeyTokens)
            f.KeyTokens.Add(new InputKeyTokenDef { Token = token, Value = value });
        f.KeyboardNames = (string[])s.KeyboardNames.Clone();
        f.MouseAxes = (string[])s.MouseAxes.Clone();
        f.MouseButtons = (string[])s.MouseButtons.Clone();
        for (int i = 0; i < 256; i++) f.VirtualKeyCodes[i] = s.VirtualKeyCodes[i];
        return f;
    }

    public InputSystem ToSystem()
    {
        var s = new InputSystem();
        s.Channels.AddRange(Channels);
        foreach (var c in Commands)
            s.AddCommand(c.Name ?? "", c.Id);
        foreach (var k in KeyTokens)
            s.KeyTokens.Add((k.Token ?? "", k.Value));
        s.KeyboardNames = (string[])KeyboardNames.Clone();
        s.MouseAxes = (string[])MouseAxes.Clone();
        s.MouseButtons = (string[])MouseButtons.Clone();
        // An array shorter than 256 leaves the remaining entries 0, which KeyCode treats as no
        // translation.
        for (int i = 0; i < 256 && i < VirtualKeyCodes.Length; i++)
            s.VirtualKeyCodes[i] = (ushort)VirtualKeyCodes[i];
        // The file holds no CommandByCode, so the two fixed commands are reapplied here.
        s.FixedCommands();
        return s;
    }
}
