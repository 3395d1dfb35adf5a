/*
 * Runs the screen where the player assigns mechs to the unit's pilots and toggles an aerotech
 * before launch. Open loads the background, sounds and button animations, then builds two item
 * lists: a roster with a header row followed by a name entry and a mech entry per pilot, and an
 * extras list made of the funds list plus an aerotech row. Tick, registered last by Open, steps
 * animations each frame, passes clicks to list entries and reacts to the exit and previous/next
 * regions. Leaving is gated by MayLeave, and teardown frees everything, builds the launch roster
 * and posts the event onward. All state lives in static fields, which Open sets before Tick uses
 * them.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MW2.Shell
{
    public static class DutyRosterScreen
    {
        private static Mw2Shell _s;
        private static ShellRegions _regions;
        private static ShellSound _select, _cycle, _ambient, _exit;
        private static ShellAnim _cash, _exitButton, _prev, _next, _picture;
        private static ShellItemList _roster, _extras;
        private static byte[] _normal, _selected;

        /// <summary>
        /// Tick treats a hit on index 0 as the exit button and hits on indexes 2 and 3 as the
        /// previous and next mech buttons.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(500,430,602,475),
            new ShellRegions.Entry(394,430,499,475),
            new ShellRegions.Entry(427,289,523,340),
            new ShellRegions.Entry(524,289,615,340),
        };

        public static void Open(Mw2Shell s, uint previous)
        {
            _s = s;
            Career career = s.Career;
            _normal = ShellSurface.MakeRemap(22);
            _selected = ShellSurface.MakeRemap(17);
            _picture = null;
            s.Anims.Clear();
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(35)));
            _select = Sound(52, 20);
            _cycle = Sound(53, 20);
            _ambient = Sound(96, 30);
            _ambient.LoopForever();
            _ambient.Play();
            _exit = Sound(57, 30);

            // With no mechs the screen never registers Tick: it shows the dialog, releases the
            // sounds just created and posts career.Msg23C3 straight away.
            if (career.UnitMechs.Count == 0)
            {
                s.Dialog("There are no mechs to assign!#Ok", null);
                Release();
                s.Post(career.Msg23C3, 49189);
                return;
            }

            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            _cash = new ShellAnim(s.Anims, "cashboxd", 470, 0, 33, 0);
            if (career.Mode == 1)
                _cash.Show();
            _exitButton = new ShellAnim(s.Anims, "bdrexit", 509, 440, 33, 0); _exitButton.Show();
            _prev = new ShellAnim(s.Anims, "bdrprev", 439, 298, 33, 0); _prev.Show();
            _next = new ShellAnim(s.Anims, "bdrnext", 527, 299, 33, 0); _next.Show();
            _roster = Roster(37, 89);
            _roster.Init();
            // Entry 0 is the header and each pilot adds a name entry then a mech entry, so
            // Entries[2] is the first pilot's mech; the count exceeds 2 only when at least one
            // pilot exists. ClickMech plays the select sound and shows that pilot's mech picture.
            if (_roster.Entries.Count > 2)
            {
                _roster.Entries[2].State = 1;
                ClickMech(_roster.Entries[2]);
            }

            _roster.Refresh();
            _extras = Extras();
            _extras.Init();
            s.Register(Tick);
        }

        private static ShellSound Sound(int record, int volume)
        {
            var sound = new ShellSound(_s.gameObject, _s.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        private static ShellText Draw(ShellFont font, string text, int x, int y, byte[] remap)
        {
            var shown = new ShellText(_s.Surface, font, text, x, y, remap);
            shown.Show(1);
            return shown;
        }

        private static ShellItemList Roster(int x, int y)
        {
            Mw2Shell s = _s;
            var roster = new ShellItemList();
            int lineHeight = s.Font7.Height;
            int rowHeight = s.Font11.Height;
            // Header row, centred on x = 210; Data -1 makes ClickMech ignore it.
            roster.Entries.Add(new ShellItemList.Entry {
                X = 210 - s.Font7.Width("MechWarrior Assignment") / 2,
                Y = y,
                H = lineHeight + 5,
                Remap = _normal,
                Data = -1,
                Data2 = -1,
                State = -1,
                Draw = entry => Draw(s.Font7, "MechWarrior Assignment", entry.X, entry.Y, entry.Remap) });
            for (int i = 0; i < s.Career.UnitPilots.Count; i++)
            {
                // Pilot rows start below the header line. For example, with y = 89, a Font7 height
                // of 10 and a Font11 height of 12, pilot 0 sits at 111 and pilot 1 at 123.
                int rowY = y + lineHeight + (i + 1) * rowHeight;
                roster.Entries.Add(new ShellItemList.Entry {
                    X = x,
                    Y = rowY,
                    W = 0,
                    H = rowHeight + 5,
                    Remap = _normal,
                    Data = i,
                    Data2 = -1,
                    State = -1,
                    Draw = entry => Draw(s.Font11, s.Career.UnitPilots[entry.Data].Name, entry.X, entry.Y, entry.Remap) });
                // The mech entry shares its pilot's row and index; only this entry of the pair has
                // a Click handler.
                roster.Entries.Add(new ShellItemList.Entry {
                    X = 150,
                    Y = rowY,
                    W = 230,
                    H = rowHeight + 5,
                    Remap = _normal,
                    Data = i,
                    Data2 = 0,
                    State = -1,
                    Draw = DrawMech,
                    Click = ClickMech });
            }
            return roster;
        }

        private static ShellText DrawMech(ShellItemList.Entry e)
        {
            Career career = _s.Career;
            PilotRecord pilot = career.UnitPilots[e.Data];
            // A pilot's mech is found by matching PilotId, so the pilot has no mech when no mech
            // record points at it.
            MechRecord mech = career.UnitMechs.Find(m => m.PilotId == pilot.Id);
            string text;
            if (mech == null)
                text = "no mech assigned";
            else if (mech.Str(256, 58).Length == 0)
            {
                int mechIndex = _s.Data.Tables.FindMech(mech.MekName, 71);
                text = "piloting " + (mechIndex >= 0 ? _s.Data.Tables.MechName(mechIndex) : "");
            }
            else
                text = "piloting " + mech.Str(256, 58);
            // State 1 draws with the selected remap, and every other state uses the entry's own
            // remap.
            return Draw(_s.Font11, text, e.X, e.Y, e.State == 1 ? _selected : e.Remap);
        }

        private static void ClickMech(ShellItemList.Entry e)
        {
            // Rows with a negative Data, such as the header, do nothing.
            if (e.Data < 0)
                return;
            _select.Play();
            Career career = _s.Career;
            MechRecord mech = career.UnitMechs.Find(m => m.PilotId == career.UnitPilots[e.Data].Id);
            // An empty code, meaning no mech, only hides the current picture.
            ShowPicture(mech != null ? mech.Code : "");
            e.State = 2;
        }

        private static void ShowPicture(string code)
        {
            // The hidden picture is kept rather than destroyed, and is destroyed later when the
            // next real picture replaces it.
            if (code.Length == 0)
            {
                _picture?.Hide();
                return;
            }
            if (_picture != null)
            {
                _picture.Hide();
                _picture.Destroy();
            }
            // The animation name is the mech code prefixed with "a".
            _picture = new ShellAnim(_s.Anims, "a" + code, 440, 114, 104, 0);
            _picture.Show();
        }

        private static ShellItemList Extras()
        {
            Mw2Shell s = _s;
            Career career = s.Career;
            // The aerotech label and row are appended after the funds entries returned by
            // PersonnelScreen.FundsList.
            ShellItemList extras = PersonnelScreen.FundsList(s);
            var label = new ShellItemList.Entry {
                X = 37,
                Y = 314,
                Remap = _normal,
                Draw = entry => career.DropShipSlots >= 3 && career.UnitTechs.Count >= 1
                    ? Draw(s.Font11, "Aerotech:", entry.X, entry.Y, entry.Remap)
                    : null };
            extras.Entries.Add(label);
            var tech = new ShellItemList.Entry {
                X = 37,
                Remap = _normal,
                Data = 0,
                Draw = DrawTech,
                Click = ClickTech };
            extras.Entries.Add(tech);
            label.H = s.Font11.Height;
            // Places the aerotech row two label heights plus 2 below the label. With a Font11
            // height of 12 that is 314 + 24 + 2 = 340.
            tech.Y = label.Y + label.H * 2 + 2;
            return extras;
        }

        private static ShellText DrawTech(ShellItemList.Entry e)
        {
            Career career = _s.Career;
            // With fewer than 3 drop ship slots the tech's assignment flag in Data[44] is cleared
            // on every draw, so no aerotech stays assigned.
            if (career.DropShipSlots < 3)
            {
                if (career.UnitTechs.Count > 0)
                    career.UnitTechs[e.Data].Data[44] = 0;
                return null;
            }
            if (career.UnitTechs.Count < 1)
                return null;
            TechRecord tech = career.UnitTechs[e.Data];
            string text = tech.Name.ToUpperInvariant() + " " +
                (tech.Data[44] == 1 ? "assigned" : "not assigned");
            return Draw(_s.Font11, text, e.X, e.Y, e.State == 1 ? _selected : e.Remap);
        }

        private static void ClickTech(ShellItemList.Entry e)
        {
            Career career = _s.Career;
            // Clicks do nothing unless there are more than 2 drop ship slots, the same threshold
            // under which DrawTech hides the row.
            if (career.DropShipSlots <= 2)
                return;
            // Any accepted click marks the career as started, even when there is no tech to
            // toggle.
            career.Started = true;
            if (career.UnitTechs.Count > 0)
            {
                TechRecord tech = career.UnitTechs[e.Data];
                // Toggles the assignment flag and mirrors it in the entry state: 2 when assigned,
                // 0 when not.
                if (tech.Data[44] == 1)
                {
                    e.State = 0;
                    tech.Data[44] = 0;
                }
                else
                {
                    e.State = 2;
                    tech.Data[44] = 1;
                }
            }
            _select.Play();
        }

        private static void Cycle(PilotRecord pilot, int step)
        {
            MechRecord next;
            // A false result from CycleMech means no other mech is available; the picture then
            // stays unchanged.
            if (!_s.Career.CycleMech(pilot, step, out next))
            {
                _s.Dialog("There are no more mechs in inventory#Ok", null);
                return;
            }
            ShowPicture(next != null ? next.Code : "");
        }

        private static int Crew()
        {
            Career career = _s.Career;
            // Counts non-player pilots holding a mech. At 3 or more a warning dialog appears, but
            // the count from CrewCountForLaunch is still returned.
            if (career.UnitPilots.Count(p => p.MechId != -1 && !p.Player) >= 3)
                _s.Dialog("You may assign a max of 2 starmates!", null);
            return career.CrewCountForLaunch();
        }

        /// <summary>
        /// The sound flag plays the exit sound on refusal; the Byte23BA check in Tick passes false
        /// so that its check stays silent.
        /// </summary>
        private static bool MayLeave(bool sound)
        {
            Career career = _s.Career;
            if (!career.PlayerHasMech())
            {
                if (sound)
                    _exit.Play();
                _s.Dialog("You must assign yourself a mech!#Ok", null);
                return false;
            }
            // The crew count must not exceed the drop ship slots; for example 4 crew against 3
            // slots refuses to leave.
            if (career.DropShipSlots < Crew())
            {
                if (sound)
                    _exit.Play();
                _s.Dialog("You can assign only " + career.DropShipSlots + " starmates|for this mission#Ok", null);
                return false;
            }
            return true;
        }

        private static void Tick(uint ev)
        {
            Mw2Shell s = _s;
            Career career = s.Career;
            // Mw2Ev.Tick is the per-frame event. Any other event skips input handling and tears the
            // screen down.
            if (ev == Mw2Ev.Tick)
            {
                s.Anims.Step();
                bool clicked = s.MouseClicked;
                if (clicked)
                {
                    ShellItemList.Entry hit = _roster.Hit(s.MouseX, s.MouseY);
                    if (hit != null)
                    {
                        hit.Click(hit);
                        _roster.Refresh();
                    }
                    hit = _extras.Hit(s.MouseX, s.MouseY);
                    if (hit != null)
                    {
                        hit.Click(hit);
                        _extras.Refresh();
                    }
                }
                int part = _regions.Hit(s.MouseX, s.MouseY);
                // The exit button shows its pressed frame before the check and returns to frame 0
                // if leaving is refused.
                if (part == 0 && clicked)
                {
                    _exitButton.SetFrame(1);
                    s.Anims.Step();
                    if (MayLeave(true))
                    {
                        s.BlockUntilEnd(_exit);
                        // Changing ev away from Mw2Ev.Tick is what lets the teardown below run.
                        ev = 49206u;
                    }
                    else
                        _exitButton.SetFrame(0);
                }
                else if ((part == 2 || part == 3) && clicked)
                {
                    _cycle.Play();
                    ShellAnim button = part == 2 ? _prev : _next;
                    button.SetFrame(1);
                    s.Anims.Step();
                    // SelectedData gives the selected roster entry's pilot index, or -1 when
                    // nothing is selected.
                    int selected = _roster.SelectedData();
                    if (selected == -1)
                        s.Dialog("Select pilot first#Ok", null);
                    else
                        Cycle(career.UnitPilots[selected], part == 2 ? -1 : 1);
                    _roster.Refresh();
                    button.SetFrame(0);
                }
            }
            // When Byte23BA is set, a failed leave check turns any pending event back into a tick
            // so the screen stays open. The flag is cleared either way, and a passing check does
            // not by itself close the screen.
            if (career.Byte23BA)
            {
                if (!MayLeave(false))
                    ev = Mw2Ev.Tick;
                career.Byte23BA = false;
            }
            if (ev == Mw2Ev.Tick)
                return;
            // Teardown frees regions, lists, animations and draw hooks, then releases the sounds.
            // Only after that does it build the launch roster from the final assignments and post
            // the event.
            _regions.Dispose();
            _regions = null;
            _extras.Free();
            _roster.Free();
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            Release();
            career.BuildLaunchRoster(s.Data);
            s.Post(ev, 49189);
            s.Unregister();
        }

        private static void Release()
        {
            // Null-conditional calls let this run from Open's early exit, and no field is nulled
            // afterwards.
            _select?.Release();
            _cycle?.Release();
            _ambient?.Release();
            _exit?.Release();
        }
    }
}
