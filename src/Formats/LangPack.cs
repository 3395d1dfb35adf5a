/*
 * Loads translations from JSON language files and applies them to game text. Entries without %d or
 * %s go into an ordinal exact-match table. Entries with markers become anchored regexes, kept
 * sorted so the entry with the most literal text is tried first. Translate tries the whole line,
 * then each segment between '|' and '#'; Whole strips leading '~' and spaces, tries exact, then
 * patterns, and translates %s captures recursively. Bitmap fonts, briefings, news and load
 * warnings are held alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MW2.Formats
{
    public sealed class LangPack
    {
        public const string Folder = "lang";

        /// <summary>
        /// Counts only string entries; fonts, briefings and news are left to Empty.
        /// </summary>
        public int Count { get { return exact.Count + patterns.Count; } }
        public bool Empty { get { return Count == 0 && Briefings.Count == 0 && News.Count == 0 && Fonts.Count == 0; } }

        // A replacement names the original it changes.  %d and %s keep their place, and a
        // translation must keep them in the same order as the original.
        public void AddStrings(string json, string source)
        {
            // A top-level value that is not an object is a hard error, while a bad single entry
            // only adds a warning and is skipped.
            Dictionary<string, object> file = MiniJson.Parse(json, true) as Dictionary<string, object>;
            if (file == null) throw new MiniJson.Error("the file must hold one { \"English\": \"translation\", ... } object");
            foreach (KeyValuePair<string, object> pair in file)
            {
                if (pair.Key == "comment") continue;
                string translated = pair.Value as string;
                if (translated == null) { Warnings.Add(source + ": \"" + Short(pair.Key) + "\" needs a text in quotes"); continue; }
                // An empty original or an empty translation is dropped without a warning.
                if (pair.Key.Length == 0 || translated.Length == 0) continue;
                MatchCollection markers = Marker.Matches(pair.Key);
                // Without markers the entry is a plain lookup, and a later file with the same
                // original replaces the earlier text.
                if (markers.Count == 0) { exact[pair.Key] = translated; continue; }
                // An original made only of markers and spaces would match almost anything, so it
                // is refused.
                if (Marker.Replace(pair.Key, "").Trim().Length == 0)
                {
                    Warnings.Add(source + ": \"" + pair.Key + "\" has no text of its own");
                    continue;
                }
                // Markers are compared by position: "%d of %s" may become "%d von %s", but "%s:
                // %d" is refused.
                MatchCollection kept = Marker.Matches(translated);
                bool same = kept.Count == markers.Count;
                for (int i = 0; same && i < markers.Count; i++) same = markers[i].Value == kept[i].Value;
                if (!same) { Warnings.Add(source + ": \"" + Short(pair.Key) + "\" must keep its %d / %s in the same order"); continue; }
                // For "Score:%d" this builds ^Score:(-?\d+)$. Literal text is escaped, %d captures
                // an optional minus and digits, and %s captures lazily. The anchors still make the
                // lazy capture span whatever lies between its literal neighbours.
                StringBuilder expression = new StringBuilder("^");
                int at = 0;
                foreach (Match marker in markers)
                {
                    expression.Append(Regex.Escape(pair.Key.Substring(at, marker.Index - at)));
                    expression.Append(marker.Value == "%d" ? @"(-?\d+)" : "(.*?)");
                    at = marker.Index + marker.Length;
                }
                expression.Append(Regex.Escape(pair.Key.Substring(at))).Append('$');
                // Loading the same original again replaces its earlier pattern instead of adding a
                // second one.
                patterns.RemoveAll(p => p.Key == pair.Key);
                // Text[i] is true where capture group i+1 came from %s, which Whole uses to decide
                // whether the capture is translated too.
                bool[] text = new bool[markers.Count];
                for (int i = 0; i < text.Length; i++) text[i] = markers[i].Value == "%s";
                // Parts holds the translation's text around its markers. Since marker counts
                // match, Parts has one more element than there are capture groups.
                patterns.Add(new Pattern {
                    Key = pair.Key, Value = translated,
                    Match = new Regex(expression.ToString(), RegexOptions.CultureInvariant | RegexOptions.Singleline),
                    Parts = Marker.Split(translated), Text = text });
            }
            // The longest original wins, and a couple of markers do not count as text.
            patterns.Sort((a, b) => Marker.Replace(b.Key, "").Length.CompareTo(Marker.Replace(a.Key, "").Length));
        }

        // {"height": 8, "glyphs": { "A": ["########", "..#.....", ...], ... } }
        public void AddFont(string name, string json, string source)
        {
            Dictionary<string, object> file = MiniJson.Parse(json, true) as Dictionary<string, object>;
            if (file == null) throw new MiniJson.Error("the file must hold one { \"height\": ..., \"glyphs\": { ... } } object");
            object height;
            // The height must be a positive JSON number; it is truncated to an int.
            int lines = file.TryGetValue("height", out height) && height is double ? (int)(double)height : 0;
            if (lines <= 0) { Warnings.Add(source + ": \"height\" is missing"); return; }
            GlyphSet set;
            // An existing set is kept only when the height matches. A different height starts a
            // fresh set and drops the glyphs loaded before.
            if (!Fonts.TryGetValue(name, out set) || set.Height != lines)
                Fonts[name] = set = new GlyphSet { Height = lines };
            object list;
            Dictionary<string, object> glyphs;
            if (!file.TryGetValue("glyphs", out list) || (glyphs = list as Dictionary<string, object>) == null)
            { Warnings.Add(source + ": \"glyphs\" is missing"); return; }
            foreach (KeyValuePair<string, object> glyph in glyphs)
            {
                if (glyph.Key.Length != 1) { Warnings.Add(source + ": \"" + glyph.Key + "\" must be one letter"); continue; }
                List<object> rows = glyph.Value as List<object>;
                if (rows == null || rows.Count != lines) { Warnings.Add(string.Format("{0}: \"{1}\" needs {2} rows", source, glyph.Key, lines)); continue; }
                // The first row fixes the width, and every other row must have the same length.
                int width = rows[0] is string ? ((string)rows[0]).Length : 0;
                byte[] pixels = new byte[width * lines];
                bool valid = width > 0;
                for (int y = 0; valid && y < lines; y++)
                {
                    string text = rows[y] as string;
                    if (text == null || text.Length != width) { valid = false; break; }
                    // Pixels are stored row by row, so pixel (x, y) is at y * width + x. For
                    // example, "#+." gives 1, 2, 0.
                    for (int x = 0; x < width; x++) pixels[y * width + x] = text[x] == '#' ? (byte)1 : text[x] == '+' ? (byte)2 : (byte)0;
                }
                if (!valid) { Warnings.Add(string.Format("{0}: the rows of \"{1}\" must all be {2} characters long", source, glyph.Key, width)); continue; }
                // A later file can replace a single glyph without touching the others in the set.
                set.Glyphs[glyph.Key[0]] = new Glyph { Width = width, Pixels = pixels };
            }
        }

        /// <summary>
        /// One translated original containing markers, with its compiled matcher.
        /// </summary>
        sealed class Pattern
        {
            public Regex Match;
            public string Key, Value;
            public string[] Parts;
            public bool[] Text;
        }

        readonly Dictionary<string, string> exact = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly List<Pattern> patterns = new List<Pattern>();
        /// <summary>
        /// Only %d and %s are markers; any other '%' sequence is ordinary text.
        /// </summary>
        static readonly Regex Marker = new Regex("%[ds]", RegexOptions.CultureInvariant);

        public sealed class Glyph { public int Width; public byte[] Pixels; }
        public sealed class GlyphSet
        {
            public int Height;
            public readonly Dictionary<char, Glyph> Glyphs = new Dictionary<char, Glyph>();
        }

        /// <summary>
        /// Characters outside A0 to FF give -1, as do table entries marked -1.
        /// </summary>
        public static int Cp437(char c)
        {
            if (c < 160 || c > 255) return -1;
            return Cp437Codes[c - 160];
        }

        // The CP437 code of each character from A0 to FF, or -1 where CP437 has none.
        static readonly short[] Cp437Codes = {
            255, 173, 155, 156, -1, 157, -1, -1, -1, -1, 166, 174, 170, -1, -1, -1,   // A0-AF
            248, 241, 253, -1, -1, 230, -1, 250, -1, -1, 167, 175, 172, 171, -1, 168, // B0-BF
            -1, -1, -1, -1, 142, 143, 146, 128, -1, 144, -1, -1, -1, -1, -1, -1,      // C0-CF
            -1, 165, -1, -1, -1, -1, 153, -1, -1, -1, -1, -1, 154, -1, -1, 225,       // D0-DF
            133, 160, 131, -1, 132, 134, 145, 135, 138, 130, 136, 137, 141, 161, 140, 139, // E0-EF
            -1, 164, 149, 162, 147, -1, 148, 246, -1, 151, 163, 150, 129, -1, -1, 152  // F0-FF
        };

        public readonly Dictionary<string, string> Briefings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> News = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public readonly Dictionary<string, GlyphSet> Fonts = new Dictionary<string, GlyphSet>(StringComparer.OrdinalIgnoreCase);

        // Mistakes in the language files.
        public readonly List<string> Warnings = new List<string>();

        // The translation of one original, exactly as it was written.
        public string Key(string key)
        {
            // Looks up a translation by the original text itself; no pattern matching happens
            // here, so "Score:%d" is found but "Score:5" is not.
            if (string.IsNullOrEmpty(key)) return null;
            string value;
            if (exact.TryGetValue(key, out value)) return value;
            Pattern pattern = patterns.Find(p => p.Key == key);
            return pattern == null ? null : pattern.Value;
        }

        // A whole line, or else the parts of it between '|' and '#', with the separators
        // left where they were.
        public string Translate(string text)
        {
            // Null means no translation was found, so the caller keeps its own text.
            if (string.IsNullOrEmpty(text)) return null;
            string whole = Whole(text);
            if (whole != null) return whole;
            if (text.IndexOf('|') >= 0 || text.IndexOf('#') >= 0)
            {
                // The capture group keeps the separators in the result, so even indexes hold text
                // and odd indexes hold '|' or '#'. For example, "Yes|No" gives ["Yes", "|", "No"].
                string[] parts = Regex.Split(text, "([|#])");
                bool changed = false;
                for (int i = 0; i < parts.Length; i += 2)
                {
                    string t = Whole(parts[i]);
                    if (t != null) { parts[i] = t; changed = true; }
                }
                if (changed) return string.Concat(parts);
            }
            return null;
        }

        /// <summary>
        /// Translates a single segment. It returns null when neither the exact table nor any
        /// pattern accepts it.
        /// </summary>
        string Whole(string text)
        {
            string translated;
            if (exact.TryGetValue(text, out translated)) return translated;
            // Leading '~' and spaces and trailing spaces are set apart from the text.
            int start = 0, end = text.Length;
            while (start < end && (text[start] == '~' || text[start] == ' ')) start++;
            while (end > start && text[end - 1] == ' ') end--;
            // A text made only of '~' and spaces has nothing to translate.
            if (end <= start) return null;
            // Reusing the same string instance when nothing was trimmed lets the next line skip a
            // second identical lookup.
            string word = start == 0 && end == text.Length ? text : text.Substring(start, end - start);
            if ((object)word != (object)text && exact.TryGetValue(word, out translated))
                return text.Substring(0, start) + translated + text.Substring(end);
            // Patterns are tried in their sorted order, and the first match wins.
            foreach (Pattern pattern in patterns)
            {
                Match match = pattern.Match.Match(word);
                if (!match.Success) continue;
                // Starts with the '~' and space prefix that was set aside; the trimmed suffix is
                // appended at the end.
                StringBuilder result = new StringBuilder(text, 0, start, text.Length + 16);
                for (int i = 0; i < pattern.Parts.Length; i++)
                {
                    result.Append(pattern.Parts[i]);
                    if (i + 1 < pattern.Parts.Length)
                    {
                        // A number keeps its place; a string is put in that place once it is itself
                        // on the list, and is left in the original language if it is not.
                        string spoken = match.Groups[i + 1].Value;
                        // A pattern's literal text is never empty or only spaces, so every capture
                        // is shorter than the word and the recursion ends.
                        result.Append(pattern.Text[i] && spoken.Length > 0 && (object)spoken != (object)text
                            ? Whole(spoken) ?? spoken : spoken);
                    }
                }
                result.Append(text, end, text.Length - end);
                return result.ToString();
            }
            return null;
        }

        public IEnumerable<string> Values()
        {
            // Exact values come in dictionary order, followed by pattern values in their sorted
            // order.
            return exact.Values.Concat(patterns.Select(p => p.Value));
        }

        static string Short(string s)
        {
            // Keeps warning messages readable: a long original becomes its first 37 characters
            // plus "...", 40 in all.
            return s.Length > 40 ? s.Substring(0, 37) + "..." : s;
        }

        // The plain letter a character is built on, or '\0' where there is none.
        public static char BaseLetter(char c)
        {
            // ASCII characters are returned unchanged, including ones that are not letters.
            if (c < 128) return c;
            // These letters do not decompose to their base letter, so they are spelled out here.
            int special = "łŁøØđĐıœŒæÆß".IndexOf(c);
            if (special >= 0) return "lLoOdDioOaAs"[special];
            try
            {
                // Canonical decomposition splits 'é' into 'e' plus a combining accent, so 'e' is
                // returned.
                string decomposed = c.ToString().Normalize(NormalizationForm.FormD);
                if (decomposed.Length > 0 && decomposed[0] < 128 && char.IsLetter(decomposed[0])) return decomposed[0];
            }
            catch (ArgumentException) { }
            return '\0';
        }
    }
}
