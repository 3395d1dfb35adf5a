/*
 * Checks a translation pack against the game's own texts and writes the findings as a plain-text
 * report. Load gathers the folder's JSON strings, font glyph sets and briefing and news text files
 * into a LangPack, and records parse errors as warnings instead of stopping. Check lays the
 * briefings, contracts and dossiers out twice through the static hooks on ShellFont and
 * ShellBriefing: first with the hooks cleared, giving the game's baseline, then with the pack
 * installed. It reports page fit only where the translation does worse than that baseline. Because
 * the hooks are process-wide, Check saves them first and puts them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MW2.Formats;

namespace MW2.Shell {
    /// Loads a language folder (see TOOLS.md "\u00a7 Translation"), lays every text it translates
    /// out the way the game lays it out - briefings with the unit and pilot names put in,
    /// personnel pages, news slides - and writes a report of texts that do not fit, lines
    /// wider than their page and letters the game's fonts lack. Which lines fit where is
    /// measured with the font the game draws those screens in.
    public static class LangReport {
        public const string FileName = "lang-report.txt";
        /// <summary>
        /// Put in for \m (unit) and \p (pilot) when texts are laid out, so measured widths include
        /// names of these lengths.
        /// </summary>
        public const string UnitName = "UNIT NAME";
        public const string PilotName = "PILOT NAME";

        /// <summary>
        /// The counters count texts checked of each kind; Problems holds one line per finding,
        /// starting with the pack's own load warnings.
        /// </summary>
        public sealed class Result {
            public int Briefings, Contracts, Dossiers, News;
            public readonly List<string> Problems = new List<string>();
            /// Characters drawn through a substitute glyph - the nearest base letter, or
            /// missing; draw the real letter in the language's font files.
            public readonly List<string> Letters = new List<string>();
        }

        /// The language folder's texts, the fonts' substitutes included.
        public static LangPack Load(string lang) {
            var pack = new LangPack();
            // A file that fails to parse is recorded as a warning and skipped, so one bad file
            // does not stop the load; Check later copies these warnings into the report.
            foreach (string file in Directory.GetFiles(lang, "*.json"))
                try { pack.AddStrings(File.ReadAllText(file), Path.GetFileName(file)); }
                catch (MiniJson.Error e) { pack.Warnings.Add(Path.GetFileName(file) + ": " + e.Message); }
            // The fonts folder is optional; each file's name without extension becomes the font
            // name its glyphs are looked up by, e.g. fonts/shell6.json gives shell6.
            string fonts = Path.Combine(lang, "fonts");
            if (Directory.Exists(fonts))
                foreach (string file in Directory.GetFiles(fonts, "*.json"))
                    try { pack.AddFont(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file), "fonts/" + Path.GetFileName(file)); }
                    catch (MiniJson.Error e) { pack.Warnings.Add("fonts/" + Path.GetFileName(file) + ": " + e.Message); }
            // Texts are keyed by file name without extension; CRLF becomes LF so a file saved with
            // Windows line endings reads the same as one saved with LF.
            foreach (var (folder, dict) in new[] {("briefings", pack.Briefings), ("news", pack.News)}) {
                string dir = Path.Combine(lang, folder);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.txt"))
                    dict[Path.GetFileNameWithoutExtension(file)] = File.ReadAllText(file).Replace("\r\n", "\n");
            }
            return pack;
        }

        public static Result Check(LangPack pack, ShellData data, ShellDatabase database) {
            var result = new Result();
            result.Problems.AddRange(pack.Warnings);  // unparsable files and entries ignored
            // A career with one pilot supplies the names that ExpandNames and BuildPages put into
            // the texts.
            var career = new Career { UnitName = UnitName };
            var pilot = new PilotRecord();
            pilot.SetStr(0, PilotName);
            pilot.Data[8292] = 1;
            career.UnitPilots.Add(pilot);

            // Keep the current language settings; the game's own texts are laid out without the pack.
            var translate = ShellFont.Translate;
            var extra = ShellFont.ExtraGlyphs;
            var translated = ShellBriefing.Translated;
            var translatedNews = ShellBriefing.TranslatedNews;
            try {
                SetLanguage(null);
                // Built while every hook is cleared; shell11 is the body font that Widths measures
                // with, and shell7 is passed as each page's large font.
                var font = new ShellFont(database.Raw(ShellDatabase.SlotFont11), "shell11");
                var large = new ShellFont(database.Raw(ShellDatabase.SlotFont7), "shell7");

                // Each briefing as the game lays it out; contract texts are only measured for
                // whether they fit their page.
                var gamePages = new Dictionary<string, (int Pages, bool Wrapped, string Sizes)>(StringComparer.OrdinalIgnoreCase);
                foreach (string resource in pack.Briefings.Keys) {
                    var page = Page(resource);
                    // A contract has a single page, so its entry records whether the game's text
                    // fits whole (Layout returns a negative value when nothing is cut) instead of
                    // a page count; if the game has no such text, no entry is made.
                    if (page.Cam) {
                        string s = GameText(data, resource);
                        if (s != null) {
                            var shell = new ShellTextPage(font, large, page.Left, page.Top, page.Width, page.Height);
                            gamePages[resource] = (1, shell.Layout(ShellBriefing.ExpandNames(s, career, null)) < 0, "");
                        }
                        continue;
                    }
                    // Translated is cleared at this point, so these are the game's pages in the
                    // same frame the translation will get.
                    var pages = ShellBriefing.BuildPages(data, resource, career, "", font, large,
                                                         page.Left, page.Top, page.Width, page.Height);
                    // Sizes lists lines per page, e.g. "30/30/7" for three pages. Left out when
                    // the game has no such text (a contract text gives no pages but is the game's).
                    if (pages.Count > 0 || GameText(data, resource) != null) gamePages[resource] = (pages.Count, true, string.Join("/", pages.Select(pg => pg.Lines.Count)));
                }

                // Whether each of the game's dossiers fits the personnel page.
                var dossiersGame = new List<(string Id, string Text)>();
                // Sorted by ordinal name so the dossier findings come out in a stable order.
                foreach (var entry in data.Prj.Entries("BWD").OrderBy(e => e.Name, StringComparer.Ordinal)) {
                    string text = LangTemplate.Dossier(data.Prj.Read(entry));
                    if (text != null) dossiersGame.Add((entry.Name, text));
                }
                // True when the game's dossier fits in full in the 144 by 259 frame at (35, 96).
                var dossierFits = dossiersGame.ToDictionary(d => d.Id, d =>
                    new ShellTextPage(font, large, 35, 96, 144, 259).Layout(d.Text) < 0);

                // With the pack in: the language's own texts, and issues the game's text does
                // not have either.
                SetLanguage(pack); ShellFont.Translate = _ => null;
                // Rebuilt after SetLanguage so these font objects are made while the pack's glyph
                // sets are installed; with ShellFont.Translate blanked, shell strings stay as they
                // are while briefings now come from the pack.
                font = new ShellFont(database.Raw(ShellDatabase.SlotFont11), "shell11");
                large = new ShellFont(database.Raw(ShellDatabase.SlotFont7), "shell7");
                foreach (var pair in pack.Briefings.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)) {
                    string id = pair.Key.ToUpperInvariant();
                    // gamePages holds only resources the game has text or pages for, and ignores
                    // case, so a file named after nothing the game shows is reported here.
                    if (!gamePages.TryGetValue(id, out var game)) {
                        result.Problems.Add("briefings/" + pair.Key + ".txt: the game has no such text");
                        continue;
                    }
                    string game8 = GameText(data, id);
                    if (game8 != null && game8 == pair.Value) continue;  // the translation copies the English
                    var page = Page(id);
                    if (page.Cam) {
                        var shell = new ShellTextPage(font, large, page.Left, page.Top, page.Width, page.Height);
                        bool cut = shell.Layout(ShellBriefing.ExpandNames(pair.Value, career, null)) < 0;
                        // Only a regression is reported: a contract the game itself already cuts
                        // off is not held against the translation.
                        if (game.Wrapped && !cut)
                            result.Problems.Add($"briefings/{pair.Key}.txt: the contract does not fit its page ({shell.Lines.Count} lines fit)");
                        Widths(result, "briefings/" + pair.Key + ".txt", new[] { shell }, font, page.Width);
                        result.Contracts++;
                        continue;
                    }
                    var pages = ShellBriefing.BuildPages(data, id, career, "", font, large,
                                                         page.Left, page.Top, page.Width, page.Height);
                    // Only more pages than the game's count is a problem. The "at most" figure is
                    // the frame height over a line pitch of font height plus 2; e.g. a font 10
                    // high gives 370 / 12 = 30 lines for an ordinary briefing.
                    if (pages.Count > game.Pages)
                        result.Problems.Add($"briefings/{pair.Key}.txt: {pages.Count} pages, the game's text {game.Pages} (lines per page "
                            + string.Join("/", pages.Select(pg => pg.Lines.Count)) + ", the game's " + game.Sizes + ", at most "
                            + $"{page.Height / (font.Height + 2)} a page)" + (page.FirstOnly ? "; the screen shows the first page only" : ""));
                    Widths(result, "briefings/" + pair.Key + ".txt", pages, font, page.Width);
                    result.Briefings++;
                }
                // The pair's second member is the game's dossier text, and pack.Translate looks
                // the translation up by that text; dossiers without a translation are neither
                // checked nor counted.
                foreach (var (id, name) in dossiersGame) {
                    string text = pack.Translate(name);
                    if (text == null) continue;
                    var shell = new ShellTextPage(font, large, 35, 96, 144, 259);
                    // As with contracts, the report names a dossier only when the game's text fits
                    // and the translation is cut (Layout not negative).
                    if (dossierFits[id] && shell.Layout(text) >= 0)
                        result.Problems.Add($"dossier of {id}: does not fit the personnel page ({shell.Lines.Count} lines fit)");
                    result.Dossiers++;
                }
                foreach (var pair in pack.News.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)) {
                    string text = ShellBriefing.ExpandNames(pair.Value, career, null);
                    var slides = new List<ShellTextPage>();
                    int top = 0;
                    // Slides scroll: each one resumes at the cut the previous one returned, until
                    // Layout returns a negative value for a slide that takes the rest. The loop
                    // also stops when the cut does not move or after 21 slides, so a text that
                    // never advances cannot loop forever.
                    do {
                        var pg = new ShellTextPage(font, large, 34, 67, 429, 378);
                        int cut = pg.Layout(text, top);
                        slides.Add(pg);
                        if (cut == top || slides.Count > 20) break;  // nothing scrolls
                        top = cut;
                    } while (top >= 0);
                    Widths(result, "news/" + pair.Key + ".txt", slides, font, 429);
                    result.News++;
                }
                Letters(result, pack, font);
            } finally {
                // Restored even when layout throws, because these hooks are static and the rest of
                // the shell reads them.
                ShellFont.Translate = translate; ShellFont.ExtraGlyphs = extra;
                ShellBriefing.Translated = translated; ShellBriefing.TranslatedNews = translatedNews;
                // Bumped after the restore, just as SetLanguage bumps it after each change.
                ShellFont.ExtraVersion++;
            }
            return result;
        }

        /// <summary>
        /// Written as UTF-8 without a byte order mark and with LF line ends. The Problems count
        /// line is always written, e.g. "Problems: 0", while the letters section appears only when
        /// there are letters to list.
        /// </summary>
        public static void Write(string path, string folder, Result r) {
            var sb = new StringBuilder();
            sb.Append("Language check of ").Append(folder).Append('\n');
            sb.Append($"Checked: {r.Briefings} briefings, {r.Contracts} contracts, {r.Dossiers} dossiers, {r.News} news.\n");
            sb.Append("Texts are laid out with the unit name \"").Append(UnitName)
              .Append("\" for \\m and the pilot name \"").Append(PilotName).Append("\" for \\p; texts still the same as the game's are not checked.\n");
            sb.Append($"Problems: {r.Problems.Count}\n");
            foreach (string p in r.Problems) sb.Append("  ").Append(p).Append('\n');
            if (r.Letters.Count > 0) {
                sb.Append("Letters the game's fonts lack (draw them in lang/fonts/<font>.json; samples in font-samples):\n");
                foreach (string l in r.Letters) sb.Append("  ").Append(l).Append('\n');
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static void SetLanguage(LangPack pack) {
            // Passing null clears every hook, which is how Check gets the game's baseline.
            ShellFont.Translate = pack == null ? null : (Func<string, string>)pack.Translate;
            // A font takes its own glyph set first; shell9 and shell10 fall back to shell6's set
            // when they have none, and every other font gets null.
            ShellFont.ExtraGlyphs = pack == null ? null : new Func<string, LangPack.GlyphSet>(name =>
                pack.Fonts.TryGetValue(name, out var own) ? own
                : ((name == "shell9" || name == "shell10") && pack.Fonts.TryGetValue("shell6", out var shell6) ? shell6 : null));
            ShellBriefing.Translated = pack == null ? null : new Func<string, string>(resource =>
                pack.Briefings.TryGetValue(resource, out string t) ? t : null);
            // News is never routed through this hook; Check lays the pack's news texts out itself.
            ShellBriefing.TranslatedNews = null;
            ShellFont.ExtraVersion++;
        }

        /// Page frame of a briefing text as the game lays it out; CAM and NOVICE texts are
        /// contracts on a single page, and the screen shows only the first page of BIO texts.
        private static (int Left, int Top, int Width, int Height, bool Cam, bool FirstOnly) Page(string resource) {
            // Upper-casing makes the test ignore case. && binds tighter than ||, so a name is a
            // contract when it has eight letters with CAM at indexes 4 to 6 (e.g. ABCDCAM1), or
            // when it starts with NOVICE at any length.
            string u = resource.ToUpperInvariant();
            bool cam = u.Length == 8 && u.Substring(4, 3) == "CAM" || u.StartsWith("NOVICE", StringComparison.Ordinal);
            if (cam) return (47, 65, 549, 286, true, false);
            // BIO texts use the contract frame but are laid out as pages.
            if (u.EndsWith("BIO", StringComparison.Ordinal)) return (47, 65, 549, 286, false, true);
            // Every other briefing uses the 301 by 370 frame at (34, 29).
            return (34, 29, 301, 370, false, false);
        }

        private static string GameText(ShellData data, string resource) {
            // Null when the game has no BWD resource of that name; otherwise the Orders part of
            // the resource's whole text.
            byte[] bwd = data.ReadBwd(resource);
            return bwd == null ? null : LangTemplate.WholeText(bwd).Orders;
        }

        private static void Widths(Result r, string file, IEnumerable<ShellTextPage> pages, ShellFont font, int width) {
            // Large lines are skipped, and trailing spaces are trimmed before measuring. The
            // method returns at the first wide line, so each file gets at most one such finding
            // however many lines overflow.
            foreach (var pg in pages)
                foreach (var line in pg.Lines)
                    if (!line.Large && font.RawWidth(line.Text.TrimEnd()) > width) {
                        r.Problems.Add(file + ": a line wider than the page: " + line.Text.Trim());
                        return;
                    }
        }

        private static void Letters(Result r, LangPack pack, ShellFont shell) {
            // Only codes from 160 up are collected, so ASCII and the range below 160 are never
            // reported; the sorted set drops repeats and lists letters in code order.
            var wanted = new SortedSet<char>();
            foreach (string text in pack.Values().Concat(pack.Briefings.Values).Concat(pack.News.Values))
                for (int i = 0; i < text.Length; i++) {
                    char c = text[i];
                    if (c >= 160) wanted.Add(c);
                }
            // When the pack has no BASE6X76 set, cockpit stays null and every collected letter is
            // reported for the cockpit font.
            pack.Fonts.TryGetValue("BASE6X76", out var cockpit);
            foreach (char c in wanted) {
                // A BaseLetter of 0 means there is no substitute, which is reported as "not
                // drawn". A letter may be listed twice, once for each font, e.g. 'é' (U+00E9).
                char sub = LangPack.BaseLetter(c);
                string drawn = sub != 0 ? $"drawn as '{sub}'" : "not drawn";
                if (!shell.Has(c))
                    r.Letters.Add($"'{c}' (U+{(int)c:X4}) in the shell font shell11: {drawn}");
                if (cockpit == null || !cockpit.Glyphs.ContainsKey(c))
                    r.Letters.Add($"'{c}' (U+{(int)c:X4}) in the cockpit font BASE6X76: {drawn}");
            }
        }
    }
}
