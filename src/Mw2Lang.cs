using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;

namespace MW2;

/// <summary>
/// Translating the game's own words with the language pack of the active mods: texts,
/// briefings, news and glyph sets are looked up at the point where they are drawn, and
/// texts without a translation are noted in a file.
/// </summary>
public static class Mw2Lang
{
    /// <summary>
    /// At this size the whole cache is emptied, not trimmed.
    /// </summary>
    private const int CacheLimit = 20000;

    private static readonly Dictionary<string, string> s_cache = new(StringComparer.Ordinal);
    private static readonly HashSet<string> s_missing = new(StringComparer.Ordinal);

    /// <summary>The pack in force; empty = show the game's own text.</summary>
    public static LangPack Current { get; private set; } = new();
    public static bool Active => !Current.Empty;

    public const string MissingFile = "lang-missing.txt";
    public static string MissingPath => Path.Combine(Application.persistentDataPath, MissingFile);

    /// <summary>
    /// Gathers the language files of the active mods in their order; each contributes
    /// the parts it carries.
    /// </summary>
    public static void Apply()
    {
        // Mods are read in their active order. A later briefing or news file with the same name
        // replaces an earlier one.
        var pack = new LangPack();
        var used = new List<string>();
        try
        {
            foreach (var mod in Mw2Mods.Catalog.Active)
                foreach (var relative in mod.Files)
                    if (relative.StartsWith(LangPack.Folder + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        string full = Path.Combine(mod.Folder, relative.Replace('/', Path.DirectorySeparatorChar));
                        string shown = Mw2WeaponLooks.Shown(full);
                        // The path inside the language folder. For example, "briefings/m01.txt" is
                        // stored under "m01".
                        string portion = relative.Substring(LangPack.Folder.Length + 1);
                        try
                        {
                            // Line ends are reduced to "\n".
                            if (portion.StartsWith("briefings/", StringComparison.OrdinalIgnoreCase) && portion.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                                pack.Briefings[Path.GetFileNameWithoutExtension(portion)] = File.ReadAllText(full).Replace("\r\n", "\n");
                            else if (portion.StartsWith("news/", StringComparison.OrdinalIgnoreCase) && portion.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                                pack.News[Path.GetFileNameWithoutExtension(portion)] = File.ReadAllText(full).Replace("\r\n", "\n");
                            else if (portion.StartsWith("fonts/", StringComparison.OrdinalIgnoreCase) && portion.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                                pack.AddFont(Path.GetFileNameWithoutExtension(portion), File.ReadAllText(full), shown);
                            else if (portion.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                                pack.AddStrings(File.ReadAllText(full), shown);
                            else continue;
                            if (!used.Contains(mod.Id)) used.Add(mod.Id);
                        }
                        catch (Exception e) when (e is MW2.Formats.MiniJson.Error or IOException or UnauthorizedAccessException)
                        {
                            Mw2WeaponLooks.Say(shown + ": " + e.Message, true);
                        }
                    }
        }
        catch (Exception e) { Debug.LogWarning("MW2 mods: " + e.Message); }
        foreach (var warning in pack.Warnings) Mw2WeaponLooks.Say(warning, true);

        // Read before the swap so a change of state can be reported.
        bool was = Active;
        Current = pack;
        // Cached translations, noted texts and HUD atlases belong to the old pack. Atlases are
        // Unity textures and must be destroyed explicitly.
        s_cache.Clear();
        s_missing.Clear();
        foreach (var hud in s_hud.Values) if (hud != null && hud.Atlas) UnityEngine.Object.Destroy(hud.Atlas);
        s_hud.Clear();
        ShellFont.ExtraVersion++;
        if (Active)
        {
            ShellFont.Translate = Translate;
            ShellBriefing.Translated = Briefing;
            ShellBriefing.TranslatedNews = pack.News.Count > 0 ? pack.News : null;
            ShellFont.ExtraGlyphs = name => Current.Fonts.TryGetValue(name, out var set) ? set
                : (name == "shell9" || name == "shell10") && Current.Fonts.TryGetValue("shell6", out var alt) ? alt
                : null;
            // The missing-texts file starts empty each time a pack is applied. Write failures are
            // ignored.
            try { File.WriteAllText(MissingPath, ""); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            Debug.Log($"MW2 mods: language from {string.Join(", ", used)}: "
                + $"{pack.Count} texts, {pack.Briefings.Count} briefings, {pack.News.Count} news, {pack.Fonts.Count} fonts");
        }
        else
        {
            ShellFont.Translate = null;
            ShellBriefing.Translated = null;
            ShellBriefing.TranslatedNews = null;
            ShellFont.ExtraGlyphs = null;
        }
        // Announces whenever a pack is in force, and once when translation turns off; nothing
        // while it stays off.
        if (was != Active || Active)
            Mw2WeaponLooks.Say(Active
                ? $"Language: {string.Join(", ", used)} ({pack.Count} texts)"
                : "Language: the game's own", false);
    }

    /// <summary>A runtime-composed line, optionally with %s / %d slots, which a pack may reorder.</summary>
    public static string Tr(string text) => Active ? Translate(text) ?? text : text;

    /// <summary>
    /// A runtime-composed line from a pattern and values placed in the pattern's own slots,
    /// so a pack may move the numbers; the patterns not listed keep their order.
    /// </summary>
    public static string Format(string pattern, params object[] args)
    {
        var text = pattern;
        if (Active)
        {
            text = Current.Key(pattern);
            if (text == null) { Note(pattern); text = pattern; }
        }
        var sb = new StringBuilder(text.Length + 32);
        // The n-th %s or %d receives the n-th value, whatever its letter. "%d of %s" with 3 and
        // "ammo" gives "3 of ammo". Slots beyond the values stay as written; extra values are
        // dropped.
        int next = 0;
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '%' && i + 1 < text.Length && (text[i + 1] == 's' || text[i + 1] == 'd') && next < args.Length)
            { sb.Append(args[next++]); i++; }
            else sb.Append(text[i]);
        return sb.ToString();
    }

    private static string Translate(string text)
    {
        // Null and empty text are returned unchanged and never noted.
        if (string.IsNullOrEmpty(text)) return text;
        if (s_cache.TryGetValue(text, out var cached)) return cached;
        string translated = Current.Translate(text);
        // An untranslated text is cached as itself, so it is noted at most once until the cache
        // empties.
        if (translated == null) { Note(text); translated = text; }
        if (s_cache.Count >= CacheLimit) s_cache.Clear();
        s_cache[text] = translated;
        return translated;
    }

    /// <summary>The pack's briefing for a mission resource, or null.</summary>
    public static string Briefing(string resource)
        => Active && resource != null && Current.Briefings.TryGetValue(resource, out var text) ? text : null;

    /// <summary>
    /// Notes an untranslated text that holds Latin words and no Cyrillic in the missing
    /// file, once, with its numbers written as %d.
    /// </summary>
    private static void Note(string text)
    {
        bool latin = false, cyrillic = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Any character from U+0400 to U+04FF counts as Cyrillic.
            if (c >= '\u0400' && c <= '\u04ff') cyrillic = true;
            // Latin means two ASCII letters in a row; a lone letter does not count.
            if (i > 0 && IsLatin(c) && IsLatin(text[i - 1])) latin = true;
        }
        if (!latin || cyrillic) return;
        // Texts differing only in numbers share one entry. "Wave 12 of 30" becomes "Wave %d of
        // %d".
        string key = System.Text.RegularExpressions.Regex.Replace(text, "[0-9]+", "%d");
        if (!s_missing.Add(key)) return;
        try { File.AppendAllText(MissingPath, Escape(key) + "\n", Encoding.UTF8); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool IsLatin(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z';

    private static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
            switch (c)
            {
                // Carriage returns are dropped and the rest escaped, so each text stays one quoted
                // line.
                case '\r': continue;
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                default: sb.Append(c); break;
            }
        return "\"" + sb + "\"";
    }

    /// <summary>A HUD alphabet: each letter's left edge and width in one atlas strip,
    /// plus the atlas.</summary>
    public sealed class HudLetters
    {
        public readonly Dictionary<char, (int Left, int Width)> Glyphs = new();
        public Texture2D Atlas;
    }
    private static readonly Dictionary<string, HudLetters> s_hud = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The pack's HUD alphabet of the given name and height, its letters cut side by side
    /// into one atlas with a pixel between them. Null without a pack or when the pack has
    /// no such alphabet at that height.
    /// </summary>
    public static HudLetters Hud(string name, int height)
    {
        if (!Active) return null;
        if (s_hud.TryGetValue(name, out var cached)) return cached;
        // The name is cached before the lookup, so an absent alphabet is looked up only once. The
        // cache is keyed by name alone: the first result for a name, null included, is returned
        // for any height until Apply clears it.
        s_hud[name] = null;
        if (!Current.Fonts.TryGetValue(name, out var set) || set.Height != height || set.Glyphs.Count == 0) return null;

        var letters = new HudLetters();
        int width = 0;
        foreach (var letter in set.Glyphs)
        {
            letters.Glyphs[letter.Key] = (width, letter.Value.Width);
            // One pixel follows each letter. Widths 3 and 5 give left edges 0 and 4 and a 9-pixel
            // atlas.
            width += letter.Value.Width + 1;
        }
        var atlas = new Texture2D(Math.Max(1, width), height, TextureFormat.RGBA32, false)
        { name = name + " letters", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[atlas.width * height];
        foreach (var letter in set.Glyphs)
        {
            int at = letters.Glyphs[letter.Key].Left;
            for (int row = 0; row < height; row++)
                for (int column = 0; column < letter.Value.Width; column++)
                    if (letter.Value.Pixels[row * letter.Value.Width + column] == 1)
                        pixels[(height - 1 - row) * atlas.width + at + column] = new Color32(255, 255, 255, 255);
        }
        atlas.SetPixels32(pixels);
        // Sends the pixels to the texture.
        atlas.Apply();
        letters.Atlas = atlas;
        s_hud[name] = letters;
        return letters;
    }
}
