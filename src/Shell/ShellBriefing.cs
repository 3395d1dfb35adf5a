using System;
using System.Collections.Generic;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>The briefing screen's text: decodes the ORDR chunk of a mission's `.BWD` and
    /// word-wraps it for a viewport.</summary>
    public static class ShellBriefing
    {
        /// <summary>Localised orders for a resource name, consulted before the English.
        /// `null` -> English only.</summary>
        public static Func<string, string> Translated;

        /// <summary>Translated news lines, keyed by the mission record whose English news line
        /// they replace. `null` -> English.</summary>
        public static IReadOnlyDictionary<string, string> TranslatedNews;
        static IReadOnlyDictionary<string, string> s_newsFor;
        static Dictionary<string, string> s_newsByEnglish;

        /// <summary>The briefing resource of a mission: the first four letters of its name,
        /// upper-cased and padded with '_', then BRF1.</summary>
        public static string ResourceName(string mission)
        {
            char[] name = new char[4];
            int j = 0;
            // Copying stops at a '.', so "ab.map" gives "AB__BRF1" and "desert" gives "DESEBRF1".
            for (; j < 4 && j < mission.Length && mission[j] != '.'; j++)
                name[j] = char.ToUpperInvariant(mission[j]);
            for (; j < 4; j++) name[j] = '_';
            return new string(name) + "BRF1";
        }

        /// <summary>The ORDR chunk of a mission's briefing, without its trailing NUL padding.</summary>
        public static byte[] ReadOrders(ShellData data, string mission)
        {
            string res = ResourceName(mission);
            byte[] raw = res.StartsWith("RAN", StringComparison.OrdinalIgnoreCase)
                ? data.ReadLoose(res)       // RANDOM* lives as loose files
                : data.ReadBwd(res);
            if (raw == null) return null;
            foreach (var (tag, off, size) in BwdChunks.Enumerate(raw))
            {
                if (tag == "ORDR")
                {
                    int len = size;
                    while (len > 0 && raw[off + len - 1] == 0) len--;   // chunk padding
                    byte[] o = new byte[len];
                    Buffer.BlockCopy(raw, off, o, 0, len);
                    return o;
                }
            }
            return null;
        }

        /// <summary>Splits the orders at each `\s`/`\S`; the last page takes the rest.</summary>
        public static List<byte[]> SplitExplicitPages(byte[] orders)
        {
            var pages = new List<byte[]>();
            if (orders == null) return pages;
            int start = 0;
            // `i + 1 <` keeps a trailing lone backslash in the last page. Empty orders give one
            // empty page; null gives none.
            for (int i = 0; i + 1 < orders.Length; i++)
            {
                if (orders[i] != '\\') continue;
                byte c = orders[i + 1];
                if (c != 's' && c != 'S') continue;
                var p = new byte[i - start];
                Buffer.BlockCopy(orders, start, p, 0, p.Length);
                pages.Add(p);
                start = i + 2;
                i++;            // `\` and the letter
            }
            var last = new byte[orders.Length - start];
            Buffer.BlockCopy(orders, start, last, 0, last.Length);
            pages.Add(last);
            return pages;
        }

        /// <summary>`\m`/`\M` becomes the unit name, `\p`/`\P` the player's pilot, `\q`/`\Q` the
        /// insert; `\r`/`\R` is dropped. Stops at the first NUL.</summary>
        public static byte[] ExpandNames(byte[] orders, Career career, string insert = null)
        {
            if (orders == null) return null;
            var o = new List<byte>(orders.Length);
            string pilot = "";
            // The pilot stays empty when no pilot is the player. `career` must not be null.
            foreach (var p in career.UnitPilots) if (p.Player) { pilot = p.Name; break; }
            int end = 0;
            while (end < orders.Length && orders[end] != 0) end++;
            for (int i = 0; i < end; i++)
            {
                if (orders[i] == '\\')
                {
                    // A backslash at the end pairs with 0. Unknown escapes keep both bytes.
                    byte c = i + 1 < end ? orders[i + 1] : (byte)0;
                    if (c == 'm' || c == 'M') o.AddRange(Encoding.ASCII.GetBytes(career.UnitName));
                    else if (c == 'p' || c == 'P') o.AddRange(Encoding.ASCII.GetBytes(pilot));
                    else if (c == 'q' || c == 'Q') o.AddRange(Encoding.ASCII.GetBytes(insert ?? ""));
                    else if (c == 'r' || c == 'R') { }
                    else { o.Add(orders[i]); o.Add(c); }
                    // Skips the escape letter too.
                    i++;
                    continue;
                }
                o.Add(orders[i]);
            }
            while (o.Count > 0 && o[o.Count - 1] == 0) o.RemoveAt(o.Count - 1);
            return o.ToArray();
        }

        /// <summary>Wrap a whole ORDR stream to a viewport, one ShellTextPage per displayed page.
        /// <paramref name="insert"/> fills `\q`; <paramref name="large"/> is the second font the
        /// pages may use.</summary>
        public static List<ShellTextPage> BuildPages(ShellData data, string resource, Career career, string insert,
                                      ShellFont font, ShellFont large, int x, int y, int width, int height)
        {
            var pages = new List<ShellTextPage>();
            byte[] raw = resource.StartsWith("RAN", StringComparison.OrdinalIgnoreCase)
                ? data.ReadLoose(resource) : data.ReadBwd(resource);
            if (raw == null) return pages;
            foreach (var (tag, off, size) in BwdChunks.Enumerate(raw))
            {
                if (tag != "ORDR") continue;
                byte[] o = new byte[size];
                Buffer.BlockCopy(raw, off, o, 0, size);
                // The last byte becomes NUL, and ExpandNames stops at the first NUL.
                if (size > 0) o[size - 1] = 0;          // chunk padding
                // A translation, when there is one, replaces the English.
                string fr = Translated?.Invoke(resource);
                string source = fr != null ? ExpandNames(fr, career, insert)
                    : Latin1(ExpandNames(o, career, insert));
                int pos = 0;
                do
                {
                    var p = new ShellTextPage(font, large, x, y, width, height);
                    // Layout returns where the next page starts, or a negative value at the end,
                    // so each chunk yields at least one page. Only the first ORDR chunk is used.
                    pos = p.Layout(source, pos);
                    pages.Add(p);
                } while (pos >= 0);
                break;
            }
            return pages;
        }

        /// <summary>The translated line for an English news line, or null. Builds the lookup from
        /// every mission record in the table the first time a table is used.</summary>
        public static string NewsTranslation(ShellData data, string english)
        {
            var t = TranslatedNews;
            if (t == null || english == null || data == null) return null;
            // The cache is keyed by the dictionary reference. Assigning a new dictionary rebuilds
            // it; changing the same one in place does not.
            if (!ReferenceEquals(s_newsFor, t))
            {
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var kv in t)
                {
                    byte[] body = data.ReadBwd(kv.Key);
                    if (body == null || !Campaign.Has(body)) continue;
                    var m = Campaign.Decode(kv.Key, body);
                    if (m?.News == null) continue;
                    string key = CareerForm(m.News);
                    // When two missions share an English news line, the first one seen wins.
                    if (!map.ContainsKey(key)) map[key] = kv.Value;
                }
                s_newsByEnglish = map;
                s_newsFor = t;
            }
            return s_newsByEnglish.TryGetValue(CareerForm(english), out var fr) ? fr : null;
        }

        /// <summary>The ASCII fold of a line, capped at 4096 characters, so that keys compare alike.</summary>
        static string CareerForm(string s)
        {
            // Characters outside ASCII become '?', so accented variants of a line share a key.
            string a = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(s));
            return a.Length <= 4096 ? a : a.Substring(0, 4096);
        }

        /// <summary>Same expansion for the text we already hold (translations): `\m`/`\p` are just as
        /// much the player's unit and pilot there as in the English.</summary>
        public static string ExpandNames(string orders, Career career, string insert = null)
        {
            if (orders == null) return null;
            var o = new StringBuilder(orders.Length + 32);
            string pilot = "";
            foreach (var p in career.UnitPilots) if (p.Player) { pilot = p.Name; break; }
            int end = orders.IndexOf('\0');
            if (end < 0) end = orders.Length;
            for (int i = 0; i < end; i++)
            {
                if (orders[i] == '\\')
                {
                    char c = i + 1 < end ? orders[i + 1] : '\0';
                    if (c == 'm' || c == 'M') o.Append(career.UnitName);
                    else if (c == 'p' || c == 'P') o.Append(pilot);
                    else if (c == 'q' || c == 'Q') o.Append(insert ?? "");
                    else if (c != 'r' && c != 'R') { o.Append(orders[i]); if (c != 0) o.Append(c); }
                    i++;
                    continue;
                }
                o.Append(orders[i]);
            }
            return o.ToString();
        }

        public static string Latin1(byte[] b)
        {
            var ch = new char[b.Length];
            // Each byte maps to the code point of the same value, which is the Latin-1 mapping.
            for (int i = 0; i < b.Length; i++) ch[i] = (char)b[i];
            return new string(ch);
        }

        /// <summary>Pack words into lines the way the briefing text is laid out: greedy word-wrap
        /// at the viewport's width, <c>\n</c> as a hard break, <c>\c</c> as centred, <c>\s</c> as
        /// a page. Returns the styled lines per page. A word wider than a line lands on a line of
        /// its own; words are not split.</summary>
        public static List<List<Line>> Layout(byte[] orders, ShellFont font, int width = 301, int height = 370)
        {
            // Output always starts with one page, so null input gives one empty page.
            var pages = new List<List<Line>> { new List<Line>() };
            if (orders == null) return pages;
            var line = new StringBuilder();
            var word = new StringBuilder();
            bool centered = false;
            // Each line takes font.Height + 2 px: a 10 px font in 370 px fits 37 lines. Below one
            // line height, maxLines is 0 and every line starts a page.
            int maxLines = height / (font.Height + 2);

            void NewPage() { pages.Add(new List<Line>()); centered = false; }
            void NewLine()
            {
                pages[pages.Count - 1].Add(new Line(line.ToString(), centered));
                line.Clear(); centered = false;
                if (pages[pages.Count - 1].Count >= maxLines) NewPage();
            }
            void Word()
            {
                if (word.Length == 0) return;
                string w = word.ToString();
                // The check includes the new word. An empty line always takes it, which is why an
                // overlong word stands alone.
                if (line.Length > 0 && font.Width(line + w) > width) NewLine();
                line.Append(w);
                word.Clear();
            }

            for (int i = 0; i < orders.Length; i++)
            {
                byte c = orders[i];
                if (c == '\\' && i + 1 < orders.Length)
                {
                    // Escape letters are case-insensitive, and `++i` consumes the letter.
                    char e = char.ToLowerInvariant((char)orders[++i]);
                    Word();
                    if (e == 'n') NewLine();
                    else if (e == 's') { if (line.Length > 0) NewLine(); NewPage(); }
                    else if (e == 'c') centered = true;
                    else if (e == 't')
                    {
                        // A tab pads out to the next 36 px stop of the line drawn so far.
                        font.Width(" ");
                        // A 50 px line pads to (50/36 + 1)*36 = 72. A line at exactly 72 goes to
                        // 108, so a tab always advances.
                        int stop = (font.Width(line.ToString()) / 36 + 1) * 36;
                        while (font.Width(line.ToString()) < stop) line.Append(' ');
                    }
                    else word.Append(e);   // anything unknown renders as its letter
                    continue;
                }
                // Raw CR and LF are ignored; only the `\n` escape breaks a line.
                if (c == '\r' || c == '\n') continue;
                // The space stays on its word, so width checks count the trailing space.
                if (c == ' ') { word.Append(' '); Word(); }
                else word.Append((char)(c & 0x7F));
            }
            Word();
            if (line.Length > 0) NewLine();
            return pages;
        }

        public sealed class Line
        {
            public readonly string Text;
            public readonly bool Center;
            public Line(string text, bool center) { Text = text; Center = center; }
        }
    }
}
