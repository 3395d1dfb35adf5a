/*
 * Runs the mech lab's customizing screen as a set of static handlers built around one
 * MechCustomizer. Open loads the background, sounds, buttons and section pictures, builds the
 * stats, crit-slot and item lists, then registers Tick with the shell. Tick sends mouse clicks to
 * Clicked, which tests the open panels and lists before the fixed click regions, and sends
 * renaming to EditTick. Every handler uses the static fields Open sets, so Open must run first,
 * and lists are refreshed or rebuilt after each change so their draw callbacks read current
 * values. Leaving goes through Accept, which may undo or charge for changes, and ends in Leave,
 * which frees everything once and posts the next message.
 */
using System;
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>The mech lab's customizing screen.</summary>
    public static class CustomizingScreen
    {
        // BELOW/TWOBELOW/SAME place an entry relative to the one before it.
        private const int Below = -2147483648 + 17;
        /// <summary>
        /// Below, TwoBelow and Same sit at the very bottom of the int range, far below any
        /// coordinate used in this file, so an entry's Y can hold one of them instead of a
        /// position; Same is int.MinValue itself.
        /// </summary>
        private const int TwoBelow = -2147483648 + 34;
        private const int Same = -2147483648;

        /// <summary>
        /// Codes passed to Leave on the way out: LabExit sends LabDoneMessage, the Exit button
        /// sends InitialAccessDoneMessage in mode 0 and MechBayMessage otherwise, and Tick treats
        /// an incoming ExitMessage as a request to accept and leave.
        /// </summary>
        private const uint ExitMessage = 49198u;
        private const uint LabDoneMessage = 49193u;
        private const uint InitialAccessDoneMessage = 49206u;
        private const uint MechBayMessage = 49202u;

        /// <summary>
        /// Shell and customizer used by every handler; Open sets both, and the lists' draw
        /// callbacks read the mech through _m on each redraw.
        /// </summary>
        private static Mw2Shell _s;
        private static MechCustomizer _m;
        private static ShellRegions _regions;
        /// <summary>
        /// Each sound is created in Open and released in Leave.
        /// </summary>
        private static ShellSound _exit, _click, _select, _ambient, _pay, _sectionSound;
        /// <summary>
        /// _tabs[i] belongs to region 2 + i and to customizer tab i + 2, which is why PickTab
        /// indexes it with tab - 2.
        /// </summary>
        private static readonly ShellAnim[] _tabs = new ShellAnim[5];
        private static ShellAnim _exitButton;
        private static ShellAnim _addButton, _removeButton, _summaryButton, _prevButton, _nextButton;
        /// <summary>
        /// One animation per body section, indexed like SectionNames; a section's frame is its
        /// damage state, plus 3 when it is the selected one.
        /// </summary>
        private static readonly ShellAnim[] _sections = new ShellAnim[8];
        /// <summary>
        /// Lists built on demand; _armor, _engine, _info, _summary and _assign stay null until
        /// first built, so frees use ?. and Leave frees whichever exist.
        /// </summary>
        private static ShellItemList _stats, _crits, _items, _info;
        private static ShellItemList _armor, _engine, _summary, _assign;
        /// <summary>
        /// Maps each of a row's three entries (name, crits, stock) to its customizer row. Items
        /// clears and refills it, so lookups hold only for entries of the current item list, and
        /// header entries are never keys.
        /// </summary>
        private static readonly Dictionary<ShellItemList.Entry, MechCustomizer.Row> _rows =
            new Dictionary<ShellItemList.Entry, MechCustomizer.Row>();
        /// <summary>
        /// Code of the weapon whose stats the info panel shows; -1 makes the panel's value entries
        /// draw nothing.
        /// </summary>
        private static int _infoCode = -1;
        /// <summary>
        /// _price and _balance come from ShellFunds.Build; _name is the mech-name entry, whose Data
        /// 1 shows the name and 0 hides it during renaming.
        /// </summary>
        private static ShellItemList.Entry _price, _balance, _name;
        /// <summary>
        /// Colour remaps made in Open: _normal for ordinary text, _bright for headings, buttons and
        /// selected rows.
        /// </summary>
        private static byte[] _normal, _bright;
        /// <summary>
        /// Section drawn highlighted, or -1 when none; MarkSection uses it to put the old section
        /// back to its plain frame.
        /// </summary>
        private static int _shown = -1;
        /// <summary>
        /// _closed makes Leave run only once and stops Tick after a click has already left the
        /// screen.
        /// </summary>
        private static bool _summaryUp, _closed;
        /// <summary>
        /// While _editing is set, Tick hands every event to EditTick; _edited is the name typed so
        /// far and _editText its line on screen.
        /// </summary>
        private static bool _editing;
        private static string _edited;
        private static ShellText _editText;

        /// <summary>
        /// Click regions; the index the regions report drives the switch in Clicked: 0 exit, 2 to 6
        /// tabs, 7 and 8 previous and next mech, 9 remove, 10 add, 11 to 18 body sections, 19
        /// summary, 21 rename. Regions 1 and 20 have no case.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots = new[]
        {
            new ShellRegions.Entry(502, 432, 604, 473, 0, 0, ""), // 0 Exit
            new ShellRegions.Entry(399, 432, 501, 473, 0, 0, ""), // 1
            new ShellRegions.Entry(8, 8, 100, 44, 0, 0, ""), // 2 tab
            new ShellRegions.Entry(101, 8, 190, 44, 0, 0, ""), // 3 tab
            new ShellRegions.Entry(191, 8, 280, 44, 0, 0, ""), // 4 tab
            new ShellRegions.Entry(281, 8, 369, 44, 0, 0, ""), // 5 tab
            new ShellRegions.Entry(370, 8, 462, 44, 0, 0, ""), // 6 tab
            new ShellRegions.Entry(28, 384, 124, 431, 0, 0, ""), // 7 previous mech
            new ShellRegions.Entry(125, 384, 219, 431, 0, 0, ""), // 8 next mech
            new ShellRegions.Entry(281, 378, 386, 418, 0, 0, ""), // 9 Remove
            new ShellRegions.Entry(485, 378, 590, 418, 0, 0, ""), // 10 Add
            new ShellRegions.Entry(104, 122, 135, 157, 0, 0, ""), // 11 head
            new ShellRegions.Entry(164, 121, 218, 228, 0, 0, ""), // 12 left arm
            new ShellRegions.Entry(18, 121, 67, 228, 0, 0, ""), // 13 right arm
            new ShellRegions.Entry(99, 156, 140, 229, 0, 0, ""), // 14 center torso
            new ShellRegions.Entry(135, 101, 163, 156, 0, 0, ""), // 15 left torso
            new ShellRegions.Entry(74, 101, 104, 156, 0, 0, ""), // 16 right torso
            new ShellRegions.Entry(143, 228, 231, 355, 0, 0, ""), // 17 left leg
            new ShellRegions.Entry(7, 228, 107, 354, 0, 0, ""), // 18 right leg
            new ShellRegions.Entry(70, 429, 170, 471, 0, 0, ""), // 19 summary
            new ShellRegions.Entry(179, 429, 282, 471, 0, 0, ""), // 20
            new ShellRegions.Entry(23, 55, 217, 87, 0, 0, ""), // 21 rename
        };
        /// <summary>
        /// Turns region 11 to 18 into a section index: region 12 reads SpotSection[1], which is 5,
        /// the "Left Arm" entry of SectionNames; region 14 reads 2, "Center Torso".
        /// </summary>
        private static readonly int[] SpotSection =
            { 0, 5, 4, 2, 3, 1, 7, 6 }; // head arm arm torso torso torso leg leg

        /// <summary>
        /// These four arrays run in parallel, indexed by section 0 to 7: animation name, x, y and
        /// display name.
        /// </summary>
        private static readonly string[] SectionAnims =
            { "head", "rtor", "ctor", "ltor", "rarm", "larm", "rleg", "lleg" };
        private static readonly int[] SectionX = { 105, 75, 88, 120, 26, 154, 11, 129 };
        private static readonly int[] SectionY = { 122, 108, 154, 107, 126, 126, 173, 173 };
        private static readonly string[] SectionNames =
            { "Head", "Right Torso", "Center Torso", "Left Torso", "Right Arm", "Left Arm",
              "Right Leg", "Left Leg" };

        /// <summary>
        /// Resets state, loads the background and, when there is something to customize, builds
        /// sounds, regions, buttons, section pictures and lists before registering Tick. The
        /// customizer must exist before ShowSections and the lists, whose draws read its section
        /// and mech, and Stats must run before UpdatePrice, which writes into the entries Stats
        /// creates.
        /// </summary>
        public static void Open(Mw2Shell s)
        {
            _s = s;
            var c = s.Career;
            _closed = false;
            _editing = false;
            // Clears the flag Tick treats as a leave request, so a value left over from earlier
            // cannot close the screen on its first event.
            c.Byte23BA = false;
            _shown = -1;
            _summaryUp = false;
            _infoCode = -1;
            _normal = ShellSurface.MakeRemap(22);
            _bright = ShellSurface.MakeRemap(17);
            // Mode 2 uses picture 1 and every other mode picture 2; ToggleSummary makes the same
            // choice when it restores this background.
            s.Surface.LoadBackground(ShellPcx.Decode(s.Fix.Unpack(c.Mode == 2 ? 1 : 2)));

            // Outside mode 2 an empty unit posts a message and returns before any sound, region or
            // list exists and before Tick is registered, so Leave is never reached from here.
            if (c.Mode != 2 && c.UnitMechs.Count == 0)
            {
                s.Dialog("You have no mechs to customize.#Ok", null);
                s.Post(c.Msg23C3, 49199u);
                return;
            }

            _exit = Sound(57, 40);
            _click = Sound(53, 50);
            _select = Sound(52, 50);
            _ambient = Sound(102, 10);
            // The ambient loop keeps playing for the whole screen and stops only when Leave
            // releases it.
            _ambient.LoopForever();
            _ambient.Play();
            _pay = Sound(103, 50);
            _sectionSound = Sound(51, 40);

            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            // Region 20 is disabled right away and never enabled again in this file.
            _regions.Disable(20);
            // Clearing the shared animation set first leaves only the animations created below to
            // be stepped and drawn.
            s.Anims.Clear();

            string[] tabs = { "bcmiss", "bcenrg", "bcproj", "bcequp", "bcammo" };
            int[] tabPlus = { 15, 105, 194, 284, 373 };
            for (int i = 0; i < 5; i++)
            {
                // All tabs share y 12 at the x values in tabPlus; the first one is pressed further
                // down to match the initial ShowTab(2).
                _tabs[i] = Button(tabs[i], tabPlus[i], 12, 0x61);
            }
            _exitButton = Button("bcexit", 509, 440, 0x21);
            _addButton = Button("bcadd", 496, 382, 0x21);
            _removeButton = Button("bcrem", 291, 382, 0x21);
            _summaryButton = new ShellAnim(s.Anims, "mlbch", 80, 440, 0x21);
            // Frame 1 is the summary button's look while the summary is down; ToggleSummary sets 0
            // while it is up and 1 again when it closes.
            _summaryButton.SetFrame(1);
            _summaryButton.Show();
            // The box animation is kept only in the shared animation set, so Anims.Clear in Leave
            // is what removes it.
            new ShellAnim(s.Anims, "mlboxa", 4, 99, 0x21);
            if (c.Mode != 2)
            {
                // Previous and next exist only outside mode 2; Clicked checks the mode before case
                // 7 or 8 reaches Cycle, so these null fields are never used in mode 2.
                _prevButton = Button("bcprev", 41, 393, 0x21);
                _nextButton = Button("bcnext", 131, 395, 0x21);
            }

            for (int i = 0; i < 8; i++)
            {
                _sections[i] = new ShellAnim(s.Anims, SectionAnims[i],
                    SectionX[i], SectionY[i], 0x21);
            }

            _m = new MechCustomizer(c, s.Data.Tables);
            _m.Say = text => s.Dialog(text, null);
            if (c.Mode == 2)
            {
                // Two indicators, and the one that matches the lab mech's Technology gets frame 1:
                // 0 picks the second, any other value the first.
                var yes = new ShellAnim(s.Anims, "mlbi", 296, 440, 97);
                var no = new ShellAnim(s.Anims, "mlbc", 403, 440, 97);
                (InstantAction.LabMech.Technology == 0 ? no : yes).SetFrame(1);
                yes.Show();
                no.Show();
                // Mode 2 edits the instant-action lab mech; other modes open the unit's mechs
                // through Open.
                _m.OpenLab(InstantAction.LabMech);
            }
            else
            {
                _m.Open();
            }
            // A section outside 0 to 7 leaves _shown at -1, so MarkSection will not index
            // _sections with it.
            if (_m.Section >= 0 && _m.Section <= 7)
            {
                _shown = _m.Section;
            }

            ShowSections();
            // Stats creates the price and balance entries, so it must come before UpdatePrice,
            // which writes their Data.
            _stats = Stats();
            _stats.Init();
            UpdatePrice();
            _crits = Crits();
            _crits.Init();
            // Tab 2 is the first tab, so _tabs[0] gets the pressed frame to match ShowTab(2).
            _tabs[0].SetFrame(1);
            _m.ShowTab(2);
            BuildItems();
            s.Anims.Step();

            // Only mode 1 shows this warning, and Cycle repeats it for each mech it switches to.
            if (c.Mode == 1 && _m.NeedsRepair())
            {
                s.Dialog("Warning: Customizing prevents future repairs.#Ok", null);
            }
            // From here on the shell calls Tick with each event until Leave unregisters it.
            s.Register(Tick);
        }

        /// <summary>
        /// Sounds are bound to the shell's game object and loaded from its database by record
        /// number.
        /// </summary>
        private static ShellSound Sound(int record, int volume)
        {
            var sound = new ShellSound(_s.gameObject, _s.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        private static ShellAnim Button(string name, int x, int y, uint flags)
        {
            var button = new ShellAnim(_s.Anims, name, x, y, flags);
            button.Show();
            return button;
        }

        /// <summary>
        /// Every text item on this screen is drawn through here and returned, so list entries can
        /// hold on to it.
        /// </summary>
        private static ShellText Draw(ShellFont font, string text, int x, int y, byte[] remap)
        {
            var line = new ShellText(_s.Surface, font, text, x, y, remap);
            line.Show(1);
            return line;
        }

        /// <summary>
        /// Draws an entry's text at the entry's own position and remap in Font11.
        /// </summary>
        private static ShellText Text(ShellItemList.Entry e, string text)
        {
            return Draw(_s.Font11, text, e.X, e.Y, e.Remap);
        }

        // PrtRight: the right edge rests at x and the row at y.
        private static ShellText Right(ShellItemList.Entry e, string text, string measured,
            byte[] remap)
        {
            // The text is shifted left by the width of measured, which may differ from text: with
            // e.X 615 and a measured width of 40, drawing starts at 575. DrawRowStock uses this to
            // line up a stock of 0 by the width of "-".
            return Draw(_s.Font11, text, e.X - _s.Font11.Width(measured), e.Y, remap);
        }

        /// <summary>
        /// Makes a fixed text entry; with no remap given it uses _normal. The text is captured by
        /// the draw callback and never changes.
        /// </summary>
        private static ShellItemList.Entry Label(int x, int y, string text,
            byte[] remap = null)
        {
            return new ShellItemList.Entry
            {
                X = x, Y = y, Remap = remap ?? _normal,
                Draw = e => Text(e, text),
            };
        }

        /// <summary>
        /// Both are read fresh on each access, so after Cycle switches mechs every draw callback
        /// sees the new mech.
        /// </summary>
        private static MechRecord Mech { get { return _m.Mech; } }
        private static ShellTables Tables { get { return _s.Data.Tables; } }

        /// <summary>
        /// Values of 10000 or more at 524 are shown as XL elsewhere, so the modulo strips that part
        /// and leaves the engine table index: 10045 and 45 both give 45.
        /// </summary>
        internal static int EngineIndex()
        {
            return Mech.I32(524) % 10000;
        }

        /// <summary>
        /// v is in hundredths of a ton: 5250 prints "52.50" and 5 prints "0.05".
        /// </summary>
        private static string Tons(int v)
        {
            return string.Format("{0}.{1}{2}", v / 100, (v / 10) % 10, v % 10);
        }

        /// <summary>
        /// Multiplies a movement value by 10.8 with one decimal, culture-invariant so the separator
        /// is a point: 5 gives "54.0 kph".
        /// </summary>
        private static string Kph(int mp)
        {
            return (mp * 10.8).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " kph";
        }

        // Section states come from the mech only in campaign mode; elsewhere
        // every section starts intact.
        private static int State(int section)
        {
            return _s.Career.Mode == 1 ? Mech.SectionState(section) : 0;
        }

        // A destroyed section is hidden; the selected one shows its highlighted frame.
        private static void ShowSections()
        {
            // State 3 hides the picture; other states use frame state, or state + 3 for the
            // selected section, so a selected section in state 1 shows frame 4. The selected
            // section is also recorded in _shown.
            for (int i = 0; i < 8; i++)
            {
                var sec = _sections[i];
                int state = State(i);
                if (state == 3)
                {
                    sec.Hide();
                    continue;
                }
                if (i == _m.Section)
                {
                    sec.SetFrame(state + 3);
                    _shown = i;
                }
                else
                {
                    sec.SetFrame(state);
                }
                sec.Show();
            }
        }

        /// <summary>
        /// Moves the highlight from _shown to the current section: the old picture goes back to its
        /// plain frame, or is hidden if its state is 3. While the summary is up the pictures stay
        /// hidden and only _shown is updated.
        /// </summary>
        private static void MarkSection(bool sound)
        {
            if (sound)
            {
                _sectionSound.Play();
            }
            if (!_summaryUp && _shown != -1)
            {
                var prev = _sections[_shown];
                int state = State(_shown);
                if (state == 3)
                {
                    prev.Hide();
                }
                else
                {
                    prev.SetFrame(state);
                    prev.Show();
                }
                var now = _sections[_m.Section];
                now.SetFrame(State(_m.Section) + 3);
                now.Show();
            }
            _shown = _m.Section;
        }

        private static ShellItemList Stats()
        {
            // ShellFunds.Build lays out the funds display and hands back its price and balance
            // entries through the out parameters.
            var list = ShellFunds.Build(_s, 22, 35, out _price, out _balance);
            _name = new ShellItemList.Entry
            {
                X = 120, Y = 63, Remap = _normal, Data = 1,
                Draw = DrawName,
            };
            // The name entry starts visible; StartRename sets its Data to 0 while the edit line is
            // on screen.
            list.Entries.Add(_name);
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 258, Y = 352, Remap = _normal,
                Draw = DrawMass,
            });
            return list;
        }

        /// <summary>
        /// Draws nothing when Data is 0. An empty stored name falls back to the chassis name from
        /// the mech table, or an empty string when the lookup fails. The result is centred on X, so
        /// a 100-pixel name at X 120 starts at 70.
        /// </summary>
        private static ShellText DrawName(ShellItemList.Entry e)
        {
            if (e.Data == 0)
            {
                return null;
            }
            string name = Mech.Str(0x100, 0x3A);
            if (name.Length == 0)
            {
                int i = Tables.FindMech(Mech.MekName, 71);
                name = i >= 0 ? Tables.MechName(i) : "";
            }
            // A name too wide for the box drops its first word.
            name = SkipFirstWord(name, _s.Font6, 188);
            return Draw(_s.Font6, name, e.X - _s.Font6.Width(name) / 2, e.Y, _bright);
        }

        /// <summary>
        /// Returns text unchanged when it fits. Otherwise skips the first word and the spaces after
        /// it: "AB CD EF" becomes "CD EF". Only one word is dropped, so the result can still be too
        /// wide, and text with no later word comes back whole.
        /// </summary>
        private static string SkipFirstWord(string text, ShellFont font, int width)
        {
            if (font.Width(text) <= width)
            {
                return text;
            }
            int i = 0;
            while (i < text.Length && text[i] != ' ')
            {
                i++;
            }
            while (i < text.Length && text[i] == ' ')
            {
                i++;
            }
            return i < text.Length ? text.Substring(i) : text;
        }

        private static ShellText DrawMass(ShellItemList.Entry e)
        {
            // Recalculates the mech's derived values each time the entry draws, so the mass line
            // follows every change; the armour mass step is skipped while the armour page is open.
            var mech = Mech;
            mech.Engine(Tables);
            mech.Movement();
            mech.WeaponMass(Tables);
            mech.AmmoMass();
            if (!_m.ArmorPanel)
            {
                mech.ArmorMass();
            }
            mech.Totals();
            // Prints loaded mass from 516 and maximum from 512, both in hundredths of a ton;
            // Accept compares the same two values.
            return Text(e, "Mass: " + Tons(mech.I32(516)) + " T" +
                " Max: " + Tons(mech.I32(512)) + " T");
        }

        /// <summary>
        /// Puts the customizer's running price in the price entry and funds minus price in the
        /// balance: 1,000,000 funds and a 250,000 price show 750,000, and a price above funds shows
        /// a negative balance.
        /// </summary>
        private static void UpdatePrice()
        {
            int price = _m.Price;
            _price.Data = price;
            _balance.Data = _s.Career.Funds - price;
            ShellFunds.ShowPrice(_stats, true);
        }

        /// <summary>
        /// Entry 0 names the selected section and moves to the next one when clicked, entry 1 is an
        /// empty spacer, and entries 2 to 13 are slots 0 to 11 with the slot index in Data; Below
        /// stacks each one under the one before.
        /// </summary>
        private static ShellItemList Crits()
        {
            var list = new ShellItemList();
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 255, Y = 90, W = 100, Remap = _bright, Click = NextSection,
                Draw = e => Text(e, SectionNames[_m.Section]),
            });
            list.Entries.Add(new ShellItemList.Entry { X = 255, Y = Below, Remap = _normal });
            for (int i = 0; i < 12; i++)
            {
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 255, Y = Below, W = 100, Remap = _normal,
                    Data = i, Draw = DrawSlot, Click = PickSlot,
                });
            }
            return list;
        }

        private static ShellText DrawSlot(ShellItemList.Entry e)
        {
            string text = _m.SlotText(e.Data);
            // A slot with no text draws nothing; a slot set to State 1 by PickSlot draws bright.
            return text == null ? null : Draw(_s.Font11, text, e.X, e.Y,
                e.State == 1 ? _bright : e.Remap);
        }

        /// <summary>
        /// Wraps from section 7 back to 0. The new section is written at 0x364 of the mech, the
        /// same write PickSection makes before MarkSection reads _m.Section.
        /// </summary>
        private static void NextSection(ShellItemList.Entry e)
        {
            _crits.ClearStates();
            _sectionSound.Play();
            int current = _m.Section;
            int next = current + 1;
            Mech.SetI32(0x364, next > 7 ? 0 : next);
            MarkSection(true);
        }

        /// <summary>
        /// Ignored on the armour page and for slots holding 0 or less. Otherwise every slot in the
        /// section with the same code gets State 1, so an item filling slots 4 to 6 lights all
        /// three whichever is clicked; the title entry is skipped.
        /// </summary>
        private static void PickSlot(ShellItemList.Entry e)
        {
            if (_m.ArmorPanel)
            {
                return;
            }
            int it = Mech.Crit(_m.Section, e.Data);
            if (it <= 0)
            {
                return;
            }
            // Highlight the whole block this slot belongs to.
            _crits.ClearStates();
            foreach (var other in _crits.Entries)
            {
                if (other == _crits.Entries[0] || other.Data < 0)
                {
                    continue;
                }
                if (Mech.Crit(_m.Section, other.Data) == it)
                {
                    other.State = 1;
                }
            }
            _select.Play();
        }

        /// <summary>
        /// Rebuilds the item list for the current tab. The Data of the first entry with State above
        /// 0 is kept (-2 when none); after the rebuild the first row entry with that Data and the
        /// two after it get State 1, so a selection survives as long as its row still exists.
        /// </summary>
        private static void BuildItems()
        {
            // Keep the row selected across refreshes.
            int selected = -2;
            if (_items != null)
            {
                foreach (var e in _items.Entries)
                {
                    if (e.State > 0)
                    {
                        selected = e.Data;
                        break;
                    }
                }
                _items.Free();
            }
            _items = Items();
            _items.Init();
            for (int i = 0; i < _items.Entries.Count; i++)
            {
                // Only row entries are keys in _rows, so header and placeholder entries, whose
                // Data is -1, never match.
                if (_rows.ContainsKey(_items.Entries[i]) && _items.Entries[i].Data == selected)
                {
                    for (int j = 0; j < 3 && i + j < _items.Entries.Count; j++)
                    {
                        _items.Entries[i + j].State = 1;
                    }
                    _items.Refresh();
                    break;
                }
            }
        }

        // Weapon, Crits, then In Stock where the mode keeps a stock.
        private static ShellItemList Items()
        {
            var c = _s.Career;
            var list = new ShellItemList();
            // Old entries are no longer valid keys, so the map is emptied before the new rows go
            // in.
            _rows.Clear();
            var rows = _m.Rows();
            int lineH = _s.Font11.Height;
            int stockX = c.Mode == 1 ? 561 : 615;
            // With no rows a single placeholder is shown, and in mode 2 it draws nothing.
            if (rows.Count == 0)
            {
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 460, Y = 92, Remap = _normal, Data = -1,
                    Draw = e => c.Mode != 2 ? Text(e, "None in stock") : null,
                });
                return list;
            }
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 460, Y = 92, Data = -1,
                Draw = e => Draw(_s.Font11, "Weapon:", e.X, e.Y, _bright),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = stockX, Y = 92, Data = -1,
                Draw = e =>
                {
                    // Crits/Ton on the ammo tab.
                    string label = _m.Tab == 6 ? "Crits/Ton" : "Crits";
                    return Right(e, label, label, _bright);
                },
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 615, Y = 92, Data = -1,
                Draw = e => c.Mode != 2 && c.Mode != 0
                    ? Right(e, "In Stock", "In Stock", _bright)
                    : null,
            });
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                int y = (2 + i) * lineH + 92;
                // Only the name entry is clickable; PickRow then marks it and the two entries
                // after it, which are this row's crits and stock.
                var name = new ShellItemList.Entry
                {
                    X = 460, Y = y, W = 156, Remap = _normal,
                    Data = row.Index, Data2 = row.Count,
                    Draw = DrawRowName, Click = PickRow,
                };
                var crits = new ShellItemList.Entry
                {
                    X = stockX, Y = y, Remap = _normal, Data = row.Index, Data2 = row.Count,
                    Draw = DrawRowCrits,
                };
                var stock = new ShellItemList.Entry
                {
                    X = 615, Y = y, Remap = _normal, Data = row.Index, Data2 = row.Count,
                    Draw = DrawRowStock,
                };
                foreach (var e in new[] { name, crits, stock })
                {
                    _rows[e] = row;
                    list.Entries.Add(e);
                }
            }
            return list;
        }

        /// <summary>
        /// On tab 5 the index names an equipment item, and an index outside 0 to 11 prints a marker
        /// with the number; other tabs read weapon names. Both go through ShellFont.Tr and end with
        /// a colon.
        /// </summary>
        private static ShellText DrawRowName(ShellItemList.Entry e)
        {
            var row = _rows[e];
            string text = _m.Tab == 5
                ? (row.Index < 0 || row.Index > 11
                    ? string.Format("BAD EQUIP!! {0}", row.Index)
                    : ShellFont.Tr(Tables.EquipmentName(row.Index)) + ":")
                : ShellFont.Tr(Tables.WeaponName(row.Index)) + ":";
            return Draw(_s.Font11, text, e.X, e.Y, e.State == 1 ? _bright : e.Remap);
        }

        private static ShellText DrawRowCrits(ShellItemList.Entry e)
        {
            // A negative crit count from the customizer prints as "-".
            int crits = _m.RowCrits(_rows[e]);
            string text = crits < 0 ? "-" : crits.ToString();
            return Right(e, text, text, e.State == 1 ? _bright : e.Remap);
        }

        /// <summary>
        /// A Single row shows no stock in modes 0 and 2 and "1" otherwise. While it is selected,
        /// drawing it also overwrites price and balance with 50000 per weapon slot: 3 slots show
        /// 150,000. Other rows show their stock, lined up by the width of "-" when it is 0.
        /// </summary>
        private static ShellText DrawRowStock(ShellItemList.Entry e)
        {
            var row = _rows[e];
            var c = _s.Career;
            string text;
            if (row.Single)
            {
                if (c.Mode == 2 || c.Mode == 0)
                {
                    return null;
                }
                if (e.State == 1)
                {
                    int slots = Tables.Weapon(row.Index).Slots;
                    _price.Data = slots * 50000;
                    _balance.Data = c.Funds - slots * 50000;
                }
                return Right(e, "1", "1", e.State == 1 ? _bright : e.Remap);
            }
            text = row.InStock.ToString();
            return Right(e, text, row.InStock == 0 ? "-" : text,
                e.State == 1 ? _bright : e.Remap);
        }

        /// <summary>
        /// Selects a row from its name entry. On weapon tabs, with no page or assignment active,
        /// the info panel is rebuilt for the row's code. An open engine or armour page is closed
        /// and the crit list rebuilt. The row's three entries get State 2, which BuildItems and
        /// AddSelected treat as selected.
        /// </summary>
        private static void PickRow(ShellItemList.Entry e)
        {
            var row = _rows[e];
            _select.Play();
            // Show what a weapon does before it is added.
            if (!_m.EnginePanel && !_m.ArmorPanel && !_m.Assigning && _m.Tab != 5
                && _m.Tab != 6)
            {
                _infoCode = MechCustomizer.Code(row.Index, row.Kind);
                _info?.Free();
                _info = Info();
                _info.Init();
            }
            if (_m.EnginePanel || _m.ArmorPanel)
            {
                _m.EnginePanel = _m.ArmorPanel = false;
                _stats.Refresh();
                _armor?.Free();
                _engine?.Free();
                _crits.Free();
                _crits.Init();
            }
            _items.ClearStates();
            int index = _items.Entries.IndexOf(e);
            for (int j = 0; j < 3 && index + j < _items.Entries.Count; j++)
            {
                _items.Entries[index + j].State = 2;
            }
        }

        /// <summary>
        /// Seven label and value pairs: the first label at y 249, the second two lines lower, the
        /// rest one line apart, each value on its label's row. Values read _infoCode when drawn.
        /// </summary>
        private static ShellItemList Info()
        {
            var list = new ShellItemList();
            string[] labels = { "Type", "Heat", "Damage", "Range", "Mass", "Crit", "Ammo" };
            int[] fields = { 0, 1, 2, 6, 7, 8, 9 };
            for (int i = 0; i < 7; i++)
            {
                // A for variable is one variable for the whole loop, so its field is copied into a
                // local on each pass; the lambda below captures that copy and sees this pass's
                // value.
                int field = fields[i];
                list.Entries.Add(Label(258, i == 0 ? 249 : i == 1 ? TwoBelow : Below, labels[i]));
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = i == 0 ? 298 : 308, Y = Same, Remap = _normal,
                    Draw = e => _infoCode >= 0
                        ? Text(e, ArmsDealer.StatText(field, _infoCode, false, false, Tables))
                        : null,
                });
            }
            return list;
        }

        // Engine and Armour pages.
        private static ShellItemList ArmorPanel()
        {
            var list = new ShellItemList();
            list.Entries.Add(Label(460, 232, "ARMOR"));
            list.Entries.Add(Label(460, TwoBelow, "Factor"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Mech.I32(600).ToString()),
            });
            list.Entries.Add(Label(460, Below, "Allocated"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Mech.I32(604).ToString()),
            });
            list.Entries.Add(Label(460, Below, "Mass"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Tons(Mech.I32(592)) + " T"),
            });
            list.Entries.Add(Label(460, Below, "Type"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Mech.I32(588) == 0 ? "Std" : "Ferro-F"),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 460, Y = TwoBelow, Remap = _bright,
                Draw = e => Text(e, "ADD"), Click = e => _m.ArmorTons(1),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 460, Y = Below, Remap = _bright,
                Draw = e => Text(e, "DELETE"), Click = e => _m.ArmorTons(-1),
            });
            list.Entries.Add(new ShellItemList.Entry { X = 570, Y = TwoBelow, Remap = _normal, Data = 0,
                Draw = DrawSide });
            list.Entries.Add(new ShellItemList.Entry { X = 600, Y = Same, Remap = _normal, Data = 1,
                Draw = DrawSide });
            // For the four arrow entries the first ArmorPoint argument is false at x 567 and true
            // at x 597, and the second is true on the row at y 324 and false at y 358.
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 567, Y = 324, Remap = _bright, Draw = e => Text(e, "\x1"),
                Click = e => _m.ArmorPoint(false, true),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 597, Y = Same, Remap = _bright, Draw = e => Text(e, "\x1"),
                Click = e => _m.ArmorPoint(true, true),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 567, Y = 358, Remap = _bright, Draw = e => Text(e, "\x2"),
                Click = e => _m.ArmorPoint(false, false),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 597, Y = Same, Remap = _bright, Draw = e => Text(e, "\x2"),
                Click = e => _m.ArmorPoint(true, false),
            });
            list.Entries.Add(Label(259, 232, "ARMOR ALLOCATION"));
            for (int i = 0; i < 8; i++)
            {
                // Copied on each pass so the lambdas below capture this section rather than the
                // shared loop variable.
                int section = i;
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 259, Y = i == 0 ? TwoBelow : Below, Remap = _normal, Data = i,
                    Draw = e => Text(e,
                        string.Format("{0} ({1})", SectionNames[section],
                            Mech.I32(2276 + section * 18))),
                });
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 379, Y = Same, Remap = _normal, Data = i,
                    Draw = e =>
                    {
                        // Section records start at 2272 and are 18 bytes apart: section 2 starts
                        // at 2308, its left-column value is at 2312, and this column reads +8 at
                        // 2316 and +12 at 2320. A negative +12 prints only the first value.
                        int at = 2272 + section * 18;
                        return Text(e, Mech.I32(at + 12) < 0
                            ? string.Format("~{0}", Mech.I32(at + 8))
                            : string.Format("~{0}/{1}", Mech.I32(at + 8), Mech.I32(at + 12)));
                    },
                });
            }
            return list;
        }

        /// <summary>
        /// Data 0 shows +8 of the selected section's record and Data 1 shows +12, or "~--" when
        /// that is negative; both follow _m.Section, which is why PickSection refreshes this page.
        /// </summary>
        private static ShellText DrawSide(ShellItemList.Entry e)
        {
            int at = 2272 + _m.Section * 18;
            if (e.Data == 0)
            {
                return Text(e, string.Format("~{0}", Mech.I32(at + 8)));
            }
            return Text(e, Mech.I32(at + 12) < 0 ? "~--"
                : string.Format("~{0}", Mech.I32(at + 12)));
        }

        /// <summary>
        /// Engine page: rating, type, maker and mass of the engine at EngineIndex, walk and run
        /// speeds, price, and FASTER and SLOWER calling Speed with +1 and -1. Clicking the type
        /// calls ToggleXl. After each hit Clicked marks the mech changed if its engine value
        /// differs from the backup, then refreshes.
        /// </summary>
        private static ShellItemList EnginePanel()
        {
            var list = new ShellItemList();
            list.Entries.Add(Label(460, 232, "ENGINE"));
            list.Entries.Add(Label(460, TwoBelow, "Rating"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Tables.EngineRating(EngineIndex()).ToString()
                    + (Mech.I32(524) < 10000 ? "" : "XL")),
            });
            list.Entries.Add(Label(460, Below, "Type"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, W = 50, Remap = _bright,
                Click = e => _m.ToggleXl(),
                Draw = e => Text(e, Mech.I32(524) < 10000 ? "Std" : "XL"),
            });
            list.Entries.Add(Label(460, Below, "Manufacturer"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Tables.Engine(EngineIndex()).Maker),
            });
            list.Entries.Add(Label(460, Below, "Mass"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Tons(Mech.I32(532)) + " T"),
            });
            list.Entries.Add(Label(460, Below, "Walking Speed"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Kph(Mech.I32(640))),
            });
            list.Entries.Add(Label(460, Below, "Running Speed"));
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, Kph(Mech.I32(644))),
            });
            list.Entries.Add(Label(460, Below, "Engine Price"));
            // Mode 2 shows no engine price, and a zero price prints a bare 0 instead of going
            // through Debriefing.Money.
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 560, Y = Same, Remap = _normal,
                Draw = e => Text(e, _s.Career.Mode == 2 ? "None"
                    : _m.EnginePrice == 0 ? "0" : Debriefing.Money(_m.EnginePrice)),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 460, Y = TwoBelow, Remap = _bright,
                Draw = e => Text(e, "FASTER"), Click = e => _m.Speed(1),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 460, Y = Below, Remap = _bright,
                Draw = e => Text(e, "SLOWER"), Click = e => _m.Speed(-1),
            });
            return list;
        }

        // Shown in place of the loadout list while crits are being assigned:
        // one click or the Add button per assignment.
        private static void BuildAssign()
        {
            // Frees any previous assign list and builds a header plus one row per remaining
            // assignment, labelled by AssignCode: 9000 and 9500 have names, other codes an empty
            // label. With 3 left, rows sit at 2, 3 and 4 line heights below y 91.
            _assign?.Free();
            var list = new ShellItemList();
            int lineH = _s.Font11.Height;
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 462, Y = 91,
                Draw = e => Draw(_s.Font11, "Assign Crits", e.X, e.Y, _bright),
            });
            string row = _m.AssignCode == 9000 ? "Endo Steel (1)"
                : _m.AssignCode == 9500 ? "Ferro-Fibrous (1)" : "";
            for (int i = 0; i < _m.AssignLeft; i++)
            {
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 462, Y = (2 + i) * lineH + 91, Data = 1,
                    Draw = e => Draw(_s.Font11, row, e.X, e.Y, _bright),
                    Click = e =>
                    {
                        // AssignOne reports whether the assignment was made; the select sound
                        // plays only then.
                        if (_m.AssignOne())
                        {
                            _select.Play();
                        }
                    },
                });
            }
            _assign = list;
            _assign.Init();
        }

        /// <summary>
        /// Asks the customizer to restart assigning with its current code and count. On refusal
        /// nothing changes; otherwise the armour page is freed, the assign list rebuilt for the new
        /// count, and the item list dropped, so Clicked and AddSelected see it as null.
        /// </summary>
        private static void StartAssigning()
        {
            if (!_m.StartAssigning(_m.AssignCode, _m.AssignLeft))
            {
                return;
            }
            _armor?.Free();
            BuildAssign();
            _items?.Free();
            _items = null;
        }

        /// <summary>
        /// Handles one assignment. A null entry comes from the Add button and takes the first
        /// assign row, index 1 after the header; with only the header left nothing is clicked. When
        /// no assignments remain the customizer finishes, the assign list goes, and the stats and
        /// item list come back.
        /// </summary>
        private static void AssignRow(ShellItemList.Entry e)
        {
            if (e == null && _assign.Entries.Count > 1)
            {
                e = _assign.Entries[1];
            }
            if (e != null)
            {
                e.Click?.Invoke(e);
            }
            _crits.Refresh();
            StartAssigning();
            if (_m.AssignLeft < 1)
            {
                _m.FinishAssigning();
                _assign.Free();
                _assign = null;
                _stats.Refresh();
                BuildItems();
            }
            if (_summaryUp)
            {
                _summary.Refresh();
            }
            UpdatePrice();
        }

        // Chassis, walk and run speeds, jump jets, heat sinks, armour, then one
        // line per weapon or ammunition type, each counted once.
        private static ShellItemList Summary()
        {
            var list = new ShellItemList();
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 43, Y = 123, Remap = _normal,
                Draw = e => Text(e, SummaryName()),
            });
            // Walk and run speeds use the same 10.8 factor as Kph.
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 43, Y = Below, Remap = _normal,
                Draw = e => Text(e, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "walk: {0:0.0} kph run: {1:0.0} kph",
                    Mech.I32(640) * 10.8, Mech.I32(644) * 10.8)),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 43, Y = Below, Remap = _normal, Draw = e => Text(e, JumpJets()),
            });
            // Internal sinks are the value at 528 divided by 25, so 250 prints 10; a zero at 552
            // reads single, anything else double.
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 43, Y = Below, Remap = _normal,
                Draw = e => Text(e, string.Format("{0} internal {1} engine heat sinks",
                    Mech.I32(528) / 25, Mech.I32(552) == 0 ? "single" : "double")),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 43, Y = Below, Remap = _normal, Draw = e => Text(e, ExternalSinks()),
            });
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 43, Y = Below, Remap = _normal,
                Draw = e => Text(e, "Armor: " + Tons(Mech.I32(592)) + " T"),
            });
            // An entry on the armour line that draws nothing: its draw only clears _marks, so,
            // with entries drawn in list order, the sixteen weapon lines after it scan the crit
            // slots from the start on each redraw.
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 43, Y = Same, Remap = _normal,
                Draw = e =>
                {
                    System.Array.Clear(_marks, 0, _marks.Length);
                    return null;
                },
            });
            // Each line asks WeaponLine for the next unmarked weapon or ammo group; once none
            // remain the rest draw nothing, so at most 16 lines appear.
            for (int i = 0; i < 16; i++)
            {
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 43, Y = Below, Remap = _normal, Data = i,
                    Draw = e =>
                    {
                        string line = WeaponLine();
                        return line == null ? null : Text(e, line);
                    },
                });
            }
            return list;
        }

        /// <summary>
        /// Same name fallback as DrawName, without dropping a word, then loaded and maximum mass:
        /// "NAME 52.50/55.00 T".
        /// </summary>
        private static string SummaryName()
        {
            string name = Mech.Str(0x100, 0x3A);
            if (name.Length == 0)
            {
                int i = Tables.FindMech(Mech.MekName, 71);
                name = i >= 0 ? Tables.MechName(i) : "";
            }
            // Name, then loaded/maximum mass.
            return name + " " + Tons(Mech.I32(516)) + "/" + Tons(Mech.I32(512)) + " T";
        }

        /// <summary>
        /// Counts crit slots over all 8 sections and 12 slots whose code is below 10000 and shares
        /// a 50-wide block with a table item coded exactly code. A slot holding 8510 lies in block
        /// 170 like 8500, so with one table item coded 8500 it adds 1 to CountEquipment(8500).
        /// </summary>
        private static int CountEquipment(int code)
        {
            int count = 0;
            for (int section = 0; section < 8; section++)
            {
                for (int slot = 0; slot < 12; slot++)
                {
                    int it = Mech.Crit(section, slot);
                    if (it >= 10000)
                    {
                        continue;
                    }
                    // The 50-apart range test, highest index first.
                    for (int i = 22; i >= 0; i--)
                    {
                        int c = Tables.Item(i).Code;
                        if (it / 50 == c / 50 && c == code)
                        {
                            count++;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Fewer than one jump-jet slot prints "No Jump Jets"; otherwise the slot count is printed.
        /// </summary>
        private static string JumpJets()
        {
            int n = CountEquipment(8500);
            return n < 1 ? "No Jump Jets" : string.Format("{0} Jump Jets", n);
        }

        /// <summary>
        /// Turns the heat-sink slot count into a line. With the value at 552 zero, each slot is one
        /// single sink. Otherwise slots are divided by 2 when Technology is 0 and by 3 otherwise: 6
        /// slots give 3 or 2 double sinks. No slots prints the "No external" line.
        /// </summary>
        private static string ExternalSinks()
        {
            int n = CountEquipment(8000);
            bool clan = Mech.I32(552) != 0;
            bool single = false, dbl = false;
            int singles = 0, doubles = 0;
            if (n > 0)
            {
                if (Mech.Technology == 0)
                {
                    dbl = clan;
                    if (dbl)
                    {
                        doubles = n / 2;
                    }
                    else
                    {
                        singles = n;
                    }
                    single = !dbl;
                }
                else
                {
                    single = !clan;
                    if (single)
                    {
                        singles = n;
                    }
                    else
                    {
                        dbl = true;
                        doubles = n / 3;
                    }
                }
            }
            if (single)
            {
                return string.Format("{0} external single heat sinks", singles);
            }
            if (dbl)
            {
                return string.Format("{0} external double heat sinks", doubles);
            }
            return "No external heat sinks";
        }

        /// <summary>
        /// One mark per crit slot, 8 sections of 12, at section * 12 + slot; WeaponLine sets them
        /// and the summary's silent entry clears them.
        /// </summary>
        private static readonly bool[] _marks = new bool[96];

        /// <summary>
        /// Returns the next summary line, or null once every slot is marked. It marks the first
        /// unmarked slot; for a weapon or ammo it marks later slots with the same code, then counts
        /// and marks later slots of the same kind and item index. Two copies of one weapon, each
        /// over two slots with codes differing between copies, give one line with count 2.
        /// </summary>
        private static string WeaponLine()
        {
            for (int section = 0; section < 8; section++)
            {
                for (int slot = 0; slot < 12; slot++)
                {
                    if (_marks[section * 12 + slot])
                    {
                        continue;
                    }
                    _marks[section * 12 + slot] = true;
                    int it = Mech.Crit(section, slot);
                    int kind = Campaign.ItemKind(it);
                    // Negative codes and kinds 2 and 3 are not listed; their slot stays marked so
                    // the scan moves past it.
                    bool weapon = it >= 0 && kind != 3 && kind != 2;
                    if (!weapon)
                    {
                        continue;
                    }
                    int index = Career.ItemIndex(kind, it, Tables);
                    int count = 0;
                    // Marks every slot after (s0, j0) that holds exactly code, so the other slots
                    // of a multi-slot item are not counted again.
                    void MarkCode(int s0, int j0, int code)
                    {
                        for (int s = s0; s < 8; s++)
                        {
                            for (int j = s == s0 ? j0 + 1 : 0; j < 12; j++)
                            {
                                if (Mech.Crit(s, j) == code)
                                {
                                    _marks[s * 12 + j] = true;
                                }
                            }
                        }
                    }
                    MarkCode(section, slot, it);
                    // The scan starts at the current slot, which is already marked, and checks
                    // only slots later in section and slot order.
                    for (int s = section; s < 8; s++)
                    {
                        for (int j = s == section ? slot : 0; j < 12; j++)
                        {
                            if (_marks[s * 12 + j])
                            {
                                continue;
                            }
                            int o = Mech.Crit(s, j);
                            if (o < 0)
                            {
                                continue;
                            }
                            int ok = Campaign.ItemKind(o);
                            if (ok == 3 || ok == 2 || ok != kind
                                || Career.ItemIndex(ok, o, Tables) != index)
                            {
                                continue;
                            }
                            _marks[s * 12 + j] = true;
                            count++;
                            MarkCode(s, j, o);
                        }
                    }
                    // Kind 0 prints a count and the weapon name; other kinds print tons of ammo,
                    // singular for exactly one: "1 ton X Ammo", "3 tons X Ammo".
                    if (kind == 0)
                    {
                        return string.Format("{0} {1}", count + 1, Tables.WeaponName(index));
                    }
                    // The count includes the hit that produced this line.
                    return count + 1 == 1
                        ? "1 ton " + Tables.WeaponName(index) + " Ammo"
                        : string.Format("{0} tons {1} Ammo", count + 1,
                            Tables.WeaponName(index));
                }
            }
            return null;
        }

        /// <summary>
        /// Refreshes the summary only while it is on screen.
        /// </summary>
        private static void RefreshSummary()
        {
            if (_summaryUp)
            {
                _summary.Refresh();
            }
        }

        /// <summary>
        /// Adds the selected item row to the selected section. A zero at the start of the section's
        /// record blocks adding, and no selected row, as when the item list is gone during
        /// assignment, brings a prompt. On the equipment list row 0 opens the engine page and row 9
        /// the armour page instead of adding. Every path then refits the mech and redraws the
        /// stats.
        /// </summary>
        private static void AddSelected()
        {
            // A destroyed section takes no items.
            if (Mech.I32(2272 + _m.Section * 18) == 0)
            {
                _s.Dialog("Cannot add items to|destroyed piece!#Ok", null);
                return;
            }
            ShellItemList.Entry selected = null;
            if (_items != null)
            {
                foreach (var e in _items.Entries)
                {
                    if (e.State > 0)
                    {
                        selected = e;
                        break;
                    }
                }
            }
            // Header entries are not in _rows, so a selected header counts as nothing selected.
            if (selected == null || !_rows.TryGetValue(selected, out var row))
            {
                _s.Dialog("Select item to add first#Ok", null);
                return;
            }
            if (_m.Current == _m.Stock.Equipment && row.Index == 0)
            {
                // Adding an engine opens the engine page.
                _m.EnginePanel = true;
                _m.ArmorPanel = false;
                _armor?.Free();
                _engine?.Free();
                _engine = EnginePanel();
                _engine.Init();
                _crits.Free();
                _crits.Init();
            }
            else if (_m.Current == _m.Stock.Equipment && row.Index == 9)
            {
                // Choosing armour opens the armour page rather than taking tons.
                _m.ArmorPanel = true;
                _m.EnginePanel = false;
                _engine?.Free();
                _crits.Free();
                _armor?.Free();
                _armor = ArmorPanel();
                _armor.Init();
            }
            else
            {
                if (_m.Current == _m.Stock.Equipment)
                {
                    _engine?.Free();
                }
                _m.ArmorPanel = _m.EnginePanel = false;
                _armor?.Free();
                _crits.Free();
                _crits.Init();
                // Compared before and after Add to catch an item that starts crit assignment.
                bool was = _m.Assigning;
                _m.Add(row.Index, row.Kind);
                if (!was && _m.Assigning)
                {
                    // The assign panel replaces the loadout list.
                    _armor?.Free();
                    BuildAssign();
                    _items?.Free();
                    _items = null;
                }
            }
            Mech.Refit(Tables);
            _stats.Refresh();
            if (!_m.Assigning)
            {
                BuildItems();
            }
            if (!_m.ArmorPanel)
            {
                _crits.Refresh();
            }
        }

        /// <summary>
        /// Removes the item in the highlighted crit slot. The first crit entry with State above 0
        /// counts as selected; none, or an empty slot there, brings a prompt. Byte 2508 is set to
        /// 1, which Accept reads as a change to confirm. While assigning, the assign list is
        /// rebuilt instead of the item list.
        /// </summary>
        private static void RemoveSelected()
        {
            ShellItemList.Entry selected = null;
            foreach (var e in _crits.Entries)
            {
                if (e.State > 0)
                {
                    selected = e;
                    break;
                }
            }
            if (selected == null || Mech.Crit(_m.Section, selected.Data) < 1)
            {
                _s.Dialog("Select critical to remove first#Ok", null);
                return;
            }
            _m.RemoveSlot(selected.Data);
            Mech.Data[2508] = 1;
            _crits.Refresh();
            Mech.Refit(Tables);
            _stats.Refresh();
            if (_m.Assigning)
            {
                StartAssigning();
            }
            else
            {
                BuildItems();
            }
        }

        // "Accept customizations?": No undoes, Yes checks the tonnage and
        // charges the price.
        private static void Accept(System.Action<bool> done)
        {
            // done(true) lets the caller go on and done(false) keeps the current mech on screen.
            // Dialog answers count from 0 in button order, so 1 is No. Mode 1 checks funds and
            // charges, mode 0 commits at no cost, and other modes commit nothing here.
            var c = _s.Career;
            _stats.Refresh();
            // Nothing to accept unless the mech was changed.
            if (Mech.Data[2508] != 1)
            {
                done(true);
                return;
            }
            _s.Dialog("Accept customizations?#Yes|No", a =>
            {
                if (a == 1)
                {
                    _click.Play();
                    _m.Undo();
                    UpdatePrice();
                    _m.ForgetItems();
                    done(true);
                    return;
                }
                Mech.Refit(Tables);
                _stats.Refresh();
                // Loaded mass above the maximum refuses the accept; equal mass passes.
                if (Mech.I32(512) < Mech.I32(516))
                {
                    _s.Dialog("Mech exceeds|Defined Maximum Tonnage.#Ok", null);
                    done(false);
                    return;
                }
                if (c.Mode == 1)
                {
                    int price = _m.Price;
                    if (c.Funds < price)
                    {
                        // Short funds ask again: No keeps the changes and reports false, Yes
                        // undoes them and reports true.
                        _s.Dialog("Insufficient Funds!|Undo customizations?#Yes|No",
                            a2 =>
                            {
                                _click.Play();
                                if (a2 != 0)
                                {
                                    done(false);
                                    return;
                                }
                                _m.Undo();
                                UpdatePrice();
                                _m.ForgetItems();
                                done(true);
                            });
                        return;
                    }
                    // The pay sound goes to BlockUntilEnd before the price is committed and the
                    // cost shown.
                    _s.BlockUntilEnd(_pay);
                    _m.Commit(price);
                    _s.Dialog("Customization cost " + Debriefing.Money(price) + " CBills#Ok", null);
                }
                else if (c.Mode == 0)
                {
                    _s.BlockUntilEnd(_pay);
                    _m.Commit(0);
                }
                _m.ForgetItems();
                done(true);
            });
        }

        // The instant action editor: Accept?, then the leave-anyway question.
        // An accepted mech is checked and its MEK written here.
        private static void LabExit()
        {
            // Yes runs the lab check on the mech's MEK data with whole tons (5500 hundredths give
            // 55). With no problem the MEK is written, with only a warning if that fails, and the
            // screen leaves. A problem is shown, then answering No to Abort returns to the editor;
            // Abort Yes, or No to the first question, clears the lab mech and leaves.
            var mech = InstantAction.LabMech;
            _s.Dialog("Accept Customizations?#Yes|No", a =>
            {
                if (a == 0)
                {
                    string problem = MechLabCheck.Check(mech.ToMek(), mech.Tons100 / 100,
                        mech.Name, mech.Technology, Tables);
                    if (problem == null)
                    {
                        if (!InstantAction.WriteLabMek(mech))
                        {
                            UnityEngine.Debug.LogWarning(
                                "MW2 shell: could not write the variant's MEK");
                        }
                        Leave(LabDoneMessage);
                        return;
                    }
                    _s.Dialog(problem + "#Ok", _ =>
                    {
                        _s.Dialog("Abort Customization?#Yes|No", b =>
                        {
                            if (b == 1)
                            {
                                // Back to the editor.
                                _exitButton.SetFrame(0);
                                return;
                            }
                            InstantAction.LabMech = null;
                            Leave(LabDoneMessage);
                        });
                    });
                    return;
                }
                InstantAction.LabMech = null;
                Leave(LabDoneMessage);
            });
        }

        /// <summary>
        /// Switches to the previous (-1) or next (+1) mech once Accept allows it. Open pages are
        /// freed first, then pictures or summary, stats, highlight, crits, items and price are all
        /// redrawn for the new mech, and mode 1 repeats the repair warning. A refused accept keeps
        /// the current mech.
        /// </summary>
        private static void Cycle(int step, ShellAnim button)
        {
            var c = _s.Career;
            button.SetFrame(1);
            _s.Anims.Step();
            _click.Play();
            Accept(ok =>
            {
                if (ok)
                {
                    _armor?.Free();
                    _engine?.Free();
                    _m.Cycle(step);
                    if (!_summaryUp)
                    {
                        ShowSections();
                    }
                    else
                    {
                        _summary.Refresh();
                    }
                    _stats.Refresh();
                    MarkSection(false);
                    _crits.ClearStates();
                    if (!_m.ArmorPanel)
                    {
                        _crits.Refresh();
                    }
                    BuildItems();
                    UpdatePrice();
                    button.SetFrame(0);
                    _s.Anims.Step();
                    if (c.Mode == 1 && _m.NeedsRepair())
                    {
                        _s.Dialog("Warning: Customizing prevents future repairs.#Ok", null);
                    }
                }
            });
        }

        /// <summary>
        /// Shows a button pressed with a click sound; callers put it back to frame 0 when done.
        /// </summary>
        private static void Press(ShellAnim button)
        {
            _click.Play();
            button.SetFrame(1);
            _s.Anims.Step();
        }

        /// <summary>
        /// Tabs run 2 to 6, the same numbers as their regions. The info panel is always dropped.
        /// Moving to any tab but 5 closes an open armour or engine page and restores the crit list;
        /// on tab 5 the page stays. The item list is rebuilt for the new tab.
        /// </summary>
        private static void PickTab(int tab)
        {
            _info?.Free();
            _info = null;
            _m.ShowTab(tab);
            for (int i = 0; i < 5; i++)
            {
                _tabs[i].SetFrame(0);
            }
            _tabs[tab - 2].SetFrame(1);
            _click.Play();
            if (tab != 5)
            {
                if (_m.ArmorPanel)
                {
                    _m.ArmorPanel = false;
                    _stats.Refresh();
                    _armor?.Free();
                    _crits.Init();
                    _crits.Refresh();
                }
                else if (_m.EnginePanel)
                {
                    _m.EnginePanel = false;
                    _engine?.Free();
                }
            }
            BuildItems();
        }

        /// <summary>
        /// Selects a section from the body picture. The crit list is freed first and rebuilt only
        /// off the armour page; on the armour page it stays freed and the page refreshes to show
        /// the new section's values.
        /// </summary>
        private static void PickSection(int section)
        {
            _crits.Free();
            Mech.SetI32(0x364, section);
            MarkSection(true);
            if (!_m.ArmorPanel)
            {
                _crits.ClearStates();
                _crits.Init();
                _crits.Refresh();
            }
            else
            {
                _armor.Refresh();
            }
        }

        // Swaps the mech picture for the summary background and list.
        private static void ToggleSummary()
        {
            // Opening loads picture 4 in mode 2 or 5 otherwise, disables body regions 11 to 18 so
            // clicks there no longer pick sections, hides the section pictures and builds the
            // summary. Closing undoes each step, and ShowSections redraws the pictures with the
            // current selection.
            var c = _s.Career;
            if (!_summaryUp)
            {
                _summaryUp = true;
                _summaryButton.SetFrame(0);
                _s.Surface.LoadBackground(
                    ShellPcx.Decode(_s.Fix.Unpack(c.Mode == 2 ? 4 : 5)));
                for (int i = 11; i <= 18; i++)
                {
                    _regions.Disable(i);
                }
                foreach (var sec in _sections)
                {
                    sec.Hide();
                }
                _summary?.Free();
                _summary = Summary();
                _summary.Init();
            }
            else
            {
                _summaryUp = false;
                _summaryButton.SetFrame(1);
                _s.Surface.LoadBackground(
                    ShellPcx.Decode(_s.Fix.Unpack(c.Mode == 2 ? 1 : 2)));
                for (int i = 11; i <= 18; i++)
                {
                    _regions.Enable(i);
                }
                _summary?.Free();
                ShowSections();
            }
            _s.Anims.Step();
        }

        // Rename: enter or a click sets the name, escape cancels.
        private static void StartRename()
        {
            // Hiding the name entry makes room for the edit line; the buffer starts from the
            // stored name, and _editing routes Tick to EditTick.
            _name.Data = 0;
            _stats.Refresh();
            _edited = Mech.Str(0x100, 0x3A);
            _editing = true;
            ShowEdit();
        }

        private static void ShowEdit()
        {
            _editText?.Hide();
            // Replaces the edit line on each call, drawn at 27, 63 with a trailing underscore as
            // the cursor.
            _editText = new ShellText(_s.Surface, _s.Font6, _edited + "_",
                27, 63, _bright, false);
            _editText.Show(1);
        }

        /// <summary>
        /// Reads this frame's typed keys. Backspace drops the last character and Enter commits and
        /// keeps. A printable ASCII character other than ~ is added only while the name is not yet
        /// 18 characters and, with the cursor, under 197 pixels wide. Escape commits without
        /// keeping, which cancels; a click keeps. Without a commit the line is redrawn and editing
        /// goes on.
        /// </summary>
        private static void EditTick()
        {
            var s = _s;
            bool commit = false, keep = false;
            foreach (char k in Input.inputString)
            {
                if (k == '\b')
                {
                    if (_edited.Length > 0)
                    {
                        _edited = _edited.Substring(0, _edited.Length - 1);
                    }
                    continue;
                }
                if (k == '\r' || k == '\n')
                {
                    commit = keep = true;
                    continue;
                }
                if (k > 31 && k < 128 && k != '~' && _edited.Length != 18
                    && s.Font6.Width(_edited + k + "_") < 197)
                {
                    _edited += k;
                }
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                commit = true;
            }
            if (s.MouseClicked)
            {
                // A click commits the name.
                commit = keep = true;
            }
            if (!commit)
            {
                ShowEdit();
                return;
            }
            _editing = false;
            _editText?.Hide();
            _editText = null;
            if (keep)
            {
                // A kept name is stored in upper case and the value at 0x994 set to 1; the unit
                // copy is found by MechId and updated only when one exists.
                string name = _edited.ToUpperInvariant();
                // Both the working mech and the unit's copy are renamed.
                Mech.SetStr(0x100, name);
                Mech.SetI32(0x994, 1);
                var unit = s.Career.UnitCopies.Find(m => m.MechId == Mech.MechId);
                if (unit != null)
                {
                    unit.SetStr(0x100, name);
                    unit.SetI32(0x994, 1);
                }
            }
            // Whether kept or cancelled, the name entry shows again with the stored name.
            _name.Data = 1;
            _stats.Refresh();
        }

        /// <summary>
        /// Every shell event arrives here. While renaming only animations and EditTick run. A tick
        /// steps animations and handles a pending click, stopping if that click left. Then Byte23BA
        /// outside mode 2, or ExitMessage, goes through Accept and leaves with the event unless it
        /// is a tick. Any other non-tick event leaves at once and passes the event on.
        /// </summary>
        private static void Tick(uint ev)
        {
            var s = _s;
            var c = s.Career;
            if (_editing)
            {
                s.Anims.Step();
                EditTick();
                return;
            }
            if (ev == Mw2Ev.Tick)
            {
                s.Anims.Step();
                bool was = s.MouseClicked;
                bool twice = s.MouseDouble;
                int x = s.MouseX, y = s.MouseY;
                if (was)
                {
                    Clicked(x, y, twice);
                }
                if (_closed)
                {
                    return;
                }
            }

            if ((c.Byte23BA && c.Mode != 2) || ev == ExitMessage)
            {
                c.Byte23BA = false;
                uint target = ev;
                Accept(ok =>
                {
                    if (!ok)
                    {
                        _exitButton.SetFrame(0);
                        return;
                    }
                    if (target != Mw2Ev.Tick)
                    {
                        Leave(target);
                    }
                });
                return;
            }
            if (ev != Mw2Ev.Tick)
            {
                Leave(ev);
            }
        }

        private static void Clicked(int x, int y, bool twice)
        {
            var s = _s;
            var c = s.Career;

            // Tests open lists before the fixed regions: engine page, armour page, assign list,
            // item list, crit list, then the region switch. One click can reach several of these;
            // among the lists only the double-click add and remove return early. Each list hit
            // refreshes the affected lists, stats, price and summary.
            if (_m.EnginePanel && _engine.Hit(x, y) is {} hit)
            {
                // The mech counts as changed when its engine differs from the backup.
                hit.Click(hit);
                if (Mech.I32(524) != _m.Backup.I32(524))
                {
                    Mech.Data[2508] = 1;
                }
                _engine.Refresh();
                Mech.Refit(Tables);
                _stats.Refresh();
                UpdatePrice();
                RefreshSummary();
            }

            if (_m.ArmorPanel && _armor.Hit(x, y) is {} straight)
            {
                straight.Click(straight);
                _armor.Refresh();
                _stats.Refresh();
                UpdatePrice();
                MarkSection(false);
                RefreshSummary();
            }

            // Assign rows respond only to a double click.
            if (_m.Assigning && _assign != null && _assign.Hit(x, y) is {} assign && twice)
            {
                AssignRow(assign);
            }

            // One click takes the row; a double click also adds it.
            if (!_m.Assigning && _items != null && _items.Hit(x, y) is {} row)
            {
                // Taking an item row clears any crit highlight, so Add and Remove each see only
                // their own selection.
                if (!_m.ArmorPanel)
                {
                    _crits.ClearStates();
                    _crits.Refresh();
                }
                row.Click(row);
                _items.Refresh();
                RefreshSummary();
                if (twice)
                {
                    AddSelected();
                    _addButton.SetFrame(0);
                    UpdatePrice();
                    RefreshSummary();
                    return;
                }
            }

            if (!_m.ArmorPanel && _crits.Hit(x, y) is {} slot)
            {
                _items?.ClearStates();
                _items?.Refresh();
                slot.Click(slot);
                _crits.Refresh();
                RefreshSummary();
                if (twice)
                {
                    RemoveSelected();
                    _removeButton.SetFrame(0);
                    UpdatePrice();
                    RefreshSummary();
                    return;
                }
            }

            // Ids with no case, such as 1, 20 or a miss, fall through to the section test below
            // and do nothing unless they lie in 11 to 18.
            int id = _regions.Hit(x, y);
            switch (id)
            {
                case 0:
                    if (_m.Assigning)
                    {
                        break; // Exit is disabled while assigning.
                    }
                    // Outside mode 2 the exit goes through Accept; a refusal resets the button,
                    // otherwise mode 0 leaves with InitialAccessDoneMessage and other modes with
                    // MechBayMessage.
                    _exitButton.SetFrame(1);
                    s.Anims.Step();
                    s.BlockUntilEnd(_exit);
                    if (c.Mode == 2)
                    {
                        LabExit();
                        return;
                    }
                    Accept(ok =>
                    {
                        if (!ok)
                        {
                            _exitButton.SetFrame(0);
                            return;
                        }
                        Leave(c.Mode == 0
                            ? InitialAccessDoneMessage
                            : MechBayMessage);
                    });
                    return;

                case 2: case 3: case 4: case 5: case 6:
                    if (!_m.Assigning)
                    {
                        PickTab(id);
                    }
                    return;

                case 7: case 8:
                    // Nothing to cycle with a single mech.
                    if (c.Mode != 2 && c.UnitMechs.Count != 1 && !_m.Assigning)
                    {
                        // Region 7 steps back one mech and region 8 forward one.
                        Cycle(id == 7 ? -1 : 1, id == 7 ? _prevButton : _nextButton);
                    }
                    return;

                case 9:
                    Press(_removeButton);
                    RemoveSelected();
                    _removeButton.SetFrame(0);
                    UpdatePrice();
                    RefreshSummary();
                    return;

                case 10:
                    // After this break the id reaches the section test, where 10 matches nothing.
                    if (_m.ArmorPanel || _m.EnginePanel)
                    {
                        break; // Add is dead while a panel is up.
                    }
                    Press(_addButton);
                    if (_m.Assigning)
                    {
                        AssignRow(null);
                    }
                    else
                    {
                        AddSelected();
                        UpdatePrice();
                        RefreshSummary();
                    }
                    _addButton.SetFrame(0);
                    return;

                case 19: // summary
                    ToggleSummary();
                    return;

                case 21: // opens the rename.
                    StartRename();
                    return;
            }

            // Region 11 to 18 goes through SpotSection to a section index.
            if (id >= 11 && id <= 18)
            {
                PickSection(SpotSection[id - 11]);
            }
        }

        /// <summary>
        /// Tears the screen down once, with _closed making later calls return. Regions, every list
        /// that exists, the customizer, animations and surface draw hooks go, each sound is
        /// released, the event is posted on and Tick is unregistered.
        /// </summary>
        private static void Leave(uint ev)
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            var s = _s;
            _regions.Dispose();
            _regions = null;
            foreach (var list in new[] { _crits, _items, _info, _stats, _armor, _engine, _summary, _assign })
            {
                list?.Free();
            }
            _assign = null;
            _summary = null;
            _engine = null;
            _armor = null;
            _info = null;
            _items = null;
            _m.Close();
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            _click.Release();
            _ambient.Release();
            _pay.Release();
            _sectionSound.Release();
            _select.Release();
            _exit.Release();
            // The event is posted with the same second argument Open uses when it leaves early.
            s.Post(ev, 49199u);
            s.Unregister();
        }
    }
}
