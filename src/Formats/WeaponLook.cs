/*
 * Reads a mod's weapon-look JSON into plain data objects, collecting problems as warnings instead
 * of failing on them. Parse requires the top-level value to be an object and throws otherwise. It
 * then builds a Reader that shares the look's Warnings list and the source file's folder, and
 * fills Shot, Muzzle, Impact and Laser, leaving each null when its key is absent or not an object.
 * Each Reader helper falls back to a default when a value has the wrong type, clamps numbers that
 * are out of range, and reports unknown keys. Keys and Paths give the order in which look files
 * are tried for a weapon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MW2.Formats
{
    /// <summary>A mod's weapon look: how one weapon's shots, muzzle flashes, impacts and lasers look.
    /// Read from `effects/weapons/&lt;name&gt;.json`.
    ///
    /// Everything here is data and decoding - no Unity object. Unity assets come later, through
    /// `PrefabLook` (an asset bundle next to the file) or `Texture` (a picture in the mod folder).</summary>
    public sealed class WeaponLook
    {
        /// <summary>The folder the weapon look files are read from.</summary>
        public const string Folder = "effects/weapons";

        /// <summary>The names tried for `name`, most to least specific: the name itself, the file for
        /// the weapon's kind (`large-laser`, `gauss` ...), then the kind's general file (`laser`),
        /// or `other`. Empty names and repeats (ignoring case) are left out.</summary>
        public static List<string> Keys(string name, int projectileType)
        {
            // A null name becomes empty, so the length check below drops it. Upper-casing it makes
            // the case-sensitive Contains tests match any letter case.
            name = name ?? "";
            string n = name.ToUpperInvariant();
            string specific, general;
            // For example, "ER Large Laser" with type 0 gives the keys ["ER Large Laser",
            // "large-laser", "laser"].
            switch (projectileType)
            {
                case 0:
                case 1:
                case 2:
                    string size = projectileType == 0 ? "large"
                        : projectileType == 1 ? "medium" : "small";
                    // "PLAS" anywhere in the name picks the pulse file, so "ML PLAS" with type 1
                    // gives "medium-pulse-laser".
                    specific = size + (n.Contains("PLAS") ? "-pulse-laser" : "-laser");
                    general = "laser";
                    break;
                case 3:
                case 4:
                    // The first match wins, so the order matters: "SSRM" also contains "SRM" and
                    // has to be tested first, and a name that matches none of the tests falls
                    // through to "lrm".
                    specific = n.Contains("NUKE") ? "nuke"
                        : n.Contains("INF") ? "inferno-srm" : n.Contains("SSRM") ? "streak-srm"
                        : n.Contains("SRM") ? "srm" : "lrm";
                    general = "missile";
                    break;
                case 5:
                    // The first match wins here too, and a name that matches none of the tests
                    // becomes a plain "autocannon".
                    specific = n.Contains("MGUN") ? "machine-gun"
                        : n.Contains("AMS") ? "ams" : n.Contains("LBAC") ? "lb-autocannon"
                        : n.Contains("UAC") ? "ultra-autocannon" : "autocannon";
                    general = "ballistic";
                    break;
                case 6:
                    // When specific and general are the same, the duplicate check below keeps only
                    // one of them.
                    specific = general = "ppc";
                    break;
                case 7:
                    specific = "gauss"; general = "ballistic";
                    break;
                case 8:
                    specific = general = "flamer";
                    break;
                case 9:
                    specific = "torpedo"; general = "missile";
                    break;
                case 10:
                    specific = "arrow-iv"; general = "missile";
                    break;
                case 12:
                    specific = "narc"; general = "missile";
                    break;
                // Type 11, negative types and any other unlisted value all use "other".
                default:
                    specific = general = "other";
                    break;
            }
            // Keeps the first spelling of each key and preserves the order. "Gauss" with type 7
            // gives ["Gauss", "ballistic"], because "gauss" repeats "Gauss" when case is ignored.
            List<string> keys = new List<string>();
            string[] all = new[] { name, specific, general };
            foreach (string k in all)
            {
                if (k.Length > 0 && !keys.Exists(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase)))
                    keys.Add(k);
            }
            return keys;
        }

        /// <summary>The file names tried for `name`, most to least specific (`effects/weapons/*.json`).</summary>
        public static List<string> Paths(string name, int projectileType)
        {
            // Builds the paths from a literal folder string that has the same value as Folder.
            return Keys(name, projectileType).ConvertAll(k => "effects/weapons/" + k + ".json");
        }

        /// <summary>One colour: "#rgb", "#rrggbb" or "#rrggbbaa", or [r, g, b] or [r, g, b, a] with
        /// each from 0 to 1, alpha optional and 1 otherwise. False when `v` is not a colour.</summary>
        public static bool TryColor(object v, out Rgba c)
        {
            // Set to opaque white before any check, so a failed parse still leaves a defined value
            // in `c`.
            c = new Rgba(1f, 1f, 1f, 1f);
            if (v is string s)
            {
                s = s.Trim();
                if (!s.StartsWith("#")) return false;
                s = s.Substring(1);
                // Doubles each digit of the short form, so "#f80" becomes "ff8800".
                if (s.Length == 3) s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
                if (s.Length != 6 && s.Length != 8) return false;
                // Eight hex digits fit exactly in a uint. Any character that is not a hex digit
                // makes the parse fail.
                if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
                    return false;
                // Six digits are shifted up one byte and given full alpha: "ff8800" becomes
                // 0xFF8800FF, which yields R 1, G 136/255 (about 0.533), B 0 and A 1.
                if (s.Length == 6) rgba = (rgba << 8) | 0xFFu;
                c = new Rgba(((rgba >> 24) & 0xFF) / 255f, ((rgba >> 16) & 0xFF) / 255f,
                             ((rgba >> 8) & 0xFF) / 255f, (rgba & 0xFF) / 255f);
                return true;
            }
            // Every element must be a double from 0 to 1. A single wrong type or an out-of-range
            // entry rejects the whole list.
            if (v is List<object> a && (a.Count == 3 || a.Count == 4)
                && a.TrueForAll(o => o is double d && d >= 0d && d <= 1d))
            {
                // Starts at 1, so a three-element list keeps alpha at 1.
                float[] f = { 1, 1, 1, 1 };
                for (int i = 0; i < a.Count; i++) f[i] = (float)(double)a[i];
                c = new Rgba(f[0], f[1], f[2], f[3]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Reader appends to this same list; each entry reads "where: what", or only "what" for
        /// top-level keys.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// The path given to Parse. Its folder is the base for texture and bundle paths, and when
        /// it is null nothing is checked on disk.
        /// </summary>
        public string Source;
        public ShotLook Shot;
        public LaserLook Laser;
        public FlashLook Muzzle;
        public FlashLook Impact;

        /// <summary>A colour with alpha.</summary>
        public struct Rgba
        {
            public float R, G, B, A;
            public Rgba(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

            public override string ToString()
            {
                // Uses the invariant culture, so the decimal separator is always '.', with up to
                // three decimals per channel.
                return string.Format(CultureInfo.InvariantCulture,
                    "({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", R, G, B, A);
            }
        }

        /// <summary>The shot's streak of light, the light it throws and its own prefab. All optional.</summary>
        public sealed class ShotLook
        {
            public bool HideOriginal;
            public BeamLook Beam;
            public LightLook Light;
            public PrefabLook Prefab;
        }

        /// <summary>The flash on the firing mech or the bloom at the impact.</summary>
        public sealed class FlashLook
        {
            public bool HideOriginal;
            public SpriteLook Flash;
            public LightLook Light;
            public SparksLook Sparks;
            public PrefabLook Prefab;
        }

        /// <summary>The streak of a shot: a `color` box with a narrower `coreColor` box down its
        /// middle (`coreWidth` as a fraction of `width`), `length` long.</summary>
        public sealed class BeamLook
        {
            public string Texture;
            /// <summary>
            /// These starting values are the fallbacks Reader.Beam passes in, so they apply when a
            /// key is absent, has the wrong type, or holds an invalid colour. The same holds for
            /// the other look classes below.
            /// </summary>
            public float Length = 6f;
            public float Width = 0.6f;
            public Rgba Color = new Rgba(1f, 0.2f, 0.1f, 0.8f);
            public float CoreWidth = 0.3f;
            public Rgba CoreColor = new Rgba(1f, 1f, 1f, 1f);
        }

        /// <summary>A light that lives for `time` seconds.</summary>
        public sealed class LightLook
        {
            public Rgba Color = new Rgba(1f, 0.3f, 0.2f, 1f);
            public float Range = 12f;
            public float Intensity = 1.5f;
            public float Time = 0.12f == 0f ? 0f : 0.15f;
        }

        /// <summary>A picture shown for a moment: `size` across, growing by `grow` over its `time`.</summary>
        public sealed class SpriteLook
        {
            public string Texture;
            public float Size = 1.5f;
            public float Grow = 1.5f;
            public Rgba Color = new Rgba(1f, 0.6f, 0.4f, 1f);
            public float Time = 0.12f;
        }

        /// <summary>Flung sparks for a moment.</summary>
        public sealed class SparksLook
        {
            public string Texture;
            public int Count = 20;
            public float Speed = 8f;
            public float Size = 0.12f;
            public float Life = 0.45f;
            public float Spread = 60f;
            public float Gravity = 1f;
            public Rgba Color = new Rgba(1f, 0.8f, 0.5f, 1f);
            public Rgba EndColor = new Rgba(1f, 0.2f, 0f, 0f);
        }

        /// <summary>A drawn laser beam: drawn along the shot, or fired at once (`reach`: `shot` or
        /// `instant`). Without `coreColor` the core is `color` mixed `coreMix` of the way to white.</summary>
        public sealed class LaserLook
        {
            public const string ReachShot = "shot";
            public const string ReachInstant = "instant";

            public string Reach = ReachShot;       // or ReachInstant
            public bool HideShot = true;           // false: the shot bolt is drawn as well
            public float Width = 0.15f;            // metres
            public float Room = 40f;               // metres
            public Rgba Color = new Rgba(0.25f, 0.95f, 0.3f, 1f);
            public Rgba? CoreColor;                // null: color mixed `coreMix` of the way to white
            public float CoreMix = 0.7f;
            public float Halo = 2.5f;
            public float Glow = 4f;
            public float HaloGlow = 1.8f;
            public int Strands = 2;                // 1 to 4
            public float StrandDifference = 0f;    // 0 to 1
            public float Waver = 2f;
            public int Roughness = 3;              // 1 to 6
            public float Frequency = 10f;
            public float Ripple = 25f;
            public float Speed = 4f;
            public float Edge = 0.05f;
            public float Appear = 0.015f;          // seconds
            public float Duration = 0.18f;         // seconds a pulse is drawn for
            public float Thin = 1f;
            public float BreakUp = 1f;
            public float Dim = 0f;
            public int Pulses = 1;                 // 1 to 8
            public float PulseTime = -1f;          // `duration` when absent
            public float Interval = 0.085f;        // seconds from one pulse's start to the next's
            public float NearFrom = 1f;            // metres
            public float NearTo = 5f;
            public BeamLights Lights;              // the lights along the laser, or null

            /// <summary>The core colour: `CoreColor`, else `Color` mixed `CoreMix` of the way to white.</summary>
            public Rgba Core
            {
                get
                {
                    // With the defaults (0.25, 0.95, 0.3) and a mix of 0.7, the core is (0.775,
                    // 0.985, 0.79). Alpha is always 1, whatever Color's alpha is.
                    return CoreColor ?? new Rgba(Color.R + (1f - Color.R) * CoreMix,
                        Color.G + (1f - Color.G) * CoreMix, Color.B + (1f - Color.B) * CoreMix, 1f);
                }
            }

            /// <summary>Seconds one pulse is drawn for.</summary>
            public float FlashTime
            {
                // PulseTime is used only for bursts: with Pulses 3 and PulseTime 0.1 each pulse
                // lasts 0.1 s, but with Pulses 1 it lasts Duration (0.18 s) even if a pulse
                // duration was read.
                get { return Pulses > 1 && PulseTime >= 0f ? PulseTime : Duration; }
            }
        }

        /// <summary>Optional point lights along a laser (`laser.lights`): up to `max` lights,
        /// `spacing` apart.</summary>
        public sealed class BeamLights
        {
            public Rgba? Color;                    // null: the beam's
            public float Intensity = 1.5f;
            public float Range = 20f;
            public int Max = 4;
            /// <summary>
            /// Stays -1 unless the file gives `spacing`. When the given spacing is invalid,
            /// Reader.Laser falls back to twice Range.
            /// </summary>
            public float Spacing = -1f;
        }

        /// <summary>A prefab looked up in an asset bundle next to the JSON file - how a creator
        /// brings their own effect or mesh. `stretch`, `reach`, `flicker` and `hold` are a shot's only.</summary>
        public sealed class PrefabLook
        {
            /// <summary>The bundle's platform endings, tried when the bundle file itself is absent.</summary>
            public static readonly string[] Endings = { ".windows", ".mac", ".linux" };

            public string Bundle;
            public string Asset;
            public bool Stretch;
            public bool Instant;                   // `reach` is "instant"
            public float Flicker;                  // 0 to 1
            public float Hold;                     // seconds
            public float Life = -1f;               // seconds; -1 none
            public float Scale = 1f;
        }

        internal sealed class Reader
        {
            /// <summary>
            /// The look's own Warnings list, so every warning lands on the WeaponLook being read.
            /// </summary>
            readonly List<string> _warnings;
            /// <summary>
            /// When this is null, Texture and Prefab return paths relative to the JSON file and
            /// never touch the disk.
            /// </summary>
            readonly string _dir;      // the descriptor's folder, for the relative `texture` paths
            public Reader(List<string> warnings, string dir) { _warnings = warnings; _dir = dir; }

            void Warn(string where, string what)
            {
                _warnings.Add((where.Length > 0 ? where + ": " : "") + what);
            }

            /// <summary>Warns about each name in `o` that is not one of `names`.</summary>
            public void Known(Dictionary<string, object> o, string where, params string[] names)
            {
                // Key names are compared ignoring case. "comment" is accepted but left out of the
                // list shown in the warning.
                foreach (string key in o.Keys)
                {
                    if (Array.FindIndex(names, n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase)) < 0)
                        Warn(where, "unknown name \"" + key + "\" (known: "
                            + string.Join(", ", Array.FindAll(names, n => n != "comment")) + ")");
                }
            }

            public Dictionary<string, object> Object(Dictionary<string, object> o, string key, string where)
            {
                // An absent or null value returns null without a warning. A value of the wrong
                // type warns first, and in both cases the caller skips that section.
                if (!o.TryGetValue(key, out object v) || v == null) return null;
                if (v is Dictionary<string, object> d) return d;
                Warn(where, "expected { ... }");
                return null;
            }

            public bool Flag(Dictionary<string, object> o, string key, string where, bool fallback)
            {
                if (!o.TryGetValue(key, out object v) || v == null) return fallback;
                // Only a JSON boolean is accepted; a string such as "true" warns and keeps the
                // fallback.
                if (v is bool b) return b;
                Warn(where + "." + key, "expected true or false");
                return fallback;
            }

            public float Number(Dictionary<string, object> o, string key, string where,
                                float fallback, float min, float max)
            {
                if (!o.TryGetValue(key, out object v) || v == null) return fallback;
                // Only a double counts as a number.
                if (!(v is double dv)) { Warn(where + "." + key, "expected a number"); return fallback; }
                // Out-of-range values are clamped, not rejected: 1.5 with the range 0..1 warns
                // "1.5 is outside 0..1, using 1" and returns 1.
                if (dv < min || dv > max)
                {
                    Warn(where + "." + key, string.Format(CultureInfo.InvariantCulture,
                        "{0} is outside {1:0.####}..{2:0.####}, using {3:0.####}", dv, min, max,
                        Math.Max(min, Math.Min(max, dv))));
                    dv = Math.Max(min, Math.Min(max, dv));
                }
                return (float)dv;
            }

            public Rgba Color(Dictionary<string, object> o, string key, string where, Rgba fallback)
            {
                if (!o.TryGetValue(key, out object v) || v == null) return fallback;
                // An invalid colour keeps the whole fallback; no channel is taken from the bad
                // value.
                if (TryColor(v, out Rgba c)) return c;
                Warn(where + "." + key, "expected a colour: \"#rrggbb\", \"#rrggbbaa\" "
                    + "or [r, g, b, a] from 0 to 1");
                return fallback;
            }

            /// A file named relative to the JSON file's folder. A rooted path is refused, and so is
            /// one that goes up a folder unless it stays inside the mod's effects folder.
            string Relative(Dictionary<string, object> o, string key, string where)
            {
                if (!o.TryGetValue(key, out object vv) || vv == null) return null;
                string raw = vv as string;
                if (raw == null || raw.Length == 0) { Warn(where + "." + key, "expected a file name"); return null; }
                // Backslashes are turned into forward slashes first, so the checks below see one
                // separator.
                string rel = raw.Replace('\\', '/');
                // Only an exact ".." segment counts as going up; a name such as "a..b" does not.
                bool reaches = Array.IndexOf(rel.Split('/'), "..") >= 0;
                // A leading '/' or any ':' (as in a drive letter) rejects the path. A path that
                // goes up is accepted only when InsideEffects agrees.
                if (rel.StartsWith("/") || rel.Contains(":") || (reaches && !InsideEffects(rel)))
                {
                    Warn(where + "." + key, "\"" + raw
                        + "\" must be a file next to the JSON file, in a folder below it, or elsewhere in the mod's effects folder");
                    return null;
                }
                // Returns the normalised relative path; Texture and Prefab join it to the folder.
                return rel;
            }

            public string Texture(Dictionary<string, object> o, string key, string where)
            {
                string rel = Relative(o, key, where);
                if (rel == null) return null;
                // What this returns depends on the source: without a folder it is the relative
                // path, unchecked, and with one it is the full joined path.
                if (_dir == null) return rel;
                string path = Path.Combine(_dir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path)) { Warn(where + "." + key, "no file " + rel + " next to the JSON file"); return null; }
                // The extension is lower-cased, so ".PNG" passes. It is checked after the
                // existence test, so a missing file reports its absence first.
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
                    { Warn(where + "." + key, rel + ": only .png and .jpg pictures are read"); return null; }
                return path;
            }

            /// Whether `rel`, taken from the JSON file's folder, stays inside the nearest enclosing
            /// `effects` folder.
            bool InsideEffects(string rel)
            {
                // Without a folder there is nothing to anchor the check to, so any path that goes
                // up is refused.
                if (_dir == null) return false;
                string root = _dir;
                // Walks up parent folders until one is named "effects" in any case. If none is
                // found, root ends empty or null and the path is refused.
                while (!string.IsNullOrEmpty(root) && !string.Equals(Path.GetFileName(root), "effects",
                        StringComparison.OrdinalIgnoreCase))
                    root = Path.GetDirectoryName(root);
                if (string.IsNullOrEmpty(root)) return false;
                // With _dir "mods/x/effects/weapons", the path "../shared/a.png" resolves inside
                // effects and passes, while "../../a.png" resolves to mods/x and fails.
                string full = Path.GetFullPath(Path.Combine(_dir, rel.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator stops a sibling folder such as "effects2" from passing
                // the prefix test.
                string bound = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                return full.StartsWith(bound, StringComparison.OrdinalIgnoreCase);
            }

            public PrefabLook Prefab(Dictionary<string, object> o, string where, bool shot)
            {
                // For muzzle and impact prefabs the shot-only keys are reported as unknown, and
                // they are never read.
                if (shot)
                    Known(o, where, "bundle", "asset", "life", "scale", "stretch", "reach", "flicker", "hold", "comment");
                else
                    Known(o, where, "bundle", "asset", "life", "scale", "comment");
                // Tested separately because Relative returns null without a warning when the key
                // is absent.
                if (!o.ContainsKey("bundle")) { Warn(where, "\"bundle\" is missing (the asset bundle file next to the JSON file)"); return null; }
                string bundle = Relative(o, "bundle", where);
                if (bundle == null) return null;
                // The asset must be a non-empty string; any other value drops the whole prefab.
                if (!o.TryGetValue("asset", out object a) || !(a is string asset) || asset.Length == 0)
                    { Warn(where + ".asset", "expected the prefab's name in the bundle"); return null; }
                PrefabLook p = new PrefabLook { Asset = asset, Bundle = bundle };
                if (_dir != null)
                {
                    // The bundle file itself, or one with a platform ending, must be there.
                    p.Bundle = Path.Combine(_dir, bundle.Replace('/', Path.DirectorySeparatorChar));
                    // A bundle "fx" is accepted if fx, fx.windows, fx.mac or fx.linux exists.
                    // Bundle keeps the base path without the ending.
                    if (!File.Exists(p.Bundle) && !Array.Exists(PrefabLook.Endings, e => File.Exists(p.Bundle + e)))
                        { Warn(where + ".bundle", "no file " + bundle + " (or " + bundle + ".windows, .mac, .linux) next to the JSON file"); return null; }
                }
                // The range starts at -1, so the default of -1 survives clamping.
                p.Life = Number(o, "life", where, p.Life, -1f, 30f);
                p.Scale = Number(o, "scale", where, p.Scale, 0.01f, 100f);
                if (shot)
                {
                    p.Stretch = Flag(o, "stretch", where, false);
                    p.Flicker = Number(o, "flicker", where, 0f, 0f, 1f);
                    p.Hold = Number(o, "hold", where, 0f, 0f, 5f);
                    // A non-string reach becomes null in the `as` casts, so it warns and leaves
                    // Instant false.
                    if (o.TryGetValue("reach", out object r) && r != null)
                    {
                        if (string.Equals(r as string, LaserLook.ReachInstant, StringComparison.OrdinalIgnoreCase))
                            p.Instant = true;
                        else if (!string.Equals(r as string, LaserLook.ReachShot, StringComparison.OrdinalIgnoreCase))
                            Warn(where + ".reach", "expected \"" + LaserLook.ReachShot + "\" or \"" + LaserLook.ReachInstant + "\", using \"" + LaserLook.ReachShot + "\"");
                    }
                }
                return p;
            }
            public BeamLook Beam(Dictionary<string, object> o, string where)
            {
                Known(o, where, "length", "width", "color", "coreWidth", "coreColor", "texture", "comment");
                BeamLook b = new BeamLook();
                // Each Number call uses the fresh object's default as its fallback, so a bad value
                // leaves only that one setting at its default.
                b.Length = Number(o, "length", where, b.Length, 0f, 1000f);
                b.Width = Number(o, "width", where, b.Width, 0f, 50f);
                b.Color = Color(o, "color", where, b.Color);
                b.CoreWidth = Number(o, "coreWidth", where, b.CoreWidth, 0f, 1f);
                b.CoreColor = Color(o, "coreColor", where, b.CoreColor);
                // Null when the key is absent or the file is refused.
                b.Texture = Texture(o, "texture", where);
                return b;
            }

            public LightLook Light(Dictionary<string, object> o, string where)
            {
                Known(o, where, "color", "range", "intensity", "time", "comment");
                LightLook l = new LightLook();
                l.Color = Color(o, "color", where, l.Color);
                l.Range = Number(o, "range", where, l.Range, 0f, 500f);
                l.Intensity = Number(o, "intensity", where, l.Intensity, 0f, 20f);
                l.Time = Number(o, "time", where, l.Time, 0f, 30f);
                return l;
            }

            public int Int(Dictionary<string, object> o, string key, string where,
                           int fallback, int min, int max)
            {
                if (!o.TryGetValue(key, out object v) || v == null) return fallback;
                // Rejects non-whole values with a 1e-9 tolerance: 2.5 warns and keeps the
                // fallback.
                if (!(v is double dv) || Math.Abs(dv - Math.Round(dv)) > 1e-9)
                    { Warn(where + "." + key, "expected a whole number"); return fallback; }
                // Number reads the same key again to clamp it, so 6 for strands with range 1..4
                // warns and gives 4.
                return (int)Math.Round(Number(o, key, where, fallback, min, max));
            }

            public LaserLook Laser(Dictionary<string, object> o, string w)
            {
                Known(o, w, "reach", "hideShot", "width", "room", "color", "coreColor", "coreMix",
                    "halo", "glow", "haloGlow", "strands", "strandDifference", "waver", "roughness",
                    "frequency", "ripple", "speed", "edge", "appear", "duration", "thin", "breakUp",
                    "dim", "pulses", "nearFade", "lights", "comment");
                LaserLook l = new LaserLook();
                // Matched ignoring case but stored as the canonical constant, so later comparisons
                // can be exact.
                if (o.TryGetValue("reach", out object r) && r != null)
                {
                    string rv = r as string;
                    if (string.Equals(rv, LaserLook.ReachShot, StringComparison.OrdinalIgnoreCase))
                        l.Reach = LaserLook.ReachShot;
                    else if (string.Equals(rv, LaserLook.ReachInstant, StringComparison.OrdinalIgnoreCase))
                        l.Reach = LaserLook.ReachInstant;
                    else
                        Warn(w + ".reach", "expected \"" + LaserLook.ReachShot + "\" or \"" + LaserLook.ReachInstant + "\", using \"" + LaserLook.ReachShot + "\"");
                }
                l.HideShot = Flag(o, "hideShot", w, l.HideShot);
                l.Width = Number(o, "width", w, l.Width, 0.005f, 5f);
                l.Room = Number(o, "room", w, l.Room, 4f, 200f);
                l.Color = Color(o, "color", w, l.Color);
                // CoreColor stays null unless the key is present, leaving Core to derive from
                // color. An invalid value falls back to Core as it is at this point: computed with
                // the default CoreMix, because coreMix is read after this, and then stored as an
                // explicit CoreColor.
                if (o.TryGetValue("coreColor", out object cc) && cc != null)
                    l.CoreColor = Color(o, "coreColor", w, l.Core);
                l.CoreMix = Number(o, "coreMix", w, l.CoreMix, 0f, 1f);
                l.Halo = Number(o, "halo", w, l.Halo, 0f, 20f);
                l.Glow = Number(o, "glow", w, l.Glow, 0f, 20f);
                l.HaloGlow = Number(o, "haloGlow", w, l.HaloGlow, 0f, 20f);
                l.Strands = Int(o, "strands", w, l.Strands, 1, 4);
                l.StrandDifference = Number(o, "strandDifference", w, l.StrandDifference, 0f, 1f);
                l.Waver = Number(o, "waver", w, l.Waver, 0f, 10f);
                l.Roughness = Int(o, "roughness", w, l.Roughness, 1, 6);
                l.Frequency = Number(o, "frequency", w, l.Frequency, 0.1f, 50f);
                l.Ripple = Number(o, "ripple", w, l.Ripple, 1f, 500f);
                l.Speed = Number(o, "speed", w, l.Speed, 0f, 50f);
                l.Edge = Number(o, "edge", w, l.Edge, 0f, 0.5f);
                l.Appear = Number(o, "appear", w, l.Appear, 0f, 2f);
                l.Duration = Number(o, "duration", w, l.Duration, 0.01f, 5f);
                l.Thin = Number(o, "thin", w, l.Thin, 0f, 1f);
                l.BreakUp = Number(o, "breakUp", w, l.BreakUp, 0f, 5f);
                l.Dim = Number(o, "dim", w, l.Dim, 0f, 1f);

                // Burst: several pulses of the one beam, one after another.
                Dictionary<string, object> pulses = Object(o, "pulses", w + ".pulses");
                if (pulses != null)
                {
                    string pw = w + ".pulses";
                    Known(pulses, pw, "count", "duration", "interval", "comment");
                    l.Pulses = Int(pulses, "count", pw, l.Pulses, 1, 8);
                    // PulseTime is set only when the key is present. A bad value falls back to the
                    // laser's Duration, which has already been read above.
                    if (pulses.ContainsKey("duration"))
                        l.PulseTime = Number(pulses, "duration", pw, l.Duration, 0.01f, 5f);
                    l.Interval = Number(pulses, "interval", pw, l.Interval, 0f, 2f);
                }

                // `nearFade`: [from, to] in metres.
                if (o.TryGetValue("nearFade", out object nf) && nf != null)
                {
                    // Both values must be doubles with 0 <= from <= to <= 100: [2, 8] is used,
                    // while [5, 2] warns and keeps 1 and 5.
                    if (nf is List<object> a && a.Count == 2
                        && a[0] is double from && a[1] is double to
                        && from >= 0 && to >= from && to <= 100)
                        { l.NearFrom = (float)from; l.NearTo = (float)to; }
                    else Warn(w + ".nearFade", "expected [from, to] in metres with 0 <= from <= to <= 100, using [1, 5]");
                }
                Dictionary<string, object> lights = Object(o, "lights", w + ".lights");
                if (lights != null)
                {
                    string lw = w + ".lights";
                    Known(lights, lw, "color", "intensity", "range", "max", "spacing", "comment");
                    BeamLights bl = new BeamLights();
                    // Color stays null unless given. An invalid colour falls back to the laser's
                    // own color, which has already been read.
                    if (lights.TryGetValue("color", out object lc) && lc != null)
                        bl.Color = Color(lights, "color", lw, l.Color);
                    bl.Intensity = Number(lights, "intensity", lw, bl.Intensity, 0f, 20f);
                    bl.Range = Number(lights, "range", lw, bl.Range, 0f, 200f);
                    // Unlike the class default of 4, the file may set 0.
                    bl.Max = Int(lights, "max", lw, bl.Max, 0, 8);
                    if (lights.ContainsKey("spacing"))
                        bl.Spacing = Number(lights, "spacing", lw, 2f * bl.Range, 1f, 1000f);
                    l.Lights = bl;
                }
                return l;
            }

            public FlashLook Flash(Dictionary<string, object> root, string key)
            {
                // The key doubles as the warning prefix, so muzzle and impact problems are
                // reported as "muzzle..." and "impact...".
                Dictionary<string, object> o = Object(root, key, key);
                if (o == null) return null;
                Known(o, key, "hideOriginal", "flash", "light", "sparks", "prefab", "comment");
                FlashLook f = new FlashLook { HideOriginal = Flag(o, "hideOriginal", key, false) };

                Dictionary<string, object> fl = Object(o, "flash", key + ".flash");
                if (fl != null)
                {
                    string fw = key + ".flash";
                    Known(fl, fw, "size", "grow", "color", "time", "texture", "comment");
                    SpriteLook s = new SpriteLook();
                    s.Size = Number(fl, "size", fw, s.Size, 0f, 200f);
                    s.Grow = Number(fl, "grow", fw, s.Grow, 0f, 20f);
                    s.Color = Color(fl, "color", fw, s.Color);
                    // The minimum is 0.01 rather than 0, so a flash always lasts for some time.
                    s.Time = Number(fl, "time", fw, s.Time, 0.01f, 30f);
                    s.Texture = Texture(fl, "texture", fw);
                    f.Flash = s;
                }

                Dictionary<string, object> lt = Object(o, "light", key + ".light");
                if (lt != null) f.Light = Light(lt, key + ".light");

                Dictionary<string, object> pf = Object(o, "prefab", key + ".prefab");
                if (pf != null) f.Prefab = Prefab(pf, key + ".prefab", false);

                Dictionary<string, object> sp = Object(o, "sparks", key + ".sparks");
                if (sp != null)
                {
                    string sw = key + ".sparks";
                    Known(sp, sw, "count", "speed", "size", "life", "spread", "gravity",
                        "color", "endColor", "texture", "comment");
                    SparksLook k = new SparksLook();
                    // Read as a Number and rounded, so 2.6 becomes 3 with no warning, unlike
                    // fields read with Int.
                    k.Count = (int)Math.Round(Number(sp, "count", sw, k.Count, 0f, 500f));
                    k.Speed = Number(sp, "speed", sw, k.Speed, 0f, 500f);
                    k.Size = Number(sp, "size", sw, k.Size, 0f, 50f);
                    k.Life = Number(sp, "life", sw, k.Life, 0.01f, 30f);
                    k.Spread = Number(sp, "spread", sw, k.Spread, 0f, 180f);
                    // Negative values are allowed, down to -10.
                    k.Gravity = Number(sp, "gravity", sw, k.Gravity, -10f, 10f);
                    k.Color = Color(sp, "color", sw, k.Color);
                    k.EndColor = Color(sp, "endColor", sw, k.EndColor);
                    k.Texture = Texture(sp, "texture", sw);
                    f.Sparks = k;
                }
                return f;
            }
        }

        /// <summary>
        /// Throws MiniJson.Error when the top-level value is not an object; problems below that
        /// level only add warnings. A null source skips every disk check.
        /// </summary>
        public static WeaponLook Parse(string text, string source)
        {
            WeaponLook look = new WeaponLook { Source = source };
            if (!(MiniJson.Parse(text) is Dictionary<string, object> o))
                throw new MiniJson.Error("the file must hold one { ... } object");
            Reader r = new Reader(look.Warnings, source != null ? Path.GetDirectoryName(source) : null);
            // The empty location makes top-level warnings read without a prefix.
            r.Known(o, "", "shot", "laser", "muzzle", "impact", "comment");

            Dictionary<string, object> shot = r.Object(o, "shot", "shot");
            if (shot != null)
            {
                r.Known(shot, "shot", "hideOriginal", "beam", "light", "prefab", "comment");
                look.Shot = new ShotLook { HideOriginal = r.Flag(shot, "hideOriginal", "shot", false) };

                Dictionary<string, object> beam = r.Object(shot, "beam", "shot.beam");
                if (beam != null) look.Shot.Beam = r.Beam(beam, "shot.beam");

                Dictionary<string, object> light = r.Object(shot, "light", "shot.light");
                if (light != null) look.Shot.Light = r.Light(light, "shot.light");

                Dictionary<string, object> prefab = r.Object(shot, "prefab", "shot.prefab");
                if (prefab != null) look.Shot.Prefab = r.Prefab(prefab, "shot.prefab", true);
            }

            // Muzzle and impact share one reader, so the same keys and ranges apply to both.
            look.Muzzle = r.Flash(o, "muzzle");
            look.Impact = r.Flash(o, "impact");
            Dictionary<string, object> laser = r.Object(o, "laser", "laser");
            if (laser != null) look.Laser = r.Laser(laser, "laser");
            return look;
        }
    }
}
