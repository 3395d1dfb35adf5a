/*
 * Runs the post-mission salvage screen, where the player moves wreck criticals into stock, sets
 * stock items aside and picks whole chassis to keep. Open copies the career's weapon and ammo
 * lists into working lists, builds one candidate per readable wreck and registers Tick. From then
 * on every click goes through Tick to the handlers, which change the shared static state and
 * redraw the candidate, critical and stock lists. The career changes only when the player accepts
 * in ConfirmLeave; Leave tears everything down once and hands the event on.
 */
using System;
using System.Collections.Generic;
using MW2.Formats;

namespace MW2.Shell
{
    public static class SalvageScreen
    {
        /// <summary>
        /// Click regions in index order; Tick maps each index to an action: 0 exit, 2–7 tabs, 8
        /// take, 9 leave, 10–17 body sections, 18 recover chassis. Reordering entries changes which
        /// action a click fires.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots = new []
        {
            new ShellRegions.Entry(502,432,604,473), new ShellRegions.Entry(399,432,501,473),
            new ShellRegions.Entry(8,8,100,44), new ShellRegions.Entry(101,8,190,44), new ShellRegions.Entry(191,8,280,44),
            new ShellRegions.Entry(281,8,369,44), new ShellRegions.Entry(373,8,460,44), new ShellRegions.Entry(462,8,520,44),
            new ShellRegions.Entry(281,378,386,418), new ShellRegions.Entry(485,378,590,418),
            new ShellRegions.Entry(104,122,135,157), new ShellRegions.Entry(164,121,218,228), new ShellRegions.Entry(18,121,67,228),
            new ShellRegions.Entry(99,156,140,229), new ShellRegions.Entry(135,101,163,156), new ShellRegions.Entry(74,101,104,156),
            new ShellRegions.Entry(143,228,231,355), new ShellRegions.Entry(7,228,107,354), new ShellRegions.Entry(25,409,170,471)
        };

        /// <summary>
        /// Parallel arrays: entry i of the names, X and Y arrays places the button for section i,
        /// the same i that SectionState and Crit use.
        /// </summary>
        static string[] SectionNames = { "head", "rtor", "ctor", "ltor", "rarm", "larm", "rleg", "lleg" };
        static int[] SectionX = { 105, 75, 88, 120, 26, 154, 11, 129 };
        static int[] SectionY = { 122, 108, 154, 107, 126, 126, 173, 173 };
        /// <summary>
        /// Tab order matches the kind numbers used for filtering; tab 4 works on the ammo list and
        /// tab 5 has no stock list.
        /// </summary>
        static string[] TabNames = { "bcmiss", "bcenrg", "bcproj", "bcequp", "bcammo", "chss" };
        static int[] TabX = { 15, 105, 194, 284, 373, 462 };
        static byte[] Normal = ShellSurface.MakeRemap(22), Selected = ShellSurface.MakeRemap(17);

        static Mw2Shell _s;
        static ShellRegions _regions;
        static ShellItemList _list, _critList, _stockList;
        static ShellText _heading;
        static ShellAnim _exit, _recover, _take, _leaveItem, _arrow;
        static ShellAnim[] _sections;
        /// <summary>
        /// Candidates are wrecks still on offer; Chosen holds chassis the player has picked, which
        /// are committed only on accept.
        /// </summary>
        static List<SalvageRecovery.Candidate> Candidates = new List<SalvageRecovery.Candidate>();
        static List<SalvageRecovery.Candidate> Chosen = new List<SalvageRecovery.Candidate>();
        /// <summary>
        /// Working copies of the career lists; Discarded holds items set aside with LeaveItem and
        /// is dropped unless taken back.
        /// </summary>
        static List<ItemRecord> Weapons = new List<ItemRecord>(), Ammo = new List<ItemRecord>(), Discarded = new List<ItemRecord>();
        /// <summary>
        /// -1 in _slot, _stockIndex or _discardIndex means nothing is selected.
        /// </summary>
        static int _selected, _section, _slot, _tab, _stockIndex, _discardIndex;
        static bool _viewDiscarded, _closed;

