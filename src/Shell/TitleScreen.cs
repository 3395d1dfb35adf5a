/*
 * Two shell screens, each driven by a tick handler registered in Open. The title screen waits for
 * a click on one of five buttons and either creates the matching kind of career or opens options.
 * On leaving, it seeds the random generator from the tick count, tears down its regions,
 * animations and sounds, and posts the chosen event; the multiplayer button instead starts this
 * executable as a child process and posts only when that process exits. The weapon grouping screen
 * shows one unit mech at a time with its picture, name and weapon list, cycles a weapon's fire
 * group when it is clicked, and steps between mechs with Previous and Next.
 */
using System;
using UnityEngine;
using SysProcess = System.Diagnostics.Process;

namespace MW2.Shell
{
    /// <summary>
    /// Title Screen. The background is decoded on the first tick; the five buttons
    /// are animations; pressing one starts its part of the game.
    /// </summary>
    public static class TitleScreen
    {
        /// <summary>
        /// Static state shared between Open and Tick; Open resets it on each visit.
        /// </summary>
        private static Mw2Shell _s;
        private static ShellAnim _mercs, _mechw, _inst, _optns, _mrcnt;
        private static ShellSound _music, _s51, _s52, _s4c, _click, _s36;
        private static ShellRegions _regions;
        private static ShellText _hover;
        /// <summary>
        /// Spot whose hover text is showing, -1 for none, so ShowHover rebuilds the text only when
        /// the spot changes.
        /// </summary>
        private static int _hoverSpot = -1;
        /// <summary>
        /// Delays decoding the background until the first tick after Open.
        /// </summary>
        private static bool _firstTick;

        /// <summary>
        /// The five rectangles appear twice: Open disables indexes 0–4, and both Tick and ShowHover
        /// treat index i and i+5 alike.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots = new[]
        {
            new ShellRegions.Entry(415,  20, 624,  95, 0x00, 0x00, ""),   // Command
            new ShellRegions.Entry(415,  96, 624, 174, 0x00, 0x00, ""),   // Join
            new ShellRegions.Entry(415, 175, 624, 253, 0x00, 0x00, ""),   // Multiplayer
            new ShellRegions.Entry(415, 254, 624, 330, 0x00, 0x00, ""),   // Join Battle
            new ShellRegions.Entry(415, 331, 624, 401, 0x00, 0x00, ""),   // Options
            new ShellRegions.Entry(415,  20, 624,  95, 0x00, 0x00, ""),
            new ShellRegions.Entry(415,  96, 624, 174, 0x00, 0x00, ""),
            new ShellRegions.Entry(415, 175, 624, 253, 0x00, 0x00, ""),
            new ShellRegions.Entry(415, 254, 624, 330, 0x00, 0x00, ""),
            new ShellRegions.Entry(415, 331, 624, 401, 0x00, 0x00, ""),
        };

        private static readonly byte[] HoverRemap = ShellSurface.MakeRemap(17);

        public static void Open(Mw2Shell s)
        {
            _s = s;
            DebriefScreen.CareerEnded = false;
            s.Anims.Clear();
            _firstTick = true;
            _mercs = new ShellAnim(s.Anims, "smercs", 437,  40, 0x21);
            _mechw = new ShellAnim(s.Anims, "smechw", 437, 119, 0x21);
            _inst  = new ShellAnim(s.Anims, "sinst",  437, 277, 0x21);
            _optns = new ShellAnim(s.Anims, "soptns", 437, 352, 0x21);
            _mrcnt = new ShellAnim(s.Anims, "smrcnt", 437, 200, 0x21);
            _mercs.Show(); _mechw.Show(); _inst.Show(); _optns.Show(); _mrcnt.Show();
            // A fresh title visit marks the current career as not started.
            s.Career.Started = false;

            _music = new ShellSound(s.gameObject, s.Db, 49); _music.SetVolume(30); _music.LoopForever(); _music.Play();
            _s51 = Sound(81); _s52 = Sound(82); _s4c = Sound(76);
            _click = Sound(53);
            _s36 = Sound(54);
            _hover = null; _hoverSpot = -1;
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            for (int i = 0; i < 5; i++) _regions.Disable(i);
            s.Register(Tick);
        }

        private static ShellSound Sound(int record) { var s = new ShellSound(_s.gameObject, _s.Db, record); s.SetVolume(50); return s; }

