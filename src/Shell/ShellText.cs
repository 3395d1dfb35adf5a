using System;
using System.Collections.Generic;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>
    /// One text on the shell surface: drawn at once (Mode 0), or typed a
    /// character per step (Mode 1) with escape codes that highlight, move
    /// the pen and tab. A leading '~' centres the text about its x.
    /// </summary>
    public sealed class ShellText
    {
        readonly ShellSurface _surface;
        public readonly ShellFont Font;
        public readonly string Text;          // without the leading '~'
        public readonly int X, Y, Width, Height;
        public byte[] Remap;            // base image
        byte[] _current;
        public int Mode;                // 0 Bare, 1 Build
        bool _listed;
        public bool Done;
        int _extent;

        public ShellText(ShellSurface surface, ShellFont font, string text,
                         int x, int y, byte[] remap)
            : this(surface, font, text, x, y, remap, true)
        {
        }

        /// <param name="translate">False to draw the string as given; true
        /// to pass it through the font's translation first.</param>
        public ShellText(ShellSurface surface, ShellFont font, string text,
                         int x, int y, byte[] remap, bool translate)
        {
            _surface = surface;
            Font = font;
            if (translate) text = ShellFont.Tr(text);
            // The tilde is tested after translation, and Width excludes it.
            Text = text != null && text.StartsWith("~") ? text.Substring(1) : text ?? "";
            Width = font.RawWidth(Text);
            Height = font.Height;
            // Centred about x: a 100-pixel text at x 320 starts at 270.
            X = text != null && text.StartsWith("~") ? x - Width / 2 : x;
            Y = y;
            Remap = remap;
            _current = remap;
            // The extent starts at the text's width and grows as typing moves the pen beyond it.
            // Hide restores that much.
            _extent = Width;
        }
    
        // typing state
        int _penX = -1;     // -1 until the first step
        int _index = -1;

        /// <summary>
        /// Maps index 1 to colour 17 and otherwise matches DefaultRemap.
        /// </summary>
        public static readonly byte[] HighlightRemap = ShellSurface.MakeRemap(17);

        /// <summary>
        /// Stops fall every 36 pixels from X, ending at 640. A pen left of X goes to X, and one at
        /// or past X + 640 stays put.
        /// </summary>
        static readonly int[] TabStops = { 0, 36, 72, 108, 144, 180, 216, 252, 288, 324,
                                           360, 396, 432, 468, 504, 540, 576, 612, 640 };

        /// <summary>Draws the text: a typing text redraws as far as it has
        /// typed, any other draws whole at once.</summary>
        public void Draw()
        {
            if (Text.Length == 0) return;
            if (Mode == 1)
            {
                // Replays the typing from the start up to the index already reached, because the
                // surface under it may have been restored. An index of -1 draws nothing.
                int p = _index;
                _index = -1;
                while (_index < p) Step();
            }
            else
            {
                _surface.DrawRawString(Font, X, Y, Text, Remap);
                Done = true;
            }
        }

        public void Show(int list = 1)
        {
            // Adds the text to the before (0) or after list and draws it.
            var targets = list == 0 ? _surface.DrawBefore : _surface.DrawAfter;
            // The text is listed only once, however often it is shown.
            if (!targets.Contains(this)) targets.Add(this);
            Draw();
        }

        /// <summary>Advance one typing step; true when there is nothing
        /// more to draw for this text.</summary>
        public bool Advance() => Done || Text.Length == 0 || Step();

        /// <summary>
        /// One typing step: draws the next character, or consumes one escape.
        /// '\A' selects the highlight image, '\B' moves the pen left and '\G'
        /// sets it from the left edge, both by the up to three characters
        /// that follow, and '\T' moves it to the next tab stop. A space or an
        /// escape returns to the base image.
        /// </summary>
        bool Step()
        {
            if (!_listed)
            {
                // The first typing step lists the text on the after list, so DrawList redraws it.
                if (!_surface.DrawAfter.Contains(this)) _surface.DrawAfter.Add(this);
                _listed = true;
            }
            if (_index < 0)
            {
                _current = Remap;
                _index = 0;
                _penX = X;
            }
            if (_index >= Text.Length)
            {
                _current = Remap;
                Done = true;
                return true;
            }
            char ch = Text[_index];
            if (ch == '\\')
            {
                // Any escape drops the highlight. An unknown letter after the backslash is left to
                // be drawn as an ordinary character.
                _current = Remap;
                _index++;
                if (_index < Text.Length)
                {
                    switch (Text[_index])
                    {
                        case 'A':
                        case 'a':
                            _index++;
                            _current = HighlightRemap;
                            break;
                        case 'B':
                        case 'b':
                            _index++;
                            _penX -= Number3();
                            break;
                        case 'G':
                        case 'g':
                            _index++;
                            _penX = X + Number3();
                            break;
                        case 'T':
                        case 't':
                            _index++;
                            foreach (int stop in TabStops)
                                if (_penX - X < stop)
                                {
                                    _penX = X + stop;
                                    break;
                                }
                            break;
                    }
                }
            }
            else
            {
                // The highlight ends at a space, before the space itself is drawn.
                if (ch == ' ') _current = Remap;
                _penX += _surface.DrawChar(Font, _penX, Y, ch, _current);
                _index++;
            }
            // Tracks the furthest pen position: pen 250 with X 100 gives an extent of at least
            // 151.
            if (_extent < _penX - X + 1) _extent = _penX - X + 1;
            return false;
        }

        /// <summary>Reads the next three characters as a signed number;
        /// leading blanks are skipped and reading stops at a non-digit.</summary>
        int Number3()
        {
            int value = 0;
            int sign = 1;
            string digits = "";
            // Always consumes up to three characters, digits or not, so "\B5ab" moves the pen 5
            // left and swallows "ab".
            for (int n = 0; n < 3 && _index < Text.Length; n++)
                digits += Text[_index++];
            int i = 0;
            while (i < digits.Length && char.IsWhiteSpace(digits[i])) i++;
            if (i < digits.Length && (digits[i] == '-' || digits[i] == '+'))
            {
                if (digits[i] == '-') sign = -1;
                i++;
            }
            while (i < digits.Length && char.IsDigit(digits[i]))
            {
                value = value * 10 + (digits[i] - '0');
                i++;
            }
            return value * sign;
        }

        /// <summary>Starts typing the text over from its first character.</summary>
        public void ResetTyping()
        {
            Done = false;
            _penX = -1;
            // The lists and the surface are left as they are; the next Draw or Advance types from
            // the start.
            _index = -1;
            Mode = 1;
        }
    
        /// <summary>Drops the text from both lists and restores the
        /// background over its extent.</summary>
        public void Hide()
        {
            // Done is cleared, so the text can be shown or typed again.
            Done = false;
            _penX = -1;
            _index = -1;
            _surface.DrawAfter.Remove(this);
            _surface.DrawBefore.Remove(this);
            _listed = false;
            _surface.Restore(X, Y, _extent, Height);
        }
    }
}