        static ShellAnim Button(string name, int x, int y)
        {
            var a = new ShellAnim(_s.Anims, name, x, y, 33u, 0);
            a.Show();
            return a;
        }

        public static void Open(Mw2Shell s)
        {
            _s = s;
            _closed = false;
            s.SalvageOpened = true;
            Candidates.Clear();
            Chosen.Clear();
            Weapons.Clear();
            Weapons.AddRange(s.Career.UnitWeapons);
            Ammo.Clear();
            Ammo.AddRange(s.Career.UnitAmmo);
            Discarded.Clear();
            _tab = _section = _selected = 0;
            // _stockIndex holds an item index, not a list position, so -1 is safe as "none".
            _discardIndex = _stockIndex = _slot = -1;
            _viewDiscarded = false;
            SalvageFile file = null;
            // A salvage file that fails to parse shows the dialog and returns before Tick is
            // registered, so the screen never opens.
            if (s.SalvageFile != null)
                try { file = SalvageFile.Read(s.SalvageFile); }
                catch (Exception) { s.Dialog("No salvage !!!!!|#Ok", _ => s.Post(49162u, 49209u)); return; }
            if (file != null)
                for (int i = 0; i < file.Wrecks.Count; i++)
                {
                    // Roll index is clamped to 95, so every wreck past the 96th uses roll 95.
                    var c = SalvageRecovery.Prepare(file.Wrecks[i], s.Data, file.Wrecks[i].Rolls[Math.Min(i, 95)]);
                    if (c != null) Candidates.Add(c);
                }
            var mission = s.Career.Mission;
            // A mission name starting with "out" in any case and with '3' as its fourth character,
            // such as "OUT3A", adds the PrepareKodiak candidate.
            if (mission.Length >= 4 && mission.StartsWith("out", StringComparison.OrdinalIgnoreCase) && mission[3] == '3')
            {
                var c = SalvageRecovery.PrepareKodiak(s.Data);
                if (c != null) Candidates.Add(c);
            }
            // With no candidates the screen is skipped through the dialog, again without
            // registering Tick.
            if (Candidates.Count == 0) { s.Dialog("No salvage !!!!!|#Ok", _ => s.Post(49162u, 49209u)); return; }

            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(47)));
            s.Anims.Clear();
            _exit = Button("bcexit", 509, 440); _recover = Button("rchass", 25, 409); _take = Button("take", 297, 383); _leaveItem = Button("leave", 503, 383);
            _arrow = Button("arrow", 200, 60);
            for (int i = 0; i < TabNames.Length; i++) Button(TabNames[i], TabX[i], 12);
            _sections = new ShellAnim[8];
            for (int i = 0; i < 8; i++) _sections[i] = Button(SectionNames[i], SectionX[i], SectionY[i]);
            // Regions are built only after the buttons so they draw over the new background.
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            ShowCandidate(); ShowStock(); s.Register(Tick);
        }

        static void ShowCandidate()
        {
            _heading?.Hide(); _list?.Free(); _list = null; _critList?.Free(); _critList = null;
            // Once every candidate has been taken there is nothing left to show, so the heading
            // and recover button go away.
            if (Candidates.Count == 0) { _heading = null; _recover.Hide(); return; }
            // Clamp needed after TakeChassis removes the last entry: with 3 candidates and
            // _selected 2, removing one leaves _selected 1.
            if (_selected >= Candidates.Count) _selected = Candidates.Count - 1;
            var c = Candidates[_selected];
            var name = c.Current.Str(0, 256);
            _heading = new ShellText(_s.Surface, _s.Font11, name, 18, 63, Normal);
            _heading.Show(1);
            if (c.CanRecover) _recover.Show(); else _recover.Hide();
            for (int i = 0; i < 8; i++)
            {
                int state = c.Current.SectionState(i);
                // State 3 hides the section; section 0 uses frames shifted by 3, so state 1 there
                // shows frame 4.
                if (state == 3) _sections[i].Hide();
                else { _sections[i].SetFrame(state + (i == 0 ? 3 : 0)); _sections[i].Show(); }
            }
            ShowCrits();
        }

        static void ShowCandidates()
        {
            // Picker opened by clicking the heading; one 12-pixel row per candidate starting at y
            // 90.
            _list?.Free(); _list = new ShellItemList();
            for (int i = 0; i < Candidates.Count; i++)
            {
                // Copies i so each closure keeps its own index instead of the loop's final value.
                int n = i;
                _list.Entries.Add(new ShellItemList.Entry
                {
                    X = 18, Y = 90 + i * 12, W = 197, H = 12, Data = i, Remap = Normal,
                    Draw = e => {
                        var c = Candidates[n];
                        var t = new ShellText(_s.Surface, _s.Font11, (n == _selected ? "[*] " : "[ ] ") + c.Current.Str(0, 256), e.X, e.Y, n == _selected ? Selected : Normal);
                        t.Show(1);
                        return t;
                    },
                    Click = e => { _selected = n; _slot = -1; ShowCandidate(); }
                });
            }
            _list.Init();
        }

        static void ShowCrits()
        {
            _critList?.Free(); _critList = new ShellItemList();
            if (_viewDiscarded)
            {
                // Shows at most 10 discarded items of the current tab; Data and n keep the index
                // into Discarded, not the row number.
                for (int i = 0, shown = 0; i < Discarded.Count && shown < 10; i++)
                {
                    var r = Discarded[i];
                    // Kind 1 maps to tab 4 and kind 2 to tab 3; any other kind is classed by
                    // CriticalKind on the index scaled by 100, the same mapping ShowStock and
                    // LeaveItem use.
                    int kind = r.Kind == 1 ? 4 : r.Kind == 2 ? 3 : SalvageRecovery.CriticalKind(r.Index * 100);
                    if (kind != _tab) continue;
                    int n = i;
                    _critList.Entries.Add(new ShellItemList.Entry
                    {
                        X = 256, Y = 110 + shown * 12, W = 120, H = 12, Data = i,
                        Draw = e => {
                            var t = new ShellText(_s.Surface, _s.Font11, (n == _discardIndex ? "> " : "  ") + (Discarded[n].Kind == 2 ? _s.Data.Tables.EquipmentName(Discarded[n].Index) : _s.Data.Tables.WeaponName(Discarded[n].Index) + (Discarded[n].Kind == 1 ? " Ammo" : "")), e.X, e.Y, n == _discardIndex ? Selected : Normal);
                            t.Show(1);
                            return t;
                        },
                        Click = e => { _discardIndex = n; ShowCrits(); }
                    });
                    shown++;
                }
                _critList.Init(); return;
            }
            if (Candidates.Count == 0) return;
            var c = Candidates[_selected];
            // Sections 0, 6 and 7 have 6 critical slots; the others have 12.
            int visible = _section == 0 || _section >= 6 ? 6 : 12;
            for (int i = 0; i < visible; i++)
            {
                int n = i;
                int id = c.Current.Crit(_section, i);
                _critList.Entries.Add(new ShellItemList.Entry
                {
                    X = 256, Y = 110 + i * 12, W = 120, H = 12, Data = i,
                    Draw = e => {
                        var t = new ShellText(_s.Surface, _s.Font11, (n == _slot ? "> " : "  ") + CriticalName(id), e.X, e.Y, n == _slot ? Selected : Normal);
                        t.Show(1);
                        return t;
                    },
                    Click = e => { _slot = n; ShowCrits(); }
                });
            }
            _critList.Init();
        }

        /// <summary>
        /// Id ranges: 10305 gives weapon 3's name plus " Ammo", 305 gives weapon 3, 8012 gives
        /// "Heat Sink", 8512 gives "Jump Jet", and any other id from 7000 up is shown raw.
        /// </summary>
        static string CriticalName(int id)
        {
            if (id <= 0) return "";
            if (id >= 10000) return _s.Data.Tables.WeaponName((id - 10000) / 100) + " Ammo";
            if (id < 7000) return _s.Data.Tables.WeaponName(id / 100);
            return id / 100 == 80 ? "Heat Sink" : id / 100 == 85 ? "Jump Jet" : "Critical " + id;
        }

        static void ShowStock()
        {
            _stockList?.Free(); _stockList = new ShellItemList();
            if (_tab == 5) return;
            var groups = new List<InventoryCategories.Group>();
            // Groups matching records by index and counts them; for example three records with
            // index 4 give one row "name x3".
            foreach (var item in _tab == 4 ? Ammo : Weapons)
            {
                int kind = item.Kind == 1 ? 4 : item.Kind == 2 ? 3 : SalvageRecovery.CriticalKind(item.Index * 100);
                if (kind != _tab) continue;
                var g = groups.Find(x => x.Index == item.Index);
                if (g == null) { g = new InventoryCategories.Group { Index = item.Index }; groups.Add(g); }
                g.Total++;
            }
            groups.Sort((a, b) => a.Index.CompareTo(b.Index));
            // Sorted by index and cut to the first 10 groups.
            for (int i = 0; i < groups.Count && i < 10; i++)
            {
                int id = groups[i].Index, total = groups[i].Total;
                _stockList.Entries.Add(new ShellItemList.Entry
                {
                    X = 459, Y = 110 + i * 12, W = 120, H = 12, Data = id,
                    Draw = e => {
                        var t = new ShellText(_s.Surface, _s.Font11, (_tab == 3 ? _s.Data.Tables.EquipmentName(id) : _s.Data.Tables.WeaponName(id)) + " x" + total, e.X, e.Y, id == _stockIndex ? Selected : Normal);
                        t.Show(1);
                        return t;
                    },
                    Click = e => { _stockIndex = id; ShowStock(); }
                });
            }
            _stockList.Init();
        }

        static void Tick(uint ev)
        {
            var s = _s;
            // Any event other than Mw2Ev.Tick closes the screen and is passed on through Leave.
            if (ev != Mw2Ev.Tick) { Leave(ev); return; }
            s.Anims.Step();
            if (!s.MouseClicked) return;
            // Open lists are hit-tested before the fixed rectangles and regions, so a list row
            // over a button takes the click.
            var h = _list?.Hit(s.MouseX, s.MouseY);
            if (h != null) { h.Click(h); return; }
            h = _critList?.Hit(s.MouseX, s.MouseY);
            if (h != null) { h.Click(h); return; }
            h = _stockList?.Hit(s.MouseX, s.MouseY);
            if (h != null) { h.Click(h); return; }
            // Area of the arrow button at 200,60; toggling the view clears both selections because
            // they index different lists.
            if (s.MouseX >= 200 && s.MouseX < 232 && s.MouseY >= 60 && s.MouseY < 86)
            { _viewDiscarded = !_viewDiscarded; _slot = _discardIndex = -1; ShowCrits(); return; }
            // Clicking the heading area opens the candidate picker.
            if (s.MouseX >= 18 && s.MouseX < 215 && s.MouseY >= 63 && s.MouseY < 89) { ShowCandidates(); return; }

            int r = _regions.Hit(s.MouseX, s.MouseY);
            // Steps animations once so the pressed exit frame shows before the dialog.
            if (r == 0) { _exit.SetFrame(1); s.Anims.Step(); ConfirmLeave(); return; }
            // Changing tab clears stock and discard picks, as both are filtered by tab.
            if (r >= 2 && r <= 7) { _tab = r - 2; _stockIndex = _discardIndex = -1; ShowStock(); ShowCrits(); return; }
            if (r == 8) { TakeItem(); return; }
            if (r == 9) { LeaveItem(); return; }
            // Picking a section shows its criticals, leaving the discard view.
            if (r >= 10 && r <= 17) { _section = r - 10; _slot = -1; _viewDiscarded = false; ShowCrits(); return; }
            if (r == 18) TakeChassis();
        }

        static void TakeItem()
        {
            // In the discard view the selected item goes back to Ammo on tab 4, otherwise to
            // Weapons.
            if (_viewDiscarded)
            {
                if (_discardIndex < 0 || _discardIndex >= Discarded.Count) return;
                var r = Discarded[_discardIndex]; Discarded.RemoveAt(_discardIndex);
                (_tab == 4 ? Ammo : Weapons).Add(r); _discardIndex = -1; ShowCrits(); ShowStock(); return;
            }
            if (Candidates.Count == 0 || _slot < 0 || _tab == 5) return;
            var c = Candidates[_selected];
            // The slot's critical must belong to the current tab; tab 5 was refused above.
            if (SalvageRecovery.CriticalKind(c.Current.Crit(_section, _slot)) != _tab) return;
            string failure;
            var taken = SalvageRecovery.TakeCritical(c, _section, _slot, Weapons, Ammo, _s.Data.Tables, out failure);
            // A failure message from TakeCritical is shown and nothing is redrawn.
            if (failure != null) { _s.Dialog(failure + "|#Ok", null); return; }
            if (taken == null) return;
            _slot = -1; ShowCrits(); ShowStock();
        }

        static void LeaveItem()
        {
            if (_tab == 5 || _stockIndex < 0) return;
            var list = _tab == 4 ? Ammo : Weapons;
            ItemRecord item = null;
            foreach (var r in list)
            {
                int kind = r.Kind == 1 ? 4 : r.Kind == 2 ? 3 : SalvageRecovery.CriticalKind(r.Index * 100);
                if (r.Index != _stockIndex || kind != _tab) continue;
                // Prefers the first matching record with nonzero Field16; with none, the first
                // match is taken.
                if (item == null || r.Field16 != 0) item = r;
                if (r.Field16 != 0) break;
            }
            if (item == null) return;
            // Switches to the discard view so the item just set aside is visible.
            list.Remove(item); Discarded.Add(item); _viewDiscarded = true; _discardIndex = -1; _stockIndex = -1;
            ShowCrits(); ShowStock();
        }

        static void TakeChassis()
        {
            var s = _s;
            if (Candidates.Count == 0 || !Candidates[_selected].CanRecover) return;
            // Owned units plus chosen chassis may not reach 12: with 10 owned and 2 chosen a third
            // pick is refused.
            if (s.Career.UnitMechs.Count + Chosen.Count >= 12)
            { s.Dialog("Cannot store any more 'mechs!|#Ok", null); return; }
            Chosen.Add(Candidates[_selected]); Candidates.RemoveAt(_selected); ShowCandidate();
        }

        static void ConfirmLeave()
        {
            // Answer 0 is the first button, Yes; any other answer only resets the exit frame and
            // the screen stays open.
            _s.Dialog("Accept Salvage ?|#Yes|No", answer => {
                if (answer != 0) { _exit.SetFrame(0); return; }
                CommitChassis();
                // Only here do the working lists replace the career lists; leaving by any other
                // path keeps the career unchanged.
                _s.Career.UnitWeapons.Clear(); _s.Career.UnitWeapons.AddRange(Weapons);
                _s.Career.UnitAmmo.Clear(); _s.Career.UnitAmmo.AddRange(Ammo);
                Leave(49162u);
            });
        }

        static void CommitChassis()
        {
            var c = _s.Career;
            foreach (var candidate in Chosen) SalvageRecovery.Commit(candidate, c, _s.Data.Tables);
            Chosen.Clear();
            // Clearing SalvageFile means the same salvage cannot be read again.
            _s.SalvageFile = null;
        }

        static void Leave(uint ev)
        {
            // Accept and a non-Tick event can both reach Leave; the flag makes the second call do
            // nothing.
            if (_closed) return;
            _closed = true;
            _regions?.Dispose(); _regions = null; _list?.Free(); _list = null; _critList?.Free(); _critList = null; _stockList?.Free(); _stockList = null;
            _heading?.Hide(); _heading = null;
            _s.Anims.Clear(); _s.Surface.DrawAfter.Clear(); _s.Surface.DrawBefore.Clear();
            // The incoming event is posted together with 49209u before Tick is unregistered.
            _s.Post(ev, 49209u);
            _s.Unregister();
        }
    }
}