        private static void Tick(uint ev)
        {
            Mw2Shell s = _s;
            if (ev == Mw2Ev.Tick)
            {
                if (_firstTick)
                {
                    _firstTick = false;
                    s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(40)));
                }
                // TickCounter counts ticks spent here and later seeds the random generator, so the
                // seed depends on how long the title stays up.
                s.TickCounter++;
                s.Anims.Step();
                // A pointer x below 10 is pushed right by one each tick, e.g. x 3 reaches 10 after
                // seven ticks.
                if (s.MouseX < 10) s.MouseX++;
                int spot = _regions.Hit(s.MouseX, s.MouseY);
                ShowHover(spot);
                // Each case acts only on a click: it presses its button and waits for a sound, the
                // three career cases replace s.Career with a new career of kind 1, 0 or 2, and a
                // new ev marks the event to leave to.
                switch (spot)
                {
                    case 0: case 5:          // Command a Mercenary Army
                    {
                        if (!s.MouseClicked) break;
                        _click.Play(); _mercs.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_s52); ev = 49205u;
                        s.Career = Career.New(1, s.Data);
                        break;
                    }
                    case 1: case 6:          // Join a Mercenary Army
                    {
                        if (!s.MouseClicked) break;
                        _click.Play(); _mechw.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_s51);
                        s.Career = Career.New(0, s.Data);
                        ev = 49180u;
                        break;
                    }
                    // Multiplayer creates no career and puts its button back to frame 0 itself.
                    case 2: case 7:          // Multiplayer Mercenaries -> runs MercNet
                    {
                        if (!s.MouseClicked) break;
                        _mrcnt.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_click);
                        ev = 49158u;
                        _mrcnt.SetFrame(0);
                        break;
                    }
                    case 3: case 8:          // Join Battle right away
                    {
                        if (!s.MouseClicked) break;
                        _click.Play(); _inst.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_s4c);
                        s.Career = Career.New(2, s.Data);
                        ev = 49193u;
                        break;
                    }
                    // Options leaves ev as a tick, so the title stays registered and only
                    // CombatVariablesScreen.Open is called.
                    case 4: case 9:          // Options & Preferences
                    {
                        if (!s.MouseClicked) break;
                        _click.Play(); _optns.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_s36);
                        _optns.SetFrame(0);
                        CombatVariablesScreen.Open(s);
                        break;
                    }
                }
            }
            // Still a tick means nothing was chosen; any other event, set here or arriving from
            // outside, leads to teardown and is posted.
            if (ev == Mw2Ev.Tick) return;
            s.Srand((uint)s.TickCounter);
            _regions.Dispose(); _regions = null;
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear(); s.Surface.DrawBefore.Clear();
            foreach (var sn in new[] { _click, _s4c, _s51, _s52, _music, _s36 }) sn?.Release();
            // Multiplayer restarts this executable with --mw2-net and the quoted game folder. If a
            // process starts, the return skips the Post and Unregister below and WaitForMercNet's
            // handler does both later; if starting throws or yields no process, a warning is
            // logged and 49154 is posted here instead.
            if (ev == 49158u)
            {
                try
                {
                    SysProcess p = SysProcess.Start(SysProcess.GetCurrentProcess().MainModule.FileName,
                        "--mw2-net --game-folder " + QuoteArgument(s.GameFolder));
                    if (p != null) { WaitForMercNet(s, p); return; }   // leave when the window goes
                }
                catch (Exception e) { Debug.LogWarning("MercNet: " + e.Message); }
                ev = 49154u;
            }
            s.Post(ev, 49195u);
            s.Unregister();
        }

        // Quotes one command-line argument so that quotes and trailing
        // backslashes in it stay part of the value.
        private static string QuoteArgument(string value)
        {
            // Follows the usual Windows command-line parsing rules: n backslashes before a quote
            // become 2n+1, before another character stay n, and at the end become 2n. For example
            // a"b becomes "a\"b", and C:\Games\ becomes "C:\Games\\" so the last backslash does
            // not escape the closing quote. A null value gives an empty quoted pair.
            var sb = new System.Text.StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\') { slashes++; continue; }
                sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                sb.Append(ch);
                slashes = 0;
            }
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        // Posts once the MercNet window closes, never before.
        internal static void WaitForMercNet(Mw2Shell shell, SysProcess child)
        {
            // The handler ignores its event and checks HasExited on each call; once the child is
            // gone it disposes it, posts 49154 with 49195 and unregisters itself.
            shell.Register(ev =>
            {
                if (!child.HasExited) return;
                child.Dispose();
                shell.Post(49154u, 49195u);
                shell.Unregister();
            });
        }

        /// <summary>
        /// A label is built even for spot -1, with empty text, so the previous hover text is always
        /// replaced; it sits at (29, 442) in Font6.
        /// </summary>
        private static void ShowHover(int spot)
        {
            if (spot == _hoverSpot) return;
            _hoverSpot = spot;
            if (_hover != null) { _hover.Hide(); _hover = null; }
            string t;
            switch (spot)
            {
                case 0: case 5: t = "Command a Mercenary Army (Economy Enabled)"; break;
                case 1: case 6: t = "Join a Mercenary Army (Economy Disabled)"; break;
                case 2: case 7: t = "Multiplayer Mercenaries"; break;
                case 3: case 8: t = "Join Battle right away"; break;
                case 4: case 9: t = "Game settings and options"; break;
                default:        t = ""; break;
            }
            _hover = new ShellText(_s.Surface, _s.Font6, t, 29, 442, HoverRemap);
            _hover.Show();
        }
    }

    /// <summary>
    /// Weapon grouping. Cycles through the unit's mechs and assigns each mounted
    /// weapon to a fire group; Default clears the groups.
    /// </summary>
    public static class WeaponGroupingScreen
    {
        private static Mw2Shell _s;
        private static ShellRegions _regions;
        private static ShellSound _click, _exit, _ambient;
        private static ShellAnim _exitButton, _default, _prev, _next;
        private static ShellAnim _picture;
        private static ShellItemList _name;
        private static ShellItemList _weapons;
        private static MechRecord _mech;
        /// <summary>
        /// Position of _mech in the career's UnitMechs, kept in range by Cycle.
        /// </summary>
        private static int _index;
        // Set while a button shows its pressed frame; reset on the next tick.
        private static bool _buttonsDown;
        private static byte[] _normal, _selected;

        /// <summary>
        /// Tick acts only on indexes 0, 1, 2 and 4; clicks on 3 and on the five small squares 5–9
        /// fall through its switch.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots = new[]
        {
            new ShellRegions.Entry(500, 430, 602, 474, 0x00, 0x00, ""),   // Exit
            new ShellRegions.Entry( 60, 347, 152, 395, 0x00, 0x00, ""),   // Previous
            new ShellRegions.Entry(153, 347, 247, 395, 0x00, 0x00, ""),   // Next
            new ShellRegions.Entry(258, 430, 364, 474, 0x00, 0x00, ""),
            new ShellRegions.Entry(380, 430, 483, 474, 0x00, 0x00, ""),   // Default
            new ShellRegions.Entry(286, 135, 306, 155, 0x00, 0x00, ""),
            new ShellRegions.Entry(286, 156, 306, 176, 0x00, 0x00, ""),
            new ShellRegions.Entry(286, 177, 306, 197, 0x00, 0x00, ""),
            new ShellRegions.Entry(286, 198, 306, 218, 0x00, 0x00, ""),
            new ShellRegions.Entry(286, 219, 306, 239, 0x00, 0x00, ""),
        };

        public static void Open(Mw2Shell s)
        {
            _s = s; Career c = s.Career;
            _normal = ShellSurface.MakeRemap(22); _selected = ShellSurface.MakeRemap(17);
            _picture = null; _buttonsDown = false;
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(42)));

            // With no mechs the screen shows a dialog and posts the career's Msg23C3 event at
            // once, returning before anything else is built or Tick is registered.
            if (c.UnitMechs.Count == 0)
            {
                s.Dialog("You have no mechs in inventory!#Ok", null);
                s.Post(c.Msg23C3, 49200u);
                return;
            }

            s.Anims.Clear();
            _click = new ShellSound(s.gameObject, s.Db, 53);
            _exitButton = Button("bwexit", 510, 440);
            _default = Button("bwdefl", 390, 440);
            _prev = Button("bwprev", 71, 355);
            _next = Button("bwnext", 159, 356);
            _exit = new ShellSound(s.gameObject, s.Db, 57); _exit.SetVolume(50);
            _ambient = new ShellSound(s.gameObject, s.Db, 55); _ambient.SetVolume(50);
            _ambient.LoopForever(); _ambient.Play();

            // Starts on the first mech; the name entry's Draw reads the current _mech rather than
            // a copy taken here.
            _index = 0; _mech = c.UnitMechs[0]; ShowPicture();

            _name = new ShellItemList();
            _name.Entries.Add(new ShellItemList.Entry
            {
                X = 151, Y = 86, Remap = _normal,
                Draw = e => DrawName(e)
            });
            _name.Init();
            _weapons = Weapons();
            _weapons.Init();
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);

            s.Register(Tick);
        }

        private static ShellAnim Button(string name, int x, int y)
        {
            var a = new ShellAnim(_s.Anims, name, x, y, 0x21, 0);
            a.Show();
            return a;
        }

        private static ShellText Draw(ShellFont font, string text, int x, int y, byte[] remap)
        {
            var t = new ShellText(_s.Surface, font, text, x, y, remap);
            t.Show(1);
            return t;
        }

        /// <summary>
        /// Draws the animation named "a" plus the mech's Code at (71, 170), hiding and destroying
        /// the previous one first.
        /// </summary>
        private static void ShowPicture()
        {
            if (_picture != null) { _picture.Hide(); _picture.Destroy(); }
            _picture = new ShellAnim(_s.Anims, "a" + _mech.Code, 71, 170, 0x28);
            _picture.Show();
        }

        private static ShellText DrawName(ShellItemList.Entry e)
        {
            // The mech's own name, else its chassis name from the tables, centred.
            string text = _mech.Str(256, 58);
            if (text.Length == 0)
            {
                int c = _s.Data.Tables.FindMech(_mech.MekName, 71);
                text = c >= 0 ? _s.Data.Tables.MechName(c) : "";
            }
            // The name is centred on e.X, e.g. a 100-pixel name with X 151 is drawn from x 101;
            // names wider than 186 pixels lose their first word first.
            text = SkipFirstWord(text, _s.Font6, 186);
            return Draw(_s.Font6, text, e.X - _s.Font6.Width(text) / 2, e.Y, _selected);
        }

        // A name that fits the width is returned whole; otherwise the first word and
        // the spaces after it are dropped, unless nothing would be left.
        private static string SkipFirstWord(string text, ShellFont font, int width)
        {
            // For "MAD CAT" that is too wide, i stops at the space (3), skips it to 4 and "CAT" is
            // returned; a single word runs i to the end and is returned whole.
            if (font.Width(text) <= width) return text;
            int i = 0;
            while (i < text.Length && text[i] != ' ') i++;
            while (i < text.Length && text[i] == ' ') i++;
            return i < text.Length ? text.Substring(i) : text;
        }

        /// <summary>
        /// Built for each mech: header labels, then a name entry and a group entry per mounted
        /// weapon slot. The header is a single "No weapons" line when the career's UnitWeapons is
        /// empty, otherwise "Weapon:" and a right-aligned "Group".
        /// </summary>
        private static ShellItemList Weapons()
        {
            var list = new ShellItemList();
            MechRecord m = _mech;
            int h = _s.Font11.Height;
            int topLabels = 1;

            if (_s.Career.UnitWeapons.Count == 0)
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 370, Y = 89, Remap = _selected, Data = -1,
                    Draw = e => Draw(_s.Font11, "No weapons", e.X, e.Y, e.Remap)
                });
            else
            {
                topLabels = 2;
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 370, Y = 89, Remap = _selected, Data = -1,
                    Draw = e => Draw(_s.Font11, "Weapon:", e.X, e.Y, e.Remap)
                });
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 557, Y = 89, Remap = _selected, Data = -1,
                    Draw = e => Draw(_s.Font11, "Group", e.X - _s.Font11.Width("Group"), e.Y, e.Remap)
                });
            }

            // Rows are one Font11 line apart below the header: with two labels step starts at 1,
            // so the first weapon is at 3h + 89 and the next at 4h + 89; with one label the first
            // is at h + 89.
            int step = topLabels - 1;
            for (int k = 0; k < 14; k++)
            {
                // Of the 14 weapon slots, those whose value at 752 + 8k is negative take no row;
                // otherwise the value divided by 100 is the index passed to WeaponName, e.g. 1205
                // gives 12.
                if (m.I32(752 + k * 8) < 0) continue;
                int y = (topLabels + step) * h + 89;
                // The slot's group is clamped before it is shown.
                WeaponGroups.Clamp(m, k);
                // All lambdas made in a for loop share the one variable k, so each row copies it
                // into slot for its closures.
                int slot = k;
                var group = new ShellItemList.Entry
                    {
                        X = 557, Y = y, Remap = _normal, Data = -1, Data2 = slot,
                        Draw = e => { string g = WeaponGroups.Group(m, slot).ToString();
                                      return Draw(_s.Font11, g, e.X - _s.Font11.Width(g), e.Y,
                                                  e.State == 1 ? _selected : e.Remap); }
                    };
                // Only this weapon-name entry, 200 wide, has a Click: it marks the career started,
                // sets both entries of the row to state 2, moves the slot to its next group and
                // refreshes the list.
                var wep = new ShellItemList.Entry
                    {
                        X = 370, Y = y, W = 200, Remap = _normal, Data = m.I32(752 + k * 8) / 100, Data2 = slot,
                        Draw = e => Draw(_s.Font11, ShellFont.Tr(_s.Data.Tables.WeaponName(e.Data)) + ":",
                                         e.X, e.Y, e.State == 1 ? _selected : e.Remap),
                        Click = e =>
                        {
                            _s.Career.Started = true;
                            e.State = 2; group.State = 2;
                            WeaponGroups.Next(m, slot); _weapons.Refresh();
                        }
                    };
                list.Entries.Add(wep);
                list.Entries.Add(group);
                step++;
            }
            return list;
        }

        /// <summary>
        /// Frees the old list before building a new one, because the rows depend on the current
        /// mech.
        /// </summary>
        private static void Rebuild()
        {
            _weapons.Free(); _weapons = Weapons(); _weapons.Init();
        }

        // Presses the button, steps to the previous or next mech (wrapping) and
        // rebuilds the picture, name and weapon list.
        private static void Cycle(ShellAnim button, int step)
        {
            Career c = _s.Career;
            button.SetFrame(1); _s.Anims.Step(); _buttonsDown = true;
            _click.Play();
            // Wraps at both ends: with 3 mechs, Next from index 2 gives 3, reset to 0, and
            // Previous from 0 gives -1, set to 2.
            _index += step;
            if (_index >= c.UnitMechs.Count) _index = 0;
            if (_index < 0) _index = c.UnitMechs.Count - 1;
            _mech = c.UnitMechs[_index];
            ShowPicture();
            _name.Refresh();
            Rebuild();
        }

        private static void Tick(uint ev)
        {
            Mw2Shell s = _s; Career c = s.Career;
            if (ev == Mw2Ev.Tick)
            {
                // Buttons pressed on the previous tick return to frame 0 here, so the pressed
                // frame shows for one tick; Exit is not reset because that press closes the
                // screen.
                if (_buttonsDown)
                {
                    _buttonsDown = false;
                    _default.SetFrame(0); _prev.SetFrame(0); _next.SetFrame(0);
                }
                s.Anims.Step();
                bool click = s.MouseClicked;
                // A click goes to the weapon list first and then to the regions, so one click can
                // both change a group and hit a spot.
                if (click)
                {
                    ShellItemList.Entry e = _weapons.Hit(s.MouseX, s.MouseY);
                    if (e != null) { e.Click(e); _weapons.Refresh(); }
                }
                int spot = click ? _regions.Hit(s.MouseX, s.MouseY) : -1;
                switch (spot)
                {
                    case 0:      // Exit
                        _exitButton.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_exit);
                        ev = 49202u;
                        _buttonsDown = true;
                        break;
                    case 1:      // Previous
                        // With a single mech, Previous and Next do nothing, not even the press
                        // animation.
                        if (c.UnitMechs.Count != 1) Cycle(_prev, -1);
                        break;
                    case 2:      // Next
                        if (c.UnitMechs.Count != 1) Cycle(_next, 1);
                        break;
                    case 4:      // Default
                        // Default clears the current mech's groups, marks the career started and
                        // rebuilds the list.
                        _default.SetFrame(1); s.Anims.Step();
                        s.BlockUntilEnd(_click);
                        WeaponGroups.Clear(_mech);
                        c.Started = true;
                        Rebuild(); _buttonsDown = true;
                        break;
                }
            }
            // Any non-tick event, set by Exit or arriving from outside, tears the screen down and
            // is posted with 49200.
            if (ev == Mw2Ev.Tick) return;
            _regions.Dispose(); _regions = null;
            _weapons.Free(); _name.Free();
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear(); s.Surface.DrawBefore.Clear();
            _exit.Release(); _click.Release(); _ambient.Release();
            s.Post(ev, 49200u);
            s.Unregister();
        }
    }
}
