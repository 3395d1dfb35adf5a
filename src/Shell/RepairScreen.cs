/*
 * Runs the Mech repair screen as static handlers over shared static state. Open loads the
 * background, sounds, click regions, section art, buttons, the info column and the funds lines,
 * then registers Tick with the shell. Each Tick steps the animations and sends a mouse click first
 * to the info column lines and then to the click regions. Region hits become section marking,
 * repairs, undo or Mech cycling through MechRepair, and each change is followed by a redraw of the
 * info lines, the price and balance, and the section art. Leaving passes through Accept and then
 * Leave, which refits the Mech, frees the screen's regions, lists, animations and sounds, and
 * posts the next event.
 */
using System;

namespace MW2.Shell
{
    /// <summary>
    /// Mech Repair: one Mech of the unit at a time. The player marks a section by
    /// clicking the section art or the section line, then repairs armor, internals
    /// or a critical item. Costs are checked against the career's funds, and the
    /// price and balance lines follow the pending repairs. Leaving, or cycling to
    /// another Mech, first asks to accept or undo the repairs. The repair work
    /// itself is MechRepair's.
    /// </summary>
    public static class RepairScreen
    {
        /// <summary>
        /// These are passed as Y to info column entries in place of a coordinate: Below on most
        /// lines, TwoBelow on the first critical line.
        /// </summary>
        const int Below = unchecked((int)0x80000011), TwoBelow = unchecked((int)0x80000022), Same = unchecked((int)0x80000000);

        /// <summary>
        /// The region index Tick switches on is the number in each trailing comment minus 8: accept
        /// is 0, next 2, prev 3, repair all 4, clear all 5 and repair item 6. The eight section
        /// boxes are 8 to 15. Index 7 is disabled right after the regions are built.
        /// </summary>
        static readonly ShellRegions.Entry[] Spots = new ShellRegions.Entry[]
        {
            new ShellRegions.Entry( 500, 427,  602, 475, 0, 0, ""),  //  8 accept
            new ShellRegions.Entry( 400, 427,  499, 475, 0, 0, ""),  //  9 cancel
            new ShellRegions.Entry( 537, 321,  631, 365, 0, 0, ""),  // 10 next
            new ShellRegions.Entry( 443, 321,  536, 365, 0, 0, ""),  // 11 prev
            new ShellRegions.Entry(  47, 389,  190, 423, 0, 0, ""),  // 12 repair all
            new ShellRegions.Entry(  47, 424,  190, 461, 0, 0, ""),  // 13 clear all
            new ShellRegions.Entry( 283, 381,  383, 414, 0, 0, ""),  // 14 repair item
            new ShellRegions.Entry( 283, 415,  383, 446, 0, 0, ""),  // 15 clear repair data
            new ShellRegions.Entry( 104, 122,  135, 157, 0, 0, ""),  // 16 head
            new ShellRegions.Entry( 164, 121,  218, 228, 0, 0, ""),  // 17 left arm
            new ShellRegions.Entry(  18, 121,   67, 228, 0, 0, ""),  // 18 right arm
            new ShellRegions.Entry(  99, 156,  140, 229, 0, 0, ""),  // 19 center torso
            new ShellRegions.Entry( 135, 101,  163, 156, 0, 0, ""),  // 20 left torso
            new ShellRegions.Entry(  74, 101,  104, 156, 0, 0, ""),  // 21 right torso
            new ShellRegions.Entry( 143, 228,  231, 381, 0, 0, ""),  // 22 left leg
            new ShellRegions.Entry(   7, 228,  107, 381, 0, 0, ""),  // 23 right leg
        };

        // Click spot → section; the section art sits at SectionX/SectionY.
        static readonly int[] SpotSection = { 0, 5, 4, 2, 3, 1, 7, 6 };
        /// <summary>
        /// The section tables are indexed by section number 0 to 7, in the order SectionNames
        /// spells out. SpotSection maps a region index minus 8 to that number; for example, the
        /// left arm box, region 9, gives SpotSection[1] = 5, Left Arm.
        /// </summary>
        static readonly string[] SectionAnims = { "head", "rtor", "ctor", "ltor", "rarm", "larm", "rleg", "lleg" };
        static readonly int[] SectionX = { 105, 75, 88, 120, 26, 154, 11, 129 };
        static readonly int[] SectionY = { 122, 108, 154, 107, 126, 126, 173, 173 };
        static readonly string[] SectionNames = { "Head", "Right Torso", "Center Torso", "Left Torso", "Right Arm", "Left Arm", "Right Leg", "Left Leg" };
        /// <summary>
        /// There is one sprite per section, created in Open. An unmarked section shows the frame
        /// equal to its state, and a marked one shows state plus 3.
        /// </summary>
        static readonly ShellAnim[] _sections = new ShellAnim[8];

