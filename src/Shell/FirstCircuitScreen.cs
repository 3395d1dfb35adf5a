/*
 * Scrolls the credits up the screen through a per-frame hook until the player presses a key or
 * right-clicks. Open saves the palette, shows a background picture, sets up two text remaps and
 * installs Hook. Each pass restores the text band, moves everything up one pixel and draws the
 * credit rows that fall inside it, picking font and colour from a leading marker character. On
 * exit it removes the hook, re-enables two menu items, restores the whole screen and puts back the
 * saved palette.
 */
using System;

namespace MW2.Shell
{
    public static class FirstCircuitScreen
    {
        private static Mw2Shell _s;
        private static readonly byte[] _palette = new byte[768];
        private static int _first;
        private static int _y;
        private static byte[] _normal, _tilde;

        public static void Open(Mw2Shell s)
        {
            _s = s;
            _first = 0;
            // The 768-byte palette copy is restored when the hook ends.
            Buffer.BlockCopy(s.Surface.Palette6, 0, _palette, 0, 768);
            s.FlushKeys();
            s.Surface.ShowPicture(ShellPcx.Decode(s.Db.Unpack(29)));
            s.Surface.RestoreKey = 0;
            _normal = ShellSurface.MakeRemap(17);
            _tilde = ShellSurface.MakeRemap(239);
            // Row r is drawn at _y + r * 20, so starting at 460 keeps row 0 just below the band on
            // the first pass.
            _y = 460;
            s.Hook = Hook;
        }

        private static void Hook(int pass)
        {
            Mw2Shell s = _s;
            if (pass != 0)
            {
                s.Surface.Restore(0, 125, 640, 335);
                int row = _first;
                // _first is the earliest row not yet scrolled off. For example, with _first = 3
                // and _y = 40, drawing starts at 40 + 60 = 100.
                int y = _y + _first * 20;
                _y--;
                while (row < 542 && y < 460)
                {
                    // Rows above 105 are skipped and _first moves past them, so later passes don't
                    // revisit them.
                    if (y < 105)
                    {
                        _first = row;
                        row++;
                        y += 20;
                        continue;
                    }
                    string text = s.Data.Tables.Defaults.Credits[row];
                    if (text.Length != 0)
                    {
                        ShellFont font = s.Font11;
                        byte[] remap = _normal;
                        // "<" selects Font6, ">" selects Font7 and "~" selects Font6 with the
                        // tilde remap; the marker is removed before drawing, and unmarked rows use
                        // Font11.
                        if (text.StartsWith("<"))
                        {
                            font = s.Font6;
                            text = text.Substring(1);
                        }
                        else if (text.StartsWith(">"))
                        {
                            font = s.Font7;
                            text = text.Substring(1);
                        }
                        else if (text.StartsWith("~"))
                        {
                            font = s.Font6;
                            text = text.Substring(1);
                            remap = _tilde;
                        }
                        s.Surface.DrawString(font, 320 - font.Width(text) / 2, y, text, remap);
                    }
                    row++;
                    y += 20;
                }
                // Repainting the strips at the top and bottom clips rows that run partly outside
                // the band.
                s.Surface.Restore(0, 105, 640, 20);
                s.Surface.Restore(0, 460, 640, 20);
            }

            int ignored;
            // A pass of 0 skips drawing and ends the credits at once; any other pass ends them
            // only on a right-click or a key.
            if (pass != 0 && !s.MouseRightClicked && s.ReadKey(out ignored) == 0)
                return;

            s.Hook = null;
            s.Menu.Enable(40090, true);
            s.Menu.Enable(40087, true);
            s.Surface.RestoreKey = -1;
            s.Surface.Restore(0, 0, 640, 480);
            Buffer.BlockCopy(_palette, 0, s.Surface.Palette6, 0, 768);
            s.Surface.PaletteDirty = true;
            if (pass != 0)
                s.Anims.Step();
        }
    }
}
