/*
 * Runs the recruitment screen as a static, callback-driven state machine. Open builds the
 * background, sounds, three button regions, four pilot and AeroTech lists and a funds readout,
 * then registers Tick with the shell. Each tick advances the biography text, puts pressed buttons
 * back to their up frame, and tests the mouse against the lists and then against the Hire, Fire
 * and exit regions. Selecting a list entry clears the other lists, enables only the matching Hire
 * or Fire region and types out that record's biography. Hiring or firing changes the career data
 * and rebuilds all four lists from it. A non-tick event or the exit button tears everything down,
 * posts the event and unregisters.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>Recruitment: the four lists (current/for-hire pilots, current/for-hire
    /// AeroTech pilots), the funds, the Hire/Fire buttons and the exit flow.
    /// Regions 0 and 1 (Hire / Fire) are enabled per column selection.</summary>
    public static class PersonnelScreen
    {
        /// <summary>
        /// Tick and Select treat index 0 as Hire, 1 as Fire and 2 as exit, so reordering these
        /// entries changes which button does what.
        /// </summary>
        static readonly ShellRegions.Entry[] Spots = new[]
        {
            new ShellRegions.Entry(472,380,589,421,0,0),   // hire
            new ShellRegions.Entry(257,379,370,420,0,0),   // fire
            new ShellRegions.Entry(500,431,603,473,0,0),   // exit
        };

        /// <summary>
        /// Open, Tick and the helpers all share these fields, so Open must run first because it is
        /// the only place that creates the lists, regions and sounds shown here.
        /// </summary>
        static Mw2Shell _s; static ShellRegions _regions;
        static ShellTextPage _bio;
        static ShellSound _click, _open, _ambient, _exit;
        static ShellAnim _hire, _fire, _exitButton;
        /// <summary>
        /// Press sets this after it draws a button down; the next tick puts both Hire and Fire back
        /// to frame 0, whichever one was pressed.
        /// </summary>
        static bool _buttonsDown;
        /// <summary>
        /// The funds list is built once in Open, while Rebuild replaces the four personnel lists
        /// after each successful hire and after each fire.
        /// </summary>
        static ShellItemList _pilots, _pilotsForHire, _aero, _aeroForHire, _funds;
        static readonly List<ShellText> Headers = new List<ShellText>();
        /// <summary>
        /// _normal is stored as each entry's Remap, and the draw callbacks use _selected instead
        /// when an entry's State is 1.
        /// </summary>
        static byte[] _normal, _selected;

        public static void Open(Mw2Shell s)
        {
            _s = s;
            _normal = ShellSurface.MakeRemap(22);
            _selected = ShellSurface.MakeRemap(17); // white
            _bio = null; _buttonsDown = false;
            s.Anims.Clear();
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(32)));
            _open = Sound(75, 50); _open.Play();
            _ambient = Sound(61, 30); _ambient.LoopForever(); _ambient.Play();
            _exit = Sound(57, 50);
            _click = Sound(53, 50);
            _hire = new ShellAnim(s.Anims, "ocbhh", 488, 383);
            _hire.Show();
            _fire = new ShellAnim(s.Anims, "ocbhf", 270, 383);
            _fire.Show();
            _exitButton = new ShellAnim(s.Anims, "ocbhe", 510, 440);
            _exitButton.Show();
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            // Hire and Fire start disabled, so only exit responds until Select picks an entry.
            _regions.Disable(0); _regions.Disable(1);

            // List headers.
            Headers.Clear();
            // Each list's blank first entry sits one font height below its header's y (95 or 195),
            // and its named rows start one line below that.
            int fh = s.Font11.Height;
            Header("Current Mechwarriors: ", 302, 95);
            Header("Mechwarriors for hire: ", 518, 95);
            Header("Current AeroTech Pilots: ", 302, 195);
            Header("AeroTech Pilots for hire: ", 518, 195);

            // Kind 0 marks the unit's own lists and 1 the for-hire lists; name entries store it as
            // Data2.
            _pilots = PilotList(230, 95 + fh, s.Career.UnitPilots, 0);
            _pilotsForHire = PilotList(445, 95 + fh, s.Career.HirePilots, 1);
            _aero = TechList(230, 195 + fh, s.Career.UnitTechs, 0);
            _aeroForHire = TechList(445, 195 + fh, s.Career.HireTechs, 1);
            _funds = FundsList(s);
            // Init runs on the funds list as well, and teardown in Tick frees all five lists
            // again.
            foreach (var list in new[] { _funds, _pilots, _pilotsForHire, _aero, _aeroForHire })
            {
                list.Init();
            }
            s.FlushKeys();
            s.Register(Tick);
        }

        static ShellSound Sound(int record, int volume)
        {
            var sound = new ShellSound(_s.gameObject, _s.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        static ShellText Draw(ShellFont font, string text, int x, int y, byte[] remap)
        {
            var label = new ShellText(_s.Surface, font, text, x, y, remap);
            label.Show(1);
            return label;
        }

        static void Header(string text, int centre, int y)
        {
            // Centres the label on centre, so a text 120 pixels wide with centre 302 starts at x =
            // 242.
            Headers.Add(Draw(_s.Font11, text, centre - _s.Font11.Width(text) / 2, y, _normal));
        }

        /// <summary>
        /// Uses the shell passed in and its own white remap rather than Open's static fields, and
        /// both entries draw nothing (null) in career modes 0 and 2, which hides the funds readout.
        /// </summary>
        public static ShellItemList FundsList(Mw2Shell s)
        {
            var list = new ShellItemList();
            var remap = ShellSurface.MakeRemap(17);
            ShellText Label(ShellFont font, string text, int x, int y)
            {
                var label = new ShellText(s.Surface, font, text, x, y, remap);
                label.Show(1);
                return label;
            }
            list.Entries.Add(new ShellItemList.Entry { X = 484, Y = 20, Draw = e =>
                s.Career.Mode != 0 && s.Career.Mode != 2
                    ? Label(s.Font7, "Funds:", e.X, e.Y)
                    : null });
            // The amount is right-aligned so it ends at x = 624; a string 60 pixels wide starts at
            // x = 564.
            list.Entries.Add(new ShellItemList.Entry { X = 624, Y = 20, Draw = e =>
            {
                if (s.Career.Mode == 0 || s.Career.Mode == 2)
                {
                    return null;
                }
                string money = Debriefing.Money(s.Career.Funds);
                return Label(s.Font7, money, e.X - s.Font7.Width(money), e.Y);
            } });
            return list;
        }

        /// <summary>
        /// Data on a name entry is the index into the pilots list passed in, not the row number;
        /// with [player, A, B], A is drawn on row 1 with Data 1 and B on row 2 with Data 2, and
        /// Tick, Hire and Fire use that index with the career lists.
        /// </summary>
        static ShellItemList PilotList(int x, int y, List<PilotRecord> pilots, int kind)
        {
            var list = new ShellItemList();
            int fh = _s.Font11.Height;
            // Blank entry on the line below the header.
            list.Entries.Add(new ShellItemList.Entry { X = x, Y = y, W = -1, H = fh, Remap = _normal, Data = -1, Data2 = -1, State = -1 });
            int row = 1;
            for (int i = 0; i < pilots.Count; i++)
            {
                // The player's own record is not listed, and row only advances for shown pilots,
                // so no gap is left.
                if (pilots[i].Player)
                {
                    continue;
                }
                int index = i;
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = x, Y = y + row * fh, W = 150, H = fh, Remap = _normal, Data = index, Data2 = kind,
                    Draw = e => Draw(_s.Font11, pilots[e.Data].Name, e.X, e.Y, e.State == 1 ? _selected : e.Remap),
                    Click = e => e.State = 2,
                });
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = x + 165, Y = y + row * fh, W = -1, H = fh, Remap = _normal, Data = pilots[i].I32(0x3c), Data2 = -1,
                    Draw = Salary,
                });
                row++;
            }
            return list;
        }

        static ShellItemList TechList(int x, int y, List<TechRecord> techs, int kind)
        {
            var list = new ShellItemList();
            int fh = _s.Font11.Height;
            // Unlike PilotList, every tech is listed, so row i + 1 and Data i always match.
            list.Entries.Add(new ShellItemList.Entry { X = x, Y = y, W = 100, H = fh, Remap = _normal, Data = -1, Data2 = -1, State = -1 });
            for (int i = 0; i < techs.Count; i++)
            {
                int index = i;
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = x, Y = y + (i + 1) * fh, W = 150, H = fh, Remap = _normal, Data = index, Data2 = kind,
                    Draw = e => Draw(_s.Font11, techs[e.Data].Name, e.X, e.Y, e.State == 1 ? _selected : e.Remap),
                    Click = e => e.State = 2,
                });
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = x + 165, Y = y + (i + 1) * fh, W = -1, H = fh, Remap = _normal, Data = techs[i].I32(0x24), Data2 = kind,
                    Draw = Salary,
                });
            }
            return list;
        }

        /// <summary>Salary text right-aligned to a fixed edge.</summary>
        static ShellText Salary(ShellItemList.Entry e)
        {
            // e.X is the right edge: with X = 395 and a text width of 50, the text starts at 345.
            string money = Debriefing.Money(e.Data);
            return Draw(_s.Font11, money, e.X - _s.Font11.Width(money), e.Y,
                e.State == 1 ? _selected : e.Remap);
        }

        /// <summary>
        /// The old page is hidden and its looping type sound released before the new one is made,
        /// so only the latest biography is shown and typed.
        /// </summary>
        static void ShowBio(string text)
        {
            _bio?.Hide();
            _bio?.TypeSound?.Release();
            // Typing starts at once, and Tick's Advance call moves it forward each frame.
            _bio = new ShellTextPage(_s.Font11, _s.Font7, 35, 96, 144, 259);
            _bio.Layout(text);
            _bio.Create(_s.Surface, _normal, _selected);
            _bio.TypeSound = new ShellSound(_s.gameObject, _s.Db, 50);
            _bio.TypeSound.LoopForever();
            _bio.StartTyping();
        }

        static void Select(ShellItemList list, ShellItemList.Entry entry, bool forHire, string bio)
        {
            entry.Click(entry);
            list.Refresh();
            // ReferenceEquals skips the clicked list so its new selection survives, and the other
            // three lists lose theirs.
            foreach (var other in new[] { _pilots, _pilotsForHire, _aero, _aeroForHire })
            {
                if (!ReferenceEquals(other, list))
                {
                    other.ClearStates();
                    other.Refresh();
                }
            }
            // The enabled button matches the column: a for-hire entry enables only Hire and a
            // current entry enables only Fire.
            if (forHire)
            {
                _regions.Enable(0);     // Hire
                _regions.Disable(1);
            }
            else
            {
                _regions.Disable(0);
                _regions.Enable(1);     // Fire
            }
            ShowBio(bio);
        }

        /// <summary>
        /// Builds the four lists again from the current career lists so that the indices stored in
        /// Data match the changed lists; funds, regions and the biography are left as they are.
        /// </summary>
        static void Rebuild()
        {
            var c = _s.Career;
            int fh = _s.Font11.Height;
            foreach (var list in new[] { _pilots, _pilotsForHire, _aero, _aeroForHire })
            {
                list.Free();
            }
            _pilots = PilotList(230, 95 + fh, c.UnitPilots, 0);
            _pilotsForHire = PilotList(445, 95 + fh, c.HirePilots, 1);
            _aero = TechList(230, 195 + fh, c.UnitTechs, 0);
            _aeroForHire = TechList(445, 195 + fh, c.HireTechs, 1);
            foreach (var list in new[] { _pilots, _pilotsForHire, _aero, _aeroForHire })
            {
                list.Init();
            }
        }

        /// <summary>
        /// Stepping the animations shows the pressed frame at once, and the action that follows
        /// waits until the click sound has finished.
        /// </summary>
        static void Press(ShellAnim button)
        {
            button.SetFrame(1);
            _s.Anims.Step();
            _s.BlockUntilEnd(_click);
            _buttonsDown = true;
        }

        /// <summary>
        /// A selected pilot for hire takes priority over a selected tech; with neither selected
        /// nothing happens and no button is pressed. When the career refuses the hire, the lists
        /// stay as they are and a dialog is shown.
        /// </summary>
        static void Hire()
        {
            var c = _s.Career;
            int pilot = _pilotsForHire.SelectedData();
            if (pilot != -1)
            {
                Press(_hire);
                if (c.HirePilot(pilot))
                {
                    Rebuild();
                }
                else
                {
                    _s.Dialog("Unable to hire more pilots#Ok");
                }
                return;
            }
            int tech = _aeroForHire.SelectedData();
            if (tech == -1)
            {
                return;
            }
            Press(_hire);
            if (c.HireTech(tech))
            {
                Rebuild();
            }
            else
            {
                _s.Dialog("The dropship can only transport|one Aerotech#Ok");
            }
        }

        /// <summary>
        /// Current pilots are checked before current techs, and the lists are always rebuilt
        /// afterwards because the career call returns no result here.
        /// </summary>
        static void Fire()
        {
            var c = _s.Career;
            int pilot = _pilots.SelectedData();
            if (pilot != -1)
            {
                Press(_fire);
                c.FirePilot(pilot);
                Rebuild();
                return;
            }
            int tech = _aero.SelectedData();
            if (tech == -1)
            {
                return;
            }
            Press(_fire);
            c.FireTech(tech);
            Rebuild();
        }

        static void Tick(uint ev)
        {
            var s = _s; var c = s.Career;
            // Mw2Ev.Tick is the per-frame event. Any other event, or an exit click, falls through to
            // the teardown below.
            if (ev == Mw2Ev.Tick)
            {
                _bio?.Advance();
                if (_buttonsDown)
                {
                    // Both buttons pop back up together on the next tick.
                    _buttonsDown = false;
                    _hire.SetFrame(0);
                    _fire.SetFrame(0);
                }
                s.Anims.Step();

                bool clicked = s.MouseClicked;
                bool refreshStrings = false;
                if (clicked)
                {
                    // Lists are tested in this order and the loop stops at the first hit, so a
                    // click affects at most one list; forHire chooses between Hire and Fire.
                    foreach (var (list, forHire) in new[] { (_pilots, false), (_pilotsForHire, true), (_aero, false), (_aeroForHire, true) })
                    {
                        var entry = list.Hit(s.MouseX, s.MouseY);
                        if (entry == null)
                        {
                            continue;
                        }
                        if (entry.State == 1)
                        {
                            // A double click on the selected entry hires or fires it.
                            if (!s.MouseDouble)
                            {
                                // A single click on an entry that is already selected is ignored.
                                continue;
                            }
                            // Click and Refresh run before Hire or Fire, which then read the
                            // selection through SelectedData.
                            entry.Click(entry);
                            list.Refresh();
                            if (forHire)
                            {
                                Hire();
                            }
                            else
                            {
                                Fire();
                            }
                            refreshStrings = true;
                            break;
                        }
                        // The list the entry came from decides which career list Data indexes;
                        // pilots and techs read their text at different offsets.
                        string bio = ReferenceEquals(list, _pilots) ? c.UnitPilots[entry.Data].Str(100) :
                                     ReferenceEquals(list, _pilotsForHire) ? c.HirePilots[entry.Data].Str(100) :
                                     ReferenceEquals(list, _aero) ? c.UnitTechs[entry.Data].Str(94) : c.HireTechs[entry.Data].Str(94);
                        Select(list, entry, forHire, bio);
                        refreshStrings = true;
                        break;
                    }
                }
                // Once a list click has been handled, the region tests are skipped for this tick,
                // so one click cannot both select an entry and press a button.
                if (refreshStrings)
                {
                    return;
                }

                int region = _regions.Hit(s.MouseX, s.MouseY);
                if (clicked && region == 0)
                {
                    Hire();
                }
                else if (clicked && region == 1)
                {
                    Fire();
                }
                else if (clicked && region == 2)
                {
                    _exitButton.SetFrame(1);
                    s.Anims.Step();
                    s.BlockUntilEnd(_exit);
                    // Replacing ev makes the teardown below run in this same tick and post this
                    // value.
                    ev = 49185u;
                }
            }

            // Teardown frees everything Open and Rebuild created, releases the four sounds, and
            // unregisters Tick last.
            if (ev != Mw2Ev.Tick)
            {
                _regions?.Dispose();
                _regions = null;
                _bio?.Hide();
                _bio?.TypeSound?.Release();
                _bio = null;
                _funds.Free();
                foreach (var list in new[] { _pilots, _pilotsForHire, _aero, _aeroForHire })
                {
                    list.Free();
                }
                foreach (var header in Headers)
                {
                    header.Hide();
                }
                Headers.Clear();
                s.Anims.Clear();
                s.Surface.DrawAfter.Clear();
                s.Surface.DrawBefore.Clear();
                _click?.Release(); _open?.Release(); _ambient?.Release(); _exit?.Release();
                s.Post(ev, 49186u);
                s.Unregister();
            }
        }
    }
}
