/*
 * Runs the instant action setup screen. Open resets the shared InstantAction state, loads or
 * clears the random mission parameters, generates a mission into the shell's data, builds the
 * point list, sounds and buttons, then registers Tick. Tick turns clicks on the six point rows and
 * the nine click regions into variant or chassis steps, variant deletion, or a departure event.
 * Every departure goes through Leave, which saves the parameters, frees what Open created and
 * posts the event. The static fields carry this state from Open to Leave, so Open must run before
 * the first Tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>The pilot, chassis and variant picker, which hosts the random mission editor, the mech lab and the salvage catalogue.</summary>
    public static class InstantActionScreen
    {
        /// <summary>
        /// Used as the Y of rows 1, 2, 4 and 5 in List, in place of a fixed coordinate.
        /// </summary>
        private const int TwoBelow = -2147483614;
        /// <summary>
        /// Click regions whose array index is the case number in Tick: 0 and 1 step the variant, 2
        /// and 3 step the chassis, 4 exits, 5 launches, 6 opens the mech lab, 7 opens the mission
        /// settings and 8 deletes a variant.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(428, 262, 522, 317, 0, 0, ""),
            new ShellRegions.Entry(523, 262, 618, 317, 0, 0, ""),
            new ShellRegions.Entry(428, 202, 522, 241, 0, 0, ""),
            new ShellRegions.Entry(523, 202, 618, 241, 0, 0, ""),
            new ShellRegions.Entry(499, 432, 605, 473, 0, 0, ""),
            new ShellRegions.Entry(427, 380, 576, 430, 0, 0, ""),
            new ShellRegions.Entry(16, 433, 123, 471, 0, 0, ""),
            new ShellRegions.Entry(143, 431, 359, 473, 0, 0, ""),
            new ShellRegions.Entry(471, 330, 578, 373, 0, 0, ""),
        };

        private static Mw2Shell _s;
        private static ShellRegions _regions;
        private static ShellSound _ambient;
        private static ShellSound _click;
        private static ShellSound _exit;
        private static ShellAnim _prevVariant, _nextVariant, _prevChassis, _nextChassis,
            _exitButton, _settings, _launch, _lab, _picture;
        private static ShellItemList _list;
        /// <summary>
        /// _bright is the remap DrawPoint uses for the row whose state is 1.
        /// </summary>
        private static byte[] _normal, _bright;
        /// <summary>
        /// Set by Leave so that a second departure in the same session does nothing; Open clears
        /// it.
        /// </summary>
        private static bool _closed;

        public static void Open(Mw2Shell s)
        {
            _s = s; var a = s.Career; _closed = false;
            InstantAction.Init(s.Data.Tables);
            s.SalvageFile = null;
            _normal = ShellSurface.MakeRemap(22);
            _bright = ShellSurface.MakeRemap(17);
            s.Anims.Clear();
            _picture = null;
            // The list must exist before its entries are indexed by InstantAction.Selected further
            // down.
            _list = List();
            _list.Init();
            InstantAction.Enter(a.Msg23C3, s.Data, a);
            s.Surface.LoadBackground(ShellPcx.Decode(s.Fix.Unpack(3)));
            // Coming back from the mission options leaves the configuration as it is.
            if (a.Msg23C3 != 49201u)
            {
                // Only a failed load clears the configuration; no warning when Msg23C3 is 49195,
                // the value this screen's exit button posts.
                if (!InstantAction.LoadParams(s.GameFolder))
                {
                    if (a.Msg23C3 != 49195u) s.Dialog("Warning: Could not load RMG config#Ok");
                    // Tick's settings case does the same clear after a failed reload.
                    Array.Clear(InstantAction.Params.Data, 0, 243);
                }
            }
            // Reseeded from the clock every time the screen opens.
            s.Data.Random.Srand((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var p = InstantAction.Params;
            // Date and pay are reset on every open, whatever was loaded, before the generator
            // reads the parameters.
            p.Date = -1; p.FailPay = 0; p.SuccessPay = 0;
            var rmg = new RandomMissionGenerator(s.Data.Tables, s.Data.Random.Rand, s.Data.ReadRmg);
            // Generate returns a result code, and ErrorText turns it into a dialog message, or
            // into null when there is nothing to report.
            int r = rmg.Generate(p);
            // Generated files replace any file already stored under the same key in the shell's
            // data.
            foreach (var file in rmg.Files) s.Data.Files[file.Key] = file.Value;
            s.Data.RmgLog = rmg.Log.ToString();
            string message = RandomMissionGenerator.ErrorText(r, s.Data.Tables);
            if (message != null) s.Dialog(message);
            Career.RenameWorld("RAN0", s.Data);
            InstantAction.Select(0, -1, 3, 0, -1);
            InstantAction.Select(1, -1, 3, 0, -1);
            _list.ClearStates();
            // InstantAction.Selected must be between 0 and 5 here. State 1 makes DrawPoint use the
            // bright remap and makes SelectedEntry return this row.
            _list.Entries[InstantAction.Selected].State = 1;
            InstantAction.ApplyAll(s.Data);
            ShowPicture(Code(InstantAction.Chassis[InstantAction.Selected]));
            // The ambient loop keeps playing until Leave releases it.
            _ambient = Sound(55, 30); _ambient.LoopForever(); _ambient.Play();
            _click = Sound(53, 50);
            _exit = Sound(57, 50);
            _prevVariant = Button("iaaprev", 437, 272, 33); _nextVariant = Button("iaanext", 528, 275, 33);
            _prevChassis = Button("iaaprev", 437, 208, 33); _nextChassis = Button("iaanext", 528, 212, 33);
             _exitButton = Button("iaaexit", 510, 440, 33);
            _settings = Button("iaamisp", 157, 440, 33);
            _launch = Button("iaalnch", 428, 393, 33);
            _lab = Button("iaamlab", 25, 440, 33);
            // This button's anim is not kept because no click changes its frame; region 8 around
            // it handles the deleting.
            Button("mlbd", 483, 340, 97);
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            // From here on, Tick runs on every shell event until Leave unregisters it.
            s.Register(Tick);
            _list.Refresh();
        }

        /// <summary>
        /// Each sound is a new ShellSound on the shell's object at the given volume; Leave releases
        /// the three that are kept.
        /// </summary>
        private static ShellSound Sound(int record, int volume)
        {
            var n = new ShellSound(_s.gameObject, _s.Db, record);
            n.SetVolume(volume);
            return n;
        }

        private static ShellAnim Button(string name, int x, int y, uint flags)
        {
            var a = new ShellAnim(_s.Anims, name, x, y, flags);
            a.Show();
            return a;
        }

        /// <summary>
        /// Chassis -1 (no mech), -2 (random mech) and any other negative value give an empty code,
        /// which ShowPicture turns into hiding the picture.
        /// </summary>
        private static string Code(int chassis)
        {
            if (chassis < 0) return "";
            return _s.Data.Tables.MechCode(chassis);
        }

        /// <summary>The chosen chassis's picture, teardown-and-rebuild on every change.</summary>
        private static void ShowPicture(string code)
        {
            // A null code leaves the current picture as it is. An empty code hides it without
            // destroying it, so a later non-empty code still tears it down.
            if (code == null) return;
            if (code.Length == 0) { _picture?.Hide(); return; }
            if (_picture != null) { _picture.Hide(); _picture.Destroy(); }
            _picture = new ShellAnim(_s.Anims, "a" + code, 441, 26, 104);
            _picture.Show();
        }

        /// <summary>Six point rows at X 32, each 200 wide and 21 high.</summary>
        private static ShellItemList List()
        {
            var l = new ShellItemList();
            // Data holds the point number 0 to 5, which every handler uses to index
            // InstantAction's per-point arrays; rows 0 and 3 have the fixed Y values 54 and 268.
            for (int i = 0; i < 6; i++)
                l.Entries.Add(new ShellItemList.Entry
                {
                    X = 32, Y = i == 0 ? 54 : i == 3 ? 268 : TwoBelow, W = 200, H = 21,
                    Remap = ShellSurface.MakeRemap(22), Data = i,
                    Draw = DrawPoint, Click = PickPoint,
                });
            return l;
        }

        /// <summary>The point's label: no mech, a random mech, the current variant when one is loaded,
        /// otherwise the chassis name and tonnage.</summary>
        private static ShellText DrawPoint(ShellItemList.Entry e)
        {
            var tables = _s.Data.Tables;
            int point = e.Data;
            int chassis = InstantAction.Chassis[point];
            string text;
            // -1 means no mech, and any other negative chassis is shown as random.
            if (chassis < 0)
                text = chassis == -1
                    ? $"Point {point}: NO MECH ASSIGNED"
                    : $"Point {point}: RANDOM MECH";
            else if (InstantAction.VariantOn[point] && InstantAction.Variants[point].Count > 0)
            {
                // The loaded variant is cached in VariantMech, which DeleteVariant reads. A failed
                // load stores null, and the label falls back to the chassis name and tonnage.
                var mek = InstantAction.FromMek(_s.Data, InstantAction.Variants[point][InstantAction.VariantIndex[point]], _s.Career);
                InstantAction.VariantMech[point] = mek;
                // Tonnage is the stored value divided by 100 with integer division, so a stored
                // 5550 shows as 55 T.
                text = mek != null ? $"Point {point}: Mech: {mek.Str(0x100, 58)} ({mek.I32(0x204) / 100} T)"
                                   : $"Point {point}: Mech: {tables.MechName(chassis)} ({tables.Mech(chassis).Tons} T)";
            }
            else
                text = $"Point {point}: Mech: {tables.MechName(chassis)} ({tables.Mech(chassis).Tons} T)";
            // Only state 1 picks the bright remap; any other state, including the 2 set by
            // PickPoint, uses the row's own remap.
            var t = new ShellText(_s.Surface, _s.Font7, text, e.X, e.Y, e.State == 1 ? _bright : e.Remap);
            t.Show(1);
            return t;
        }

        /// <summary>
        /// Makes the clicked row the selected point and shows its chassis picture; Tick refreshes
        /// the list after the call.
        /// </summary>
        private static void PickPoint(ShellItemList.Entry e)
        {
            InstantAction.Selected = e.Data;
            ShowPicture(Code(InstantAction.Chassis[e.Data]));
            e.State = 2;
        }

        private static ShellItemList.Entry SelectedEntry()
        {
            // When several rows have a positive state, the lowest-numbered one is returned.
            foreach (var e in _list.Entries) if (e.State > 0) return e;
            return null;
        }

        /// <summary>Shows the pressed frame, plays the sound (waiting for it to end when asked) and shows
        /// the released frame again.</summary>
        private static void Press(ShellAnim button, ShellSound sound, bool wait)
        {
            button.SetFrame(1);
            // Stepping the anims here lets the pressed frame be drawn before the sound plays or
            // blocks.
            _s.Anims.Step();
            // With wait set, the call blocks until the sound ends, so a departure button's sound
            // finishes before Leave releases it.
            if (wait) _s.BlockUntilEnd(sound); else sound.Play();
            button.SetFrame(0);
        }

        private static void Tick(uint ev)
        {
            var s = _s;
            if (ev == Mw2Ev.Tick)
            {
                s.Anims.Step();
                // The list and the regions are hit-tested only on a click. Without a click, region
                // stays -1 and matches no case.
                ShellItemList.Entry hit = s.MouseClicked ? _list.Hit(s.MouseX, s.MouseY) : null;
                if (hit != null) { hit.Click(hit); _list.Refresh(); }
                int region = s.MouseClicked ? _regions.Hit(s.MouseX, s.MouseY) : -1;
                switch (region)
                {
                    case 0:
                    case 1:
                    {
                        var entry = SelectedEntry();
                        // Variant stepping needs a selected point that has a real chassis.
                        if (entry == null || InstantAction.Chassis[entry.Data] < 0) break;
                        // Next is refused at the last variant: with 3 variants and index 2,
                        // nothing happens. Previous has no such check here.
                        if (region == 1 && InstantAction.VariantOn[entry.Data]
                            && InstantAction.VariantIndex[entry.Data] >= InstantAction.Variants[entry.Data].Count - 1) break;
                        ShowPicture(InstantAction.Step(s.Data, entry.Data, 0, region == 0 ? -1 : 1));
                        _list.Refresh();
                        Press(region == 0 ? _prevVariant : _nextVariant, _click, false);
                        break;
                    }
                    case 2:
                    case 3:
                    {
                        var entry = SelectedEntry();
                        // Chassis stepping needs a selected point, but the button still animates
                        // and clicks without one.
                        if (entry != null) { ShowPicture(InstantAction.Step(s.Data, entry.Data, region == 2 ? -1 : 1, 0)); _list.Refresh(); }
                        Press(region == 2 ? _prevChassis : _nextChassis, _click, false);
                        break;
                    }
                    case 4:
                        Press(_exitButton, _exit, true);
                        // Setting ev makes the check after the switch call Leave on this same
                        // tick.
                        ev = 49195u;
                        break;
                    case 5:
                        // For side 0, a negative count and a zero count each get their own
                        // message; for side 1, only zero is refused.
                        if (InstantAction.InUse(0) < 0) { s.Dialog("You must choose a mech|for yourself#Ok"); break; }
                        if (InstantAction.InUse(0) == 0) { s.Dialog("You have no mech to pilot#Ok"); break; }
                        if (InstantAction.InUse(1) == 0) { s.Dialog("You must select at least 1 enemy for combat!#Ok"); break; }
                        Press(_launch, _exit, true);
                        ev = Mw2Ev.LaunchMission;
                        break;
                    case 6:
                        // MechLab returns Mw2Ev.Tick when it refuses, which keeps the screen open.
                        ev = MechLab();
                        break;
                    case 7:
                        Press(_settings, _click, true);
                        // Reloads the parameters before leaving and clears them on failure, as
                        // Open does; 49201 then makes Open keep them on return.
                        if (!InstantAction.LoadParams(s.GameFolder)) Array.Clear(InstantAction.Params.Data, 0, 243);
                        ev = 49201u;
                        break;
                    case 8:
                        DeleteVariant();
                        break;
                }
            }
            // Any event other than a tick, whether it came from the shell or was set by a case
            // above, closes the screen.
            if (ev != Mw2Ev.Tick) Leave(ev);
        }

        /// <summary>Opens the mech lab for the selected point, refusing when no point or chassis is chosen,
        /// the mech is random, or the chassis may not be customized.</summary>
        private static uint MechLab()
        {
            var s = _s;
            var entry = SelectedEntry();
            if (entry == null) { s.Dialog("Select point first!#Ok"); return Mw2Ev.Tick; }
            InstantAction.Selected = entry.Data;
            int chassis = InstantAction.Chassis[entry.Data];
            if (chassis == -1) { s.Dialog("Select mech type first!#Ok"); return Mw2Ev.Tick; }
            if (chassis == -2) { s.Dialog("Random mechs cannot be customized!#Ok"); return Mw2Ev.Tick; }
            // The code check ignores case: ELE and ISB chassis are refused.
            string code = Code(chassis).ToUpperInvariant();
            if (code == "ELE" || code == "ISB") { s.Dialog("This mech chassis may not be customized#Ok"); return Mw2Ev.Tick; }
            // MakeLabMech reports its own failures through the dialog callback, so no message is
            // shown here.
            if (!InstantAction.MakeLabMech(s.Data, s.Career, x => s.Dialog(x))) return Mw2Ev.Tick;
            s.Anims.Step();
            // The selection is reset before 49199 is returned, and Tick passes that value to
            // Leave.
            InstantAction.Select(0, -1, -1, -1, -1);
            return 49199u;
        }

        /// <summary>Deletes the selected point's current variant: standard variants are refused; the
        /// variant is dropped from every point's set and its MEK file removed.</summary>
        private static void DeleteVariant()
        {
            var s = _s;
            var entry = SelectedEntry();
            if (entry == null) { s.Dialog("Select variant to delete first#Ok"); return; }
            int point = entry.Data;
            InstantAction.Selected = point;
            // Only a point that shows a variant can delete; a plain chassis entry cannot.
            if (!InstantAction.VariantOn[point]) { s.Dialog("Selected mech cannot be deleted#Ok"); return; }
            var mek = InstantAction.VariantMech[point];
            // A variant counts as standard when the three characters at 0x9A8 read STD, in any
            // case.
            if (mek != null && mek.Str(0x9A8, 3).ToUpperInvariant() == "STD")
            { s.Dialog("Standard variants cannot be deleted#Ok"); return; }
            // With no cached mech, the name is taken straight from the point's variant list.
            string name = mek != null ? mek.MekName : InstantAction.Variants[point][InstantAction.VariantIndex[point]];
            InstantAction.ForgetEnemyMek(s.Data, name);
            // The same name is removed from every point's list, matched without regard to case.
            for (int p = 0; p < 6; p++)
            {
                var list = InstantAction.Variants[p];
                int index = list.FindIndex(v => string.Equals(v, name, StringComparison.OrdinalIgnoreCase));
                if (index < 0) continue;
                list.RemoveAt(index);
                // Removing at or before the current index moves it back one. With A, B, C at index
                // 2, removing B leaves index 1, still C; removing C itself leaves 1, now B.
                if (index <= InstantAction.VariantIndex[p]) InstantAction.VariantIndex[p]--;
                if (InstantAction.VariantIndex[p] >= list.Count) InstantAction.VariantIndex[p] = list.Count - 1;
                // The two clamps keep the index inside the list, and at 0 when the list is empty,
                // as happens when A is removed at index 0.
                if (InstantAction.VariantIndex[p] < 0) InstantAction.VariantIndex[p] = 0;
            }
            try
            {
                // .mek is appended unless the name already ends with it in lower case.
                string file = Path.Combine(InstantAction.UserMekFolder, name.EndsWith(".mek") ? name : name + ".mek");
                if (File.Exists(file)) File.Delete(file);
            }
            catch (IOException e) { Debug.LogWarning($"MW2 instant action: {e.Message}"); }
            _list.Refresh();
        }

        private static void Leave(uint ev)
        {
            // Runs at most once per Open.
            if (_closed) return;
            _closed = true;
            var s = _s;
            _regions.Dispose(); _regions = null;
            // The parameters are saved on every departure, including launch and the mech lab.
            if (!InstantAction.SaveParams()) s.Dialog("Could not save RMG config#Ok");
            _list.Free();
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            _ambient.Release(); _exit.Release(); _click.Release();
            // The departure event is posted with 49193, and Tick is unregistered afterwards.
            s.Post(ev, 49193u);
            s.Unregister();
        }
    }
}