        static Mw2Shell _s;
        /// <summary>
        /// Holds Mech and Pristine; the armor, internals and critical lines compare the first
        /// against the second.
        /// </summary>
        static MechRepair _r;
        static ShellRegions _regions;
        static ShellSound _sectionSound, _click, _select, _repair, _ambient, _exit;
        static ShellAnim _accept, _repairAll, _clear, _repairItem, _next, _prev, _picture;
        static ShellItemList _info, _funds;
        static ShellItemList.Entry _armor, _internals, _price, _balance;
        /// <summary>
        /// These remaps are built in Open. _good and _bad colour section lines by damage state and
        /// critical lines by whether a replacement is found.
        /// </summary>
        static byte[] _normal, _selected, _good, _bad;
        static int _shown;              // section sprite currently swapped to the marked frame
        /// <summary>
        /// Press sets this flag; on the next Tick without a click, every button returns to frame 0.
        /// </summary>
        static bool _buttonsDown;
        /// <summary>
        /// Set once Leave has run, so a second Leave call and the rest of a Tick after leaving do
        /// nothing.
        /// </summary>
        static bool _closed;

        /// <summary>Opens the repair screen, or leaves at once when the unit has
        /// no Mechs.</summary>
        public static void Open(Mw2Shell s)
        {
            _s = s;
            Career c = s.Career;
            // Every field is static and outlives the screen, so state from an earlier visit is
            // reset here.
            _closed = false;
            _shown = -1;
            _buttonsDown = false;
            // Clears the leave request flag that Tick checks, so a stale request does not open the
            // accept dialog on the first tick.
            c.Byte23BA = false;
            _normal = ShellSurface.MakeRemap(22);
            _selected = ShellSurface.MakeRemap(17);
            _good = ShellSurface.MakeRemap(34);
            _bad = ShellSurface.MakeRemap(58);

            // The same test picks the background record, 39 or 13, and the button art prefix, b or
            // d.
            bool built = c.Msg23C3 == 0xc032;
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(built ? 39 : 13)));

            // With no Mechs, the screen posts its event and returns before any sound, region or
            // Tick handler exists, so Tick and Leave never run for this visit.
            if (c.UnitMechs.Count == 0)
            {
                s.Dialog("You have no Mechs to repair!#Ok");
                s.Post(c.Msg23C3, 0xc028);
                return;
            }

            // A volume of -1 keeps each sound's default volume.
            _sectionSound = Sound(51, 40);
            _click = Sound(53, -1);
            _select = Sound(52, -1);
            _repair = Sound(103, -1);
            _ambient = Sound(55, 17);
            _ambient.LoopForever();
            _exit = Sound(57, 40);

            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            _regions.Disable(7);                         // 15 clear repair data

            // The previous screen's animations are cleared before the section sprites and buttons
            // are added.
            s.Anims.Clear();
            for (int i = 0; i < 8; i++)
                _sections[i] = new ShellAnim(s.Anims, SectionAnims[i], SectionX[i], SectionY[i], 0x21, 0);
            string set = built ? "b" : "d";
            _accept = Button(set + "accept", 509, 440);
            _repairAll = Button(set + "repaira", 54, 389);
            _clear = Button(set + "cleara", 54, 424);
            _repairItem = Button(set + "repairi", 292, 384);
            _next = Button(set + "nextr", 546, 330);
            _prev = Button(set + "prevr", 452, 326);
            _picture = null;

            // PartReplaced lets MechRepair play the repair sound when it replaces a part.
            _r = new MechRepair(c, s.Data.Tables) { PartReplaced = () => _repair.Play() };
            // Open runs before ShowPicture and ShowSections, which read _r.Mech.
            _r.Open();
            ShowPicture();
            ShowSections();
            // An out-of-range marked section falls back to the head.
            if (_r.Section < 0 || _r.Section > 7)
                _r.Mech.SetI32(868, 0);
            else
                _shown = _r.Section;

