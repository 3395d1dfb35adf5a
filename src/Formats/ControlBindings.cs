using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// Maps game actions onto channels of inputw.map, rewrites that map from a ControlProfile, and
    /// edits the command-by-code table.
    /// </summary>
    public static class ControlBindings
    {
        /// <summary>
        /// One game action. A chord bound to it is written once for every entry in Channels, and a
        /// chord found on any of those channels is credited to it.
        /// </summary>
        public sealed class ControlAction
        {
            public readonly string Id, Group, Label;
            public readonly string[] Channels;

            public ControlAction(string id, string group, string label, params string[] channels)
            {
                Id = id; Group = group; Label = label; Channels = channels;
            }
        }

        // The GAME actions, independent of any hard-coded key. A preset supplies chords for
        // these; the runtime then picks the right key.
        public static readonly ControlAction[] Actions =
        {
            new ControlAction("throttle_up",     "Movement", "Throttle up",     "throttle_plus"),
            new ControlAction("throttle_down",   "Movement", "Throttle down",   "throttle_minus"),
            new ControlAction("turn_left",       "Movement", "Turn left",       "legs_pan_minus"),
            new ControlAction("turn_right",      "Movement", "Turn right",      "legs_pan_plus"),
            new ControlAction("jump",            "Jump jets", "Jump",           "jumpjet_enabled"),
            new ControlAction("jump_forward",    "Jump jets", "Jump forward",   "jumpjet_fire_forward", "jumpjet_enabled"),
            new ControlAction("jump_backward",   "Jump jets", "Jump backward",  "jumpjet_fire_backward", "jumpjet_enabled"),
            new ControlAction("jump_left",       "Jump jets", "Jump left",      "jumpjet_fire_left", "jumpjet_enabled"),
            new ControlAction("jump_right",      "Jump jets", "Jump right",     "jumpjet_fire_right", "jumpjet_enabled"),
            new ControlAction("torso_left",      "Torso", "Twist torso left",   "torso_pan_minus"),
            new ControlAction("torso_right",     "Torso", "Twist torso right",  "torso_pan_plus"),
            new ControlAction("torso_up",        "Torso", "Torso pitch up",     "torso_tilt_plus"),
            new ControlAction("torso_down",      "Torso", "Torso pitch down",   "torso_tilt_minus"),
            new ControlAction("centre",          "Torso", "Centre torso and view", "torso_tilt_reset", "pilot_tilt_reset", "torso_pan_reset", "pilot_pan_reset"),
            new ControlAction("fire",            "Weapons", "Fire",             "weapon_fire"),
            new ControlAction("next_weapon",     "Weapons", "Next weapon",      "weapon_cycle"),
            new ControlAction("fire_group",      "Weapons", "Fire selected group", "weapon_fire_group"),
            new ControlAction("fire_group_1",    "Weapons", "Fire group 1",     "weapon_fire_group_1"),
            new ControlAction("fire_group_2",    "Weapons", "Fire group 2",     "weapon_fire_group_2"),
            new ControlAction("fire_group_3",    "Weapons", "Fire group 3",     "weapon_fire_group_3"),
            new ControlAction("next_group",      "Weapons", "Next weapon group", "weapon_cycle_group"),
            new ControlAction("group_fire",      "Weapons", "Toggle group / chain fire", "toggle_group_fire"),
            new ControlAction("target_reticle",  "Targeting", "Target at reticle", "target_reticle"),
            new ControlAction("look_left",       "View", "Look left / orbit left",  "pilot_pan_minus",   "eyepoint_pan_minus"),
            new ControlAction("look_right",      "View", "Look right / orbit right", "pilot_pan_plus",    "eyepoint_pan_plus"),
            new ControlAction("look_up",         "View", "Look up / camera higher", "pilot_tilt_plus",   "track_height_plus"),
            new ControlAction("look_down",       "View", "Look down / camera lower", "pilot_tilt_minus", "track_height_minus"),
            new ControlAction("glance_left",     "View", "Glance left",          "glance_left",       "eyepoint_pan_minus"),
            new ControlAction("glance_right",    "View", "Glance right",         "glance_right",      "eyepoint_pan_plus"),
            new ControlAction("zoom_in",         "View", "Zoom in / camera closer", "zoom_factor_plus", "track_distance_minus"),
            new ControlAction("zoom_out",        "View", "Zoom out / camera farther", "zoom_factor_minus", "track_distance_plus"),
        };

        /// <summary>
        /// Returns null for an unknown id; BuildInputMap relies on that to drop ids it does not
        /// know.
        /// </summary>
        public static ControlAction Action(string id)
        {
            return Array.Find(Actions, a => a.Id == id);
        }

        // Channels that belong to a managed action. Only these are treated as player-owned: a chord
        // attached to some other channel was written by a user editing inputw.map, and a game update
        // must be able to leave it untouched.
        static HashSet<string> _managed;
        /// <summary>
        /// Built once on first use. Channel names are compared without regard to case.
        /// </summary>
        static HashSet<string> Managed
        {
            get { return _managed ?? (_managed = new HashSet<string>(Actions.SelectMany(a => a.Channels),
                StringComparer.OrdinalIgnoreCase)); }
        }

        // ----- chords -----

        public static string Token(char sign, string device, string key)
        {
            // Only the device is lower-cased; the key keeps its case. Token('+', "Keyboard", "w")
            // gives "+keyboard:w".
            return sign + device.ToLowerInvariant() + ":" + key;
        }

        // Canonical form: tokens sorted, so the same physical chord is always the same string.
        public static string Chord(IEnumerable<string> tokens)
        {
            // Duplicates are dropped before an ordinal sort, so {"+mouse:left", "+keyboard:w",
            // "+mouse:left"} gives "+keyboard:w +mouse:left". '+' sorts before '-', so held tokens
            // come before exclusions.
            return string.Join(" ", tokens.Distinct().OrderBy(t => t, StringComparer.Ordinal).ToArray());
        }

        public static string[] Tokens(string chord)
        {
            // An empty or all-space chord yields an empty array.
            return chord.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // ("+keyboard:x") -> ok. Device names are normalised to lower case, which is the form the
        // engine produces.
        public static bool ParseToken(string token, out char sign, out string device, out string key)
        {
            // The outputs are set before any early return, so on failure callers see '+' and
            // nulls.
            sign = '+';
            device = key = null;
            if (token.Length < 3 || (token[0] != '+' && token[0] != '-')) { return false; }
            int colon = token.IndexOf(':');
            // At least one device character must precede the colon and one key character follow
            // it: "+k:x" parses, "+:x" and "+k:" do not.
            if (colon < 2 || colon == token.Length - 1) { return false; }
            sign = token[0];
            device = token.Substring(1, colon - 1);
            key = token.Substring(colon + 1);
            return true;
        }

        // ----- the firmware map -----

        sealed class Block
        {
            /// <summary>
            /// Channel is the first word of the header. Chord stays null when the body is empty or
            /// any body line is not a sign, device, key line.
            /// </summary>
            public string Channel;
            public string Chord;
            public readonly List<string> Lines = new List<string>();
        }

        // `Channel {` opens, `}` closes, `+ keyboard w` lines collect. Kept line-oriented so the
        // file can be rewritten verbatim.
        static List<Block> Blocks(string[] lines)
        {
            var blocks = new List<Block>();
            Block current = null;
            foreach (string raw in lines)
            {
                // Text after '#' and surrounding whitespace are dropped here, so rebuilt blocks
                // carry their bindings without comments or original indentation.
                int hash = raw.IndexOf('#');
                string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
                if (line.Length == 0) { continue; }
                if (current == null)
                {
                    int brace = line.IndexOf('{');
                    // Anything after the brace on the header line is ignored.
                    string head = (brace >= 0 ? line.Substring(0, brace) : line).Trim().Split(' ', '\t')[0];
                    current = new Block { Channel = head };
                }
                else if (line[0] == '}')
                {
                    current.Chord = ChordOf(current.Lines);
                    blocks.Add(current);
                    current = null;
                }
                else
                {
                    current.Lines.Add(line);
                }
            }
            // A final block with no closing brace is still kept.
            if (current != null)
            {
                current.Chord = ChordOf(current.Lines);
                blocks.Add(current);
            }
            return blocks;
        }

        static string ChordOf(List<string> lines)
        {
            var tokens = new List<string>();
            foreach (string l in lines)
            {
                // Lines are trimmed and non-empty, so Substring(1) is safe. Words after the key
                // are ignored: "+ keyboard w" gives "+keyboard:w".
                string[] parts = l.Substring(1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if ((l[0] != '+' && l[0] != '-') || parts.Length < 2) { return null; }
                tokens.Add(Token(l[0], parts[0], parts[1]));
            }
            return tokens.Count > 0 ? Chord(tokens) : null;
        }

        // chord -> managed action, ignoring any chord shared only with unmanaged channels.
        static Dictionary<string, ControlAction> Owners(List<Block> blocks)
        {
            var channels = new Dictionary<string, HashSet<string>>();
            foreach (Block b in blocks)
            {
                // Only blocks on managed channels can make a chord owned.
                if (b.Chord == null || !Managed.Contains(b.Channel)) { continue; }
                HashSet<string> set;
                if (!channels.TryGetValue(b.Chord, out set)) { channels[b.Chord] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
                set.Add(b.Channel);
            }
            var owners = new Dictionary<string, ControlAction>();
            foreach (KeyValuePair<string, HashSet<string>> kv in channels)
            {
                // The action sharing the most channels wins; ties go to the first in Actions
                // order. A chord found only on eyepoint_pan_minus goes to look_left, not
                // glance_left; one only on jumpjet_enabled goes to jump.
                var owner = Actions.Where(a => kv.Value.Overlaps(a.Channels))
                    .OrderByDescending(a => a.Channels.Count(ch => kv.Value.Contains(ch))).FirstOrDefault();
                if (owner != null) { owners[kv.Key] = owner; }
            }
            return owners;
        }

        // What the shipped files say, per action. Used for Reset.
        public static Dictionary<string, List<string>> DefaultChords(string[] inputMap)
        {
            // Every action gets a list even when the map lacks it, so result[...] and
            // defaults[...] never miss.
            var result = Actions.ToDictionary(a => a.Id, a => new List<string>());
            if (inputMap == null) { return result; }
            var blocks = Blocks(inputMap);
            var owners = Owners(blocks);
            foreach (Block b in blocks)
            {
                ControlAction owner;
                // The centre chord sits on four channels but is listed once.
                if (b.Chord != null && owners.TryGetValue(b.Chord, out owner) && !result[owner.Id].Contains(b.Chord))
                {
                    result[owner.Id].Add(b.Chord);
                }
            }
            return result;
        }

        // ----- building the map a game launches with -----

        // Rewrite inputw.map so the managed actions obey `profile`, leaving every other line
        // exactly as it is. Returns the original lines when there is nothing to apply.
        public static string[] BuildInputMap(string[] inputMap, ControlProfile profile,
            string shiftName = "Shift", string controlName = "Control")
        {
            inputMap = inputMap ?? new string[0];
            // With no profile or no actions, the input array itself is returned.
            if (profile == null || profile.Actions.Count == 0) { return inputMap; }

            // Per action: the chords the player chose. Absent means "not customised".
            var custom = new Dictionary<string, List<string>>();
            foreach (ControlProfile.ActionBinding a in profile.Actions)
            {
                if (Action(a.Id) == null) { continue; }             // silently drop unknown ids
                // An empty list is kept: the action counts as customised to no binding, so its
                // shipped blocks are removed and nothing replaces them.
                custom[a.Id] = a.Chords.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            }
            if (custom.Count == 0) { return inputMap; }

            List<Block> blocks = Blocks(inputMap);
            var owners = Owners(blocks);

            // Effective chord set per managed action.
            var defaults = DefaultChords(inputMap);
            var eff = new Dictionary<string, List<string>>();
            foreach (ControlAction a in Actions)
            {
                List<string> c;
                // Uncustomised actions keep their shipped chords, and those still feed the
                // exclusion check through `all`.
                eff[a.Id] = custom.TryGetValue(a.Id, out c) ? c : defaults[a.Id];
            }
            var all = new List<string>();
            foreach (List<string> v in eff.Values) { all.AddRange(v); }

            // Output order: this header, then surviving blocks in their original order, then
            // customised actions in Actions order.
            var grabbed = new List<string> { "# Player bindings over the shipped inputw.map (OpenWarThink controls)" };
            foreach (Block b in blocks)
            {
                ControlAction owner;
                // A block is dropped only when it sits on a managed channel and its chord is owned
                // by an action the profile customises.
                if (b.Chord == null || !Managed.Contains(b.Channel) || !owners.TryGetValue(b.Chord, out owner) || !custom.ContainsKey(owner.Id))
                {
                    grabbed.Add(b.Channel + " {");
                    foreach (string l in b.Lines) { grabbed.Add("\t" + l); }
                    grabbed.Add("}");
                    continue;
                }
                // Rewritten below, from the effective chord set.
            }

            foreach (ControlAction action in Actions)
            {
                if (!custom.ContainsKey(action.Id)) { continue; }
                foreach (string chord in eff[action.Id])
                {
                    // Each chord is written once per channel, so centre with one chord produces
                    // four blocks.
                    List<string> tokens = WithExclusions(chord, all, shiftName, controlName);
                    foreach (string channel in action.Channels)
                    {
                        grabbed.Add(channel + " {");
                        foreach (string t in tokens)
                        {
                            char sign;
                            string device, key;
                            // Tokens that fail to parse are skipped; if none parse, the block is
                            // still written empty.
                            if (ParseToken(t, out sign, out device, out key))
                            {
                                // Written as "\t+ keyboard\tw", which ChordOf reads back as
                                // "+keyboard:w".
                                grabbed.Add("\t" + sign + " " + device + "\t" + key);
                            }
                        }
                        grabbed.Add("}");
                    }
                }
            }
            return grabbed.ToArray();
        }

        // Same-device modifier subset rule: a chord that is a superset of another chord on the same
        // device would otherwise fire both (C fires on Alt+C too). We add the complement of the
        // modifier to the shorter chord.
        static List<string> WithExclusions(string chord, List<string> all, string shiftName, string controlName)
        {
            // Example: `all` holds "+keyboard:c" and "+keyboard:Shift +keyboard:c". For
            // "+keyboard:c" the held keys match and the other chord carries Shift, so
            // "-keyboard:Shift" is appended and C no longer fires on Shift+C. Only the shift and
            // control names are considered.
            var tokens = Tokens(chord).ToList();
            string shift = Token('+', "keyboard", shiftName), ctrl = Token('+', "keyboard", controlName);
            HashSet<string> keys = Keys(tokens, shift, ctrl);
            foreach (string mod in new[] { shift, ctrl })
            {
                string name = mod.Substring(mod.IndexOf(':') + 1);
                // Skipped when the chord already names the modifier's key, with either sign and on
                // any device. The chord itself never matches, since it lacks the modifier.
                if (tokens.Any(t => t.EndsWith(":" + name, StringComparison.Ordinal))) { continue; }
                foreach (string c in all)
                {
                    string[] ct = Tokens(c);
                    if (ct.Contains(mod) && Keys(ct, shift, ctrl).SetEquals(keys))
                    {
                        // Appended after the sorted tokens, not re-sorted.
                        tokens.Add("-" + mod.Substring(1));
                        // At most one exclusion per modifier.
                        break;
                    }
                }
            }
            return tokens;
        }

        static HashSet<string> Keys(IEnumerable<string> tokens, string shift, string control)
        {
            // Held tokens of every device except the two modifiers. Exclusion tokens are ignored,
            // so chords differing only in exclusions compare equal.
            return new HashSet<string>(tokens.Where(t => t[0] == '+' && t != shift && t != control));
        }

        // ----- command channel (CL_Key) -----
        // Every command is shown under the name its id is known by.

        public static string CommandText(string name)
        {
            // Acronyms match case-sensitively. "STARMATE_ATTACK_TARGET" becomes "Starmate attack
            // target", then "Lancemate attack target".
            var words = name.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => Acronyms.Contains(w) ? w : w.Substring(0, 1) + w.Substring(1).ToLowerInvariant())
                .ToList();
            for (int i = 1; i < words.Count; i++)
            {
                // Only the first word keeps a capital; acronyms stay upper case anywhere.
                if (!Acronyms.Contains(words[i])) { words[i] = words[i].ToLowerInvariant(); }
            }
            // The replacements match only the capitalised form, so they apply only when the word
            // leads the name.
            return string.Join(" ", words.ToArray()).Replace("Starmate", "Lancemate").Replace("Aerotechstrike", "Aerospace strike");
        }

        static readonly string[] Acronyms = { "MASC", "HUD", "MFD", "MFDS", "AMS", "HTAL", "A", "B", "C", "D", "E", "F" };

        // Synthesised categories. These only group; they have no handler of their own.
        public static string CommandGroup(string name)
        {
            // Checks run in order and the first match wins: a STARMATE name containing TARGET is
            // still a lance command.
            if (name.StartsWith("STARMATE") || name.StartsWith("AEROTECH")) { return "Lance commands"; }
            if (name.StartsWith("THROTTLE") || name.Contains("REVERSE") || name.Contains("FEET")) { return "Movement commands"; }
            if (name.Contains("TARGET") || name.Contains("NAVPOINT")) { return "Targeting commands"; }
            if (name.Contains("WEAPON") || name.Contains("FIRE") || name.Contains("AMMO") || name.Contains("AMS")) { return "Weapon commands"; }
            if (name.Contains("MFD") || name.Contains("RADAR") || name.Contains("DISPLAY") || name.Contains("HUD") ||
                name.Contains("VIEW") || name.Contains("COCKPIT") || name.Contains("COMPASS") || name.Contains("INFRARED") ||
                name.Contains("HTAL") || name.Contains("OBJECTIVES") || name.Contains("WEAPONS")) { return "Cockpit and display commands"; }
            return "Mech and game commands";
        }

        // Unique command names from GameKeys.map, in first-encounter order.
        public static List<string> CommandNames(string[] gameKeys)
        {
            var names = new List<string>();
            if (gameKeys == null) { return names; }
            foreach (string raw in gameKeys)
            {
                int hash = raw.IndexOf('#');
                string[] parts = (hash >= 0 ? raw.Substring(0, hash) : raw).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than two fields are ignored. A later spelling differing only in
                // case is dropped.
                if (parts.Length >= 2 && !names.Contains(parts[0], StringComparer.OrdinalIgnoreCase)) { names.Add(parts[0]); }
            }
            return names;
        }

        // Key codes (alternates included) this command answers to.
        public static List<int> CommandCodes(InputSystem s, string name)
        {
            var codes = new List<int>();
            int id;
            if (!s.CommandIds.TryGetValue(name, out id)) { return codes; }
            // Code 0 is skipped because 0 marks a code with no command.
            for (int c = 1; c < s.CommandByCode.Length; c++)
            {
                if (s.CommandByCode[c] == id) { codes.Add(c); }
            }
            return codes;
        }

        // Apply the profile's command table in place. Replacing rather than appending also frees
        // the key the command used to answer to.
        public static void ApplyCommands(InputSystem s, ControlProfile profile)
        {
            if (profile == null) { return; }
            foreach (ControlProfile.CommandBinding b in profile.Commands)
            {
                int id;
                // Ids must fit in a byte and be non-zero, since 0 means unassigned.
                if (!s.CommandIds.TryGetValue(b.Name, out id) || id <= 0 || id > 255) { continue; }
                for (int i = 0; i < s.CommandByCode.Length; i++)
                {
                    // Every code mapped to this command is cleared before the new codes are set.
                    if (s.CommandByCode[i] == id) { s.CommandByCode[i] = 0; }
                }
                foreach (int code in b.Codes)
                {
                    // Codes outside 1..Length-1 are ignored. When two bindings share a code, the
                    // later binding in the list keeps it.
                    if (code > 0 && code < s.CommandByCode.Length) { s.CommandByCode[code] = (byte)id; }
                }
            }
        }
    }
}
