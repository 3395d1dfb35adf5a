/*
 * Reads glyph widths and pixels from a font blob that holds an int32 glyph count at offset 4, the
 * height at offset 8 and a table of int32 glyph offsets from offset 16; each glyph is an int32
 * width followed by width × Height pixel bytes. Characters from 160 up first try a language pack
 * glyph set supplied through ExtraGlyphs. Failing that, and when Translate is set, Local maps them
 * to an inked code page 437 glyph or to a bare ASCII letter. The static hooks are shared by every
 * instance, while each font caches its own extra glyphs, ink value and inked flags.
 */
using System;
using MW2.Formats;

namespace MW2.Shell
{
    public sealed class ShellFont
    {
        private readonly byte[] _d;
        public readonly int Height;
        private readonly int _count;
        public string Name;
        /// <summary>Language pack glyphs per font name, drawn for characters
        /// from 160 up.</summary>
        public static Func<string, LangPack.GlyphSet> ExtraGlyphs;
        /// <summary>
        /// Each font compares this against its cached copy, so raising it makes every font fetch
        /// its extra glyphs again and recompute its ink on the next Extra call.
        /// </summary>
        public static int ExtraVersion;
        LangPack.GlyphSet _extra;
        int _extraVersion = -1;
        bool[] _inked;
        byte _ink = 1;
        public ShellFont(byte[] data, string name = null)
        {
            _d = data; _count = BitConverter.ToInt32(data, 4);
            Height = BitConverter.ToInt32(data, 8); Name = name;
        }
        /// <summary>Translates text before it is measured or drawn.</summary>
        public static Func<string, string> Translate;
        public static string Tr(string s) { return (Translate == null || string.IsNullOrEmpty(s)) ? s : Translate(s) ?? s; }
        /// <summary>
        /// Only the low byte of ch is used, so 0x141 reads glyph 0x41; any index at or beyond the
        /// glyph count gives -1.
        /// </summary>
        int GlyphOffset(int ch) { ch &= 255; return ch >= _count ? -1 : BitConverter.ToInt32(_d, 16 + ch * 4); }
        LangPack.Glyph Extra(int ch)
        {
            if (ch < 160 || ExtraGlyphs == null || Name == null) return null;
            if (_extraVersion != ExtraVersion)
            {
                _extraVersion = ExtraVersion;
                _extra = ExtraGlyphs(Name);
                // A glyph set of another height is dropped, which turns extra glyphs off for this
                // font until ExtraVersion changes.
                if (_extra != null && _extra.Height != Height) _extra = null;
                // The ink is the most frequent pixel value of the 'A' glyph.
                var counts = new int[256];
                int ag = GlyphOffset('A');
                if (ag >= 0 && ag + 4 <= _d.Length)
                {
                    int aw = BitConverter.ToInt32(_d, ag);
                    for (int i = 0; i < aw * Height && ag + 4 + i < _d.Length; i++) counts[_d[ag + 4 + i]]++;
                }
                // Only values 1 to 254 compete and ties keep the lower value, so 0 and 255 never
                // become the ink, and an 'A' that is missing or blank leaves it at 1.
                int best = 1;
                for (int i = 1; i < 255; i++) if (counts[i] > counts[best]) best = i;
                _ink = (byte)best;
            }
            if (_extra == null) return null;
            if (_extra.Glyphs.TryGetValue((char)ch, out var g)) return g;
            // Falls back to the uppercase form, so 'é' can draw with the set's 'É'.
            char up = char.ToUpperInvariant((char)ch);
            return up != ch && _extra.Glyphs.TryGetValue(up, out g) ? g : null;
        }
        /// <summary>Maps a Latin-1 character to the stream's code page 437
        /// glyph when that glyph is inked, else to its bare ASCII base letter.
        /// Returns -1 when nothing draws.</summary>
        int Local(int ch)
        {
            // Characters below 160 keep their code, and without Translate no mapping is done at
            // all.
            if (ch < 160 || Translate == null) return ch;
            int cp = LangPack.Cp437((char)ch);
            if (cp >= 0 && Inked(cp)) return cp;
            char c = LangPack.BaseLetter((char)ch);
            // When no inked glyph fits, the character maps to its base letter, or to -1 when that
            // letter is 0 or not ASCII.
            return c == 0 || c >= 128 ? -1 : c;
        }
        /// <summary>
        /// The flags are built once on first use, one per glyph up to 256, and a glyph counts as
        /// inked when any of its pixels is neither 0 nor 255; the assignment inside the condition
        /// stops the scan at the first such pixel.
        /// </summary>
        bool Inked(int code)
        {
            if (_inked == null)
            {
                _inked = new bool[Math.Min(_count, 256)];
                for (int c = 0; c < _inked.Length; c++)
                {
                    int o = GlyphOffset(c);
                    if (o < 0 || o + 4 > _d.Length) continue;
                    int w = BitConverter.ToInt32(_d, o);
                    for (int i = 0; i < w * Height && o + 4 + i < _d.Length; i++)
                        if (_inked[c] = _d[o + 4 + i] != 255 && _d[o + 4 + i] != 0) break;
                }
            }
            return code >= 0 && code < _inked.Length && _inked[code];
        }
        /// <summary>
        /// Unlike Width, this does not fall back to a base letter, and characters above 255 count
        /// only through the extra glyph set.
        /// </summary>
        public bool Has(int ch) { return Extra(ch) != null || (ch < 160 ? ch : (ch <= 255 ? LangPack.Cp437((char)ch) : -1)) is int c && c >= 0 && c < 256 && Inked(c); }
        public int Width(int ch)
        {
            var eg = Extra(ch);
            if (eg != null) return eg.Width;
            ch = Local(ch);
            if (ch < 0) return 0;
            int o = GlyphOffset(ch); return o < 0 || o + 4 > _d.Length ? 0 : BitConverter.ToInt32(_d, o);
        }
        /// <summary>
        /// Translates the text before measuring it, while RawWidth measures the text as given.
        /// </summary>
        public int Width(string s) { return RawWidth(Tr(s)); }
        public int RawWidth(string s) { int w = 0; if (s != null) foreach (char ch in s) w += Width(ch); return w; }
        public byte Pixel(int ch, int x, int y)
        {
            var eg = Extra(ch);
            // In extra glyphs, pixel value 2 maps to 0, value 1 to this font's ink, and any other
            // value to 255, the same value returned for a character that does not draw.
            if (eg != null) return eg.Pixels[y * eg.Width + x] == 2 ? (byte)0 : eg.Pixels[y * eg.Width + x] == 1 ? _ink : (byte)255;
            ch = Local(ch); if (ch < 0) return 255;
            int o = GlyphOffset(ch), w = BitConverter.ToInt32(_d, o);
            return _d[o + 4 + y * w + x];
        }
    }
}