            // The info column and funds lines are built last. UpdatePrice then fills in the price
            // and balance, and only after that is Tick registered.
            _ambient.Play();
            _info = Info();
            _info.Init();
            _funds = ShellFunds.Build(s, 22, 35, out _price, out _balance);
            _funds.Init();
            UpdatePrice();
            s.Register(Tick);
        }

        /// <summary>
        /// Volume is applied only when it is zero or more.
        /// </summary>
        static ShellSound Sound(int record, int volume)
        {
            var snd = new ShellSound(_s.gameObject, _s.Db, record);
            if (volume >= 0) snd.SetVolume(volume);
            return snd;
        }

        /// <summary>
        /// Buttons start on frame 0; Press switches them to frame 1.
        /// </summary>
        static ShellAnim Button(string name, int x, int y)
        {
            var b = new ShellAnim(_s.Anims, name, x, y, 0x21, 0);
            b.Show();
            return b;
        }

        static ShellText Draw(ShellFont font, string text, int x, int y, byte[] remap)
        {
            var t = new ShellText(_s.Surface, font, text, x, y, remap);
            t.Show(1);
            return t;
        }

        static MechRecord Mech { get { return _r.Mech; } }
        static ShellTables Tables { get { return _s.Data.Tables; } }

        /// <summary>The picture follows the marked Mech.</summary>
        static void ShowPicture()
        {
            // The old picture is hidden and destroyed before the new one is made, so cycling Mechs
            // never leaves two pictures up.
            if (_picture != null)
            {
                _picture.Hide();
                _picture.Destroy();
            }
            // The animation name is "a" followed by the Mech's code.
            _picture = new ShellAnim(_s.Anims, "a" + Mech.Code, 454, 142, 0x68, 0);
            _picture.Show();
        }

        /// <summary>The section art for the Mech at each section's damage frame,
        /// and the marked section's own frame. A destroyed section is hidden
        /// unless it is marked.</summary>
        static void ShowSections()
        {
            // Example: a section in state 1 draws frame 1, or frame 4 when it is marked. A section
            // in state 3 is hidden unless marked, in which case it shows frame 6.
            for (int i = 0; i < 8; i++)
            {
                ShellAnim a = _sections[i];
                int state = Mech.SectionState(i);
                bool marked = i == Mech.I32(868);
                if (state == 3)
                {
                    // _shown is updated here so MarkSection later knows which sprite to restore.
                    if (marked) { a.SetFrame(6); a.Show(); _shown = Mech.I32(868); }
                    else a.Hide();
                }
                else
                {
                    if (marked) { a.SetFrame(state + 3); _shown = Mech.I32(868); }
                    else a.SetFrame(state);
                    a.Show();
                }
            }
        }

        /// <summary>Only the two sections whose state the marker changed are redrawn.</summary>
        static void MarkSection()
        {
            // -1 means no sprite is marked yet. Otherwise the old sprite returns to its plain
            // frame, or is hidden if its state is 3.
            if (_shown != -1)
            {
                ShellAnim old = _sections[_shown];
                int state = Mech.SectionState(_shown);
                if (state == 3) old.Hide(); else { old.SetFrame(state); old.Show(); }
            }
            // Example: moving the mark from Head, state 0, to Left Arm, state 2, puts the head
            // back to frame 0 and the left arm on frame 5.
            ShellAnim now = _sections[_r.Section];
            now.SetFrame(Mech.SectionState(_r.Section) + 3);
            now.Show();
            _shown = _r.Section;
        }

        static void PickSection(int section)
        {
            // The section is stored in the Mech record first. The early return only skips the
            // sound and the redraw when that section is already shown.
            Mech.SetI32(868, section);
            if (_shown == section) return;
            _sectionSound.Play();
            MarkSection();
            // The armor, internals and critical lines all read the marked section, so any
            // selection made in the old section is cleared.
            _info.ClearStates();
            _info.Refresh();
        }

        static void UpdatePrice()
        {
            int complete = _r.Pending();
            _price.Data = complete;
            _balance.Data = _s.Career.Funds - complete;
            ShellFunds.ShowPrice(_funds, true);
        }

        /// <summary>The info column: name, section, Mech data, armor and
        /// internals lines and the critical status list.</summary>
        static ShellItemList Info()
        {
            // Entry order matters, because RepairSelection takes the first entry whose state is
            // above zero. Entries without Draw are blank spacer lines.
            var l = new ShellItemList();
            void Add(ShellItemList.Entry entry) { l.Entries.Add(entry); }
            Add(new ShellItemList.Entry { X = 535, Y = 84, Remap = _normal,
                Draw = DrawName });
            // Clicking the section name moves the mark to the next section.
            Add(new ShellItemList.Entry { X = 253, Y = 74, W = 100, Remap = _selected,
                Draw = DrawSection, Click = NextSection });
            Add(new ShellItemList.Entry { X = 253, Y = Below, Remap = _normal });
            Add(new ShellItemList.Entry { X = 253, Y = Below, Remap = _normal,
                Draw = e => Draw(_s.Font11, String.Format("Tech Year: {0}", Mech.TechYear), e.X, e.Y, e.Remap) });
            Add(new ShellItemList.Entry { X = 253, Y = Below, Remap = _normal,
                Draw = e => Draw(_s.Font11, "Value: " + Debriefing.Money(
                    ShellEconomy.MechPrice(Mech, _s.Career.Year, Tables)), e.X, e.Y, e.Remap) });
            Add(new ShellItemList.Entry { X = 253, Y = Below, Remap = _normal });
            Add(new ShellItemList.Entry { X = 253, Y = Below, Remap = _normal });

            // _armor and _internals are kept in fields so RepairSelection can tell which line is
            // selected.
            _armor = new ShellItemList.Entry { X = 253, Y = Below, W = 100, Remap = _normal,
                Draw = DrawArmor, Click = PickLine };
            Add(_armor);
            _internals = new ShellItemList.Entry { X = 253, Y = Below, W = 100, Remap = _normal,
                Data = 1, Draw = DrawInternals, Click = PickLine };
            Add(_internals);
            for (int i = 0; i < 3; i++) Add(new ShellItemList.Entry { X = 253, Y = Below, Remap = _normal });
            Add(new ShellItemList.Entry { X = 253, Y = Below, Remap = _normal,
                Draw = e => Draw(_s.Font7, "CRITICAL STATUS", e.X + 17, e.Y, e.Remap) });
            // There are twelve critical lines, one per slot. Data holds the slot number 0 to 11,
            // which DrawCritical and PickCritical read.
            for (int i = 0; i < 12; i++)
                Add(new ShellItemList.Entry { X = 253, Y = i == 0 ? TwoBelow : Below, W = 100, Remap = _normal,
                    Data = i, Draw = DrawCritical, Click = PickCritical });
            return l;
        }

        /// <summary>The Mech's own name, else the name from the mechs table;
        /// the first word is dropped when it is too wide, and the name is centred.</summary>
        static ShellText DrawName(ShellItemList.Entry e)
        {
            // An empty stored name falls back to the mechs table, and a Mech not found there draws
            // an empty name.
            string name = Mech.Str(0x100, 0x3a);
            if (name.Length == 0)
            {
                int row = Tables.FindMech(Mech.MekName, 0x47);
                name = row >= 0 ? Tables.MechName(row) : "";
            }
            // Centring subtracts half the text width from the entry's X of 535.
            name = SkipFirstWord(name, _s.Font6, 166);
            return Draw(_s.Font6, name, e.X - _s.Font6.Width(name) / 2, e.Y, _selected);
        }

        static string SkipFirstWord(string text, ShellFont font, int width)
        {
            // Example: if "Alpha Beta Gamma" is wider than the limit, it becomes "Beta Gamma". A
            // single word, or a name with nothing after its first spaces, is kept whole, and at
            // most one word is dropped.
            if (font.Width(text) <= width) return text;
            int i = 0;
            while (i < text.Length && text[i] != ' ') i++;
            while (i < text.Length && text[i] == ' ') i++;
            return i >= text.Length ? text : text.Substring(i);
        }

        static ShellText DrawSection(ShellItemList.Entry e)
        {
            return Draw(_s.Font11, SectionNames[_r.Section], e.X, e.Y, e.Remap);
        }

        static byte[] SectionRemap(ShellItemList.Entry e)
        {
            // A selected line always uses the selected remap. Otherwise the colour follows the
            // marked section's state: 1 is good, 2 or 3 is bad, and anything else is normal.
            if (e.State == 1) return _selected;
            switch (Mech.SectionState(_r.Section))
            {
                case 1: return _good;
                case 2: return _bad;
                case 3: return _bad;
                default: return _normal;
            }
        }

        static ShellText DrawArmor(ShellItemList.Entry e)
        {
            // Sections sit 18 apart from offset 2272: internals at +0, front armor at +8 and rear
            // armor at +12. Example: section 2 gives 2308, with front at 2316 and rear at 2320.
            int off = 2272 + _r.Section * 18;
            MechRecord mech = Mech, pristine = _r.Pristine;
            // A negative pristine rear value is shown as "rear: None".
            string text = pristine.I32(off + 12) < 0
                ? String.Format("ARMOR: front: {0}/{1}  rear: None",
                    mech.I32(off + 8), pristine.I32(off + 8))
                : String.Format("ARMOR: front: {0}/{1}  rear: {2}/{3}",
                    mech.I32(off + 8), pristine.I32(off + 8), mech.I32(off + 12), pristine.I32(off + 12));
            return Draw(_s.Font11, text, e.X, e.Y, SectionRemap(e));
        }

        static ShellText DrawInternals(ShellItemList.Entry e)
        {
            // Shows the current internals over the pristine value, both read at the section's base
            // offset.
            return Draw(_s.Font11, String.Format("INTERNALS: {0}/{1}",
                Mech.I32(2272 + _r.Section * 18),
                _r.Pristine.I32(2272 + _r.Section * 18)), e.X, e.Y, SectionRemap(e));
        }

        /// <summary>Absent pristine slots draw nothing.</summary>
        static ShellText DrawCritical(ShellItemList.Entry e)
        {
            // A negative pristine handle draws nothing, zero draws a dash, and a positive handle
            // draws the part's name.
            int handle = _r.Pristine.Crit(_r.Section, e.Data);
            if (handle < 0) return null;
            if (handle == 0) return Draw(_s.Font11, "-", e.X, e.Y, _normal);
            byte[] remap = _normal;
            // When the Mech's own handle in that slot is below 1, the colour shows whether
            // Replacement finds a part: good if it does, bad if not. A selected line overrides
            // this.
            if (Mech.Crit(_r.Section, e.Data) < 1 && handle > 0)
            {
                int count;
                remap = _r.Replacement(handle, false, out count) ? _good : _bad;
            }
            if (e.State == 1) remap = _selected;
            return Draw(_s.Font11, MechRepair.CriticalName(handle, Tables), e.X, e.Y, remap);
        }

        static void NextSection(ShellItemList.Entry e)
        {
            _sectionSound.Play();
            // Sections wrap from 7 back to 0. Tick refreshes the info column after any line click,
            // so no refresh is done here.
            int section = _r.Section + 1;
            Mech.SetI32(868, section > 7 ? 0 : section);
            _info.ClearStates();
            MarkSection();
        }

        /// <summary>The armor or internals line: only one line is selected.</summary>
        static void PickLine(ShellItemList.Entry e)
        {
            _info.ClearStates();
            // State 2 marks armor or internals. Critical lines use state 1, which is what
            // RepairSelection's critical branch searches for.
            e.State = 2;
            _select.Play();
        }

        /// <summary>A critical line: the same handle's other lines light up with it.</summary>
        static void PickCritical(ShellItemList.Entry e)
        {
            int handle = _r.Pristine.Crit(_r.Section, e.Data);
            // Clicking a slot with no part, or a dash, does nothing and keeps the current
            // selection.
            if (handle <= 0) return;
            _info.ClearStates();
            // Handles 7850 and 7800 light only the clicked line. Any other handle lights every
            // critical line in the section that holds the same handle.
            if (handle == 7850 || handle == 7800)
                e.State = 1;
            else
                foreach (ShellItemList.Entry c in _info.Entries)
                    if (c.Click == PickCritical && c.Data >= 0 && _r.Pristine.Crit(_r.Section, c.Data) == handle)
                        c.State = 1;
            _select.Play();
        }

        /// <summary>When the Mech was changed, asks whether to accept the repairs;
        /// without the funds, offers to undo them, and a refusal keeps the screen.</summary>
        static void Accept(Action<bool> done)
        {
            // A zero byte at 2508 of the Mech data skips the dialog and reports success at once;
            // Tick uses the same test to ignore clear all.
            if (Mech.Data[2508] == 0) { done(true); return; }
            UpdatePrice();
            // Answer 1 (No) undoes the pending repairs and still lets the caller go on. Only Yes
            // goes on to the funds check.
            _s.Dialog("Accept repairs?#Yes|No", a =>
            {
                if (a == 1)
                {
                    _click.Play();
                    _r.Undo();
                    done(true);
                    return;
                }
                // If Answer(0) returns true, the caller proceeds. If it returns false, a second
                // dialog follows: Yes undoes and proceeds, and No reports false so the caller
                // stays on the screen.
                if (_r.Answer(0)) { done(true); return; }
                _s.Dialog("Insufficient Funds!|Undo customizations?#Yes|No", b =>
                {
                    _click.Play();
                    if (b == 0) { _r.Undo(); done(true); }
                    else done(false);
                });
            });
        }

        /// <summary>The price and balance lines, the repair column and the sections.</summary>
        static void Redraw()
        {
            _info.Refresh();
            UpdatePrice();
            ShowSections();
        }

        static void Press(ShellAnim button)
        {
            _buttonsDown = true;
            button.SetFrame(1);
            // Stepping the animations here shows the pressed frame before the action that follows
            // runs.
            _s.Anims.Step();
            _click.Play();
        }

        static void RepairSelection()
        {
            Career c = _s.Career;
            ShellItemList.Entry line = null;
            // The first entry with any state wins. Every pick clears all states first, so only one
            // kind of line is selected at a time.
            foreach (ShellItemList.Entry e in _info.Entries)
                if (e.State > 0) { line = e; break; }
            if (line == null) { _s.Dialog("Select critical to repair first.#Ok"); return; }
            int section = _r.Section;
            if (line == _armor)
            {
                // Armor and criticals both need the internals done first. Armor and internals are
                // each called once with true, the result is compared with the funds, and then they
                // are called again with false. Example: a cost of 5,000 against funds of 4,000
                // stops at the dialog.
                if (!_r.InternalsDone()) { _s.Dialog("Internals must be repaired first!#Ok"); return; }
                int complete = _r.Armor(Mech, _r.Pristine, section, true);
                if (c.Funds < complete) { _s.Dialog("Insufficient funds|for complete repair!#Ok"); return; }
                // The repair sound plays only when the cost is above zero.
                if (complete > 0) _repair.Play();
                _r.Armor(Mech, _r.Pristine, section, false);
            }
            else if (line == _internals)
            {
                int complete = _r.Internal(Mech, _r.Pristine, section, true);
                if (c.Funds < complete) { _s.Dialog("Insufficent funds|for complete repair!#Ok"); return; }
                if (complete > 0) _repair.Play();
                _r.Internal(Mech, _r.Pristine, section, false);
            }
            else
            {
                if (!_r.InternalsDone())
                {
                    _s.Dialog("Internals must be repaired first!#Ok");
                    return;
                }
                // This branch needs a critical line in state 1. Statuses -1 and -2 are reported in
                // a dialog, and any other status passes silently.
                ShellItemList.Entry crit = _info.Entries.Find(e => e.Click == PickCritical && e.State == 1);
                if (crit == null) return;
                int status = _r.RepairCritical(crit.Data, false);
                if (status == -1) _s.Dialog("No replacement in inventory#Ok");
                else if (status == -2) _s.Dialog("Critical needs no repairs#Ok");
            }
        }

        static void Tick(uint ev)
        {
            Mw2Shell s = _s;
            Career c = s.Career;
            if (ev == Mw2Ev.Tick)
            {
                // Animations step on every tick, before input is handled.
                s.Anims.Step();

                bool click = s.MouseClicked;
                if (click)
                {
                    // A click goes to the info column first, and the same click is then also
                    // tested against the click regions below.
                    ShellItemList.Entry line = _info.Hit(s.MouseX, s.MouseY);
                    if (line != null)
                    {
                        line.Click(line);
                        _info.Refresh();
                    }
                }
                else if (_buttonsDown)
                {
                    // Buttons pressed on an earlier tick return to frame 0 on the first tick
                    // without a click.
                    _buttonsDown = false;
                    _repairAll.SetFrame(0);
                    _clear.SetFrame(0);
                    _repairItem.SetFrame(0);
                    _prev.SetFrame(0);
                    _next.SetFrame(0);
                }

                // Without a click, the spot is -1, which reaches only the default case and does
                // nothing.
                int spot = click ? _regions.Hit(s.MouseX, s.MouseY) : -1;
                switch (spot)
                {
                    case 0:
                        // Accept runs after the exit sound finishes. The screen leaves only in
                        // mode 1, choosing one of two events by Byte23B9, and a refusal puts the
                        // button back on frame 0.
                        _accept.SetFrame(1);
                        s.Anims.Step();
                        s.BlockUntilEnd(_exit);
                        Accept(ok =>
                        {
                            if (!ok) { _accept.SetFrame(0); return; }
                            if (c.Mode == 1)
                                Leave(c.Byte23B9 ? 0xc036u : 0xc032u);
                        });
                        break;
                    case 2:                                      // next
                    case 3:                                      // prev
                        if (c.UnitMechs.Count == 1)              // one Mech has nothing to cycle
                            break;
                        // Cycling runs the accept check first. On success, MechRepair moves one
                        // Mech forward or back, and the sections, picture, info and price follow.
                        Press(spot == 2 ? _next : _prev);
                        Accept(ok =>
                        {
                            if (!ok) return;
                            _r.Cycle(spot == 2 ? 1 : -1);
                            ShowSections();
                            ShowPicture();
                            _info.Refresh();
                            UpdatePrice();
                        });
                        break;
                    case 4:
                        Press(_repairAll);
                        // The total cost must be strictly below the funds. Example: funds of
                        // 10,000 and a cost of 10,000 show the insufficient funds dialog.
                        if (_r.RepairAll(true) < c.Funds)
                        {
                            _r.RepairAll(false);
                            _repair.Play();
                            Redraw();
                        }
                        else s.Dialog("Insufficient funds|for complete repair!#Ok");
                        break;
                    case 5:
                        // Clear all does nothing, not even a button press, when the byte at 2508
                        // is zero.
                        if (Mech.Data[2508] == 0) break;
                        Press(_clear);
                        s.Dialog("Clear all Repairs?#Yes|No", a => { if (a == 0) { _r.Undo(); Redraw(); } });
                        break;
                    case 6:
                        // The redraw runs even when RepairSelection stopped at a dialog.
                        Press(_repairItem);
                        RepairSelection();
                        Redraw();
                        break;
                    default:
                        // Regions 8 to 15 are the section boxes, and SpotSection turns them into
                        // section numbers.
                        if (spot >= 8 && spot <= 15)
                            PickSection(SpotSection[spot - 8]);
                        break;
                }
                // A callback above may already have run Leave, and the rest of the handler must
                // then not touch freed state.
                if (_closed) return;
            }

            // Leaving goes through the accept check; a refusal keeps the screen up.
            if (c.Byte23BA || ev == 0xc02eu)
            {
                c.Byte23BA = false;
                // The event is captured for the callback. A leave request raised during a tick has
                // Tick as its target, so it runs only the accept check and does not leave.
                uint target = ev;
                Accept(ok =>
                {
                    if (!ok) { _accept.SetFrame(0); return; }
                    if (target != Mw2Ev.Tick) Leave(target);
                });
                return;
            }
            // Any other event leaves at once, without the accept check.
            if (ev != Mw2Ev.Tick) Leave(ev);
        }

        /// <summary>Refits the Mech, frees the screen and posts the next event.</summary>
        static void Leave(uint ev)
        {
            // This guard keeps a second call from refitting the Mech and freeing everything twice.
            if (_closed) return;
            _closed = true;
            Mw2Shell s = _s;
            // The Mech is refitted before the screen's objects are freed.
            Mech.Refit(Tables);
            _regions.Dispose();
            _regions = null;
            _info.Free();
            _funds.Free();
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            _ambient.Release();
            _sectionSound.Release();
            _exit.Release();
            _click.Release();
            _select.Release();
            _repair.Release();
            // Posts the event that leads out of the screen, then removes this screen's handler.
            s.Post(ev, 0xc028);
            s.Unregister();
        }
    }
}
