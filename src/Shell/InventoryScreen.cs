/*
 * Shows the career's owned mechs and stored items as a paged, tabbed list with a picture beside
 * it. Open reads the item categories from the career, picks office or dock art by Byte23B9, builds
 * six tab buttons and an exit button, and registers Tick. Every redraw goes through ShowRows,
 * which hides and rebuilds all text lines, while ShowMechPicture and ShowTabPicture switch the
 * picture. Tick handles the paging keys, mech row selection and tab clicks. On any non-tick event
 * it tears everything down and posts that event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>The campaign warehouse and mech bay: a mech tab with names and values, and five tabs of
    /// weapons, equipment and ammunition with quantities and prices, damaged stock shown in its own color.
    /// The selected mech's picture, or the tab's picture, is shown at 418,122.</summary>
    public static class InventoryScreen
    {
        private const int PictureX = 418, PictureY = 122;
        /// <summary>
        /// Color numbers passed to ShellSurface.MakeRemap.
        /// </summary>
        private const int Normal = 22, Bright = 17, Damaged = 143;
        /// <summary>
        /// Region 0 is the exit button; regions 1 to 6 are the tabs, which Tick maps to tab numbers
        /// 0 to 5.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(500, 433, 602, 473, 0, 0, ""),
            new ShellRegions.Entry(60, 41, 152, 75, 0, 0, ""),
            new ShellRegions.Entry(153, 41, 241, 75, 0, 0, ""),
            new ShellRegions.Entry(242, 41, 331, 75, 0, 0, ""),
            new ShellRegions.Entry(332, 41, 421, 75, 0, 0, ""),
            new ShellRegions.Entry(422, 41, 511, 75, 0, 0, ""),
            new ShellRegions.Entry(512, 41, 602, 75, 0, 0, ""),
        };
        /// <summary>
        /// Each array holds six tab sprites followed by the exit button; the dock set is used when
        /// Byte23B9 is set.
        /// </summary>
        private static readonly string[] OfficeSprites = { "ocbime", "ocbim", "ocbien", "ocbip", "ocbieq", "ocbia", "ocbie" };
        private static readonly string[] DockSprites = { "inmech", "inmiss", "inenrg", "inproj", "inequp", "inammo", "inexit" };
        /// <summary>
        /// One picture per item tab 1 to 5; ShowTabPicture appends 2 in the dock and 1 in the
        /// office.
        /// </summary>
        private static readonly string[] TabPictures = { "amissle", "alaser", "aproj", "aequipt", "aammo" };
        private static readonly int[] TabX = { 66, 156, 245, 334, 424, 514 };

        private static Mw2Shell _shell;
        private static ShellRegions _regions;
        private static ShellSound _click, _exit, _select;
        private static InventoryCategories _categories;
        private static ShellAnim[] _tabs;
        private static ShellAnim _exitButton, _mechPicture;
        /// <summary>
        /// _selected indexes Career.UnitMechs and is -1 when there are none; ShowRows clamps _page.
        /// </summary>
        private static int _tab, _page, _selected;
        /// <summary>
        /// Every text drawn since the last ShowRows, kept so that all of them can be hidden.
        /// </summary>
        private static readonly List<ShellText> Lines = new List<ShellText>();
        /// <summary>
        /// Tab pictures, created on first use and shown or hidden after that until the screen
        /// closes.
        /// </summary>
        private static readonly ShellAnim[] Pictures = new ShellAnim[5];

        public static void Open(Mw2Shell shell)
        {
            _shell = shell;
            _tab = 0; _page = 0;
            _categories = InventoryCategories.Read(shell.Career);
            shell.Anims.Clear();
            // Reset so that pictures are built again on this visit rather than reused.
            for (int i = 0; i < Pictures.Length; i++) Pictures[i] = null;
            _mechPicture = null;
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(shell.Career.Byte23B9 ? 45 : 31)));
            var sprites = shell.Career.Byte23B9 ? DockSprites : OfficeSprites;
            _tabs = new ShellAnim[6];
            for (int i = 0; i < 6; i++)
            {
                _tabs[i] = new ShellAnim(shell.Anims, sprites[i], TabX[i], 46, 97);
                _tabs[i].Show();
            }
            _exitButton = new ShellAnim(shell.Anims, sprites[6], 510, 440, 97);
            _exitButton.Show();
            // Tab 0, the mech tab, starts pressed.
            _tabs[0].SetFrame(1);
            _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots, () => true);
            _click = Sound(53, 50); _exit = Sound(57, 30); _select = Sound(52, 20);
            _selected = shell.Career.UnitMechs.Count > 0 ? 0 : -1;
            if (_selected >= 0) ShowMechPicture();
            ShowRows();
            shell.FlushKeys();
            shell.Register(Tick);
        }

        private static ShellSound Sound(int record, int volume)
        {
            var sound = new ShellSound(_shell.gameObject, _shell.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        private static void Draw(string value, int x, int y, int color = Normal)
        {
            // Each line gets a fresh remap of its own color.
            var text = new ShellText(_shell.Surface, _shell.Font11, value, x, y, ShellSurface.MakeRemap(color));
            text.Show(1);
            Lines.Add(text);
        }

        private static void DrawRight(string value, int right, int y, int color = Normal)
        {
            // Right-aligns by starting the text its own width to the left of right.
            Draw(value, right - _shell.Font11.Width(value), y, color);
        }

        /// <summary>
        /// Invariant group separators: 1234567 gives 1,234,567.
        /// </summary>
        private static string Money(int value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A new picture name tears its own down and rebuilds it.</summary>
        private static void ShowMechPicture()
        {
            // Tab pictures are hidden first, and the old mech picture is destroyed rather than
            // reused.
            HidePictures();
            if (_mechPicture != null)
            {
                _mechPicture.Hide();
                _mechPicture.Destroy();
                _mechPicture = null;
            }
            // With no valid selection, no mech picture is shown.
            if (_selected < 0 || _selected >= _shell.Career.UnitMechs.Count) return;
            _mechPicture = new ShellAnim(_shell.Anims, "a" + _shell.Career.UnitMechs[_selected].Code, PictureX, PictureY, 40);
            _mechPicture.Show();
        }

        private static void HidePictures()
        {
            _mechPicture?.Hide();
            foreach (var picture in Pictures) picture?.Hide();
        }

        private static void ShowTabPicture(int tab)
        {
            HidePictures();
            // Only tabs 1 to 5 have pictures, stored at index tab minus 1; tab 0 uses
            // ShowMechPicture instead.
            int index = tab - 1;
            if (Pictures[index] == null)
                Pictures[index] = new ShellAnim(_shell.Anims, TabPictures[index] + (_shell.Career.Byte23B9 ? "2" : "1"), PictureX, PictureY, 40);
            Pictures[index].Show();
        }

        /// <summary>
        /// The number of Font11 rows that fit in 300 pixels, at least one: a height of 12 gives 25
        /// rows.
        /// </summary>
        private static int MaxRows => Mathf.Max(1, 300 / _shell.Font11.Height);

        private static void ShowRows()
        {
            foreach (var line in Lines) line.Hide();
            Lines.Clear();
            var career = _shell.Career;
            int height = _shell.Font11.Height;
            int rows = MaxRows;
            if (_tab == 0)
            {
                Draw("Mech", 82, 115, Bright);
                DrawRight("Value", 282, 115, Bright);
                // Pulls the page back to the last one that has mechs: with 30 mechs and 25 rows
                // the largest page is 1, and with none it is 0.
                _page = Mathf.Min(_page, Mathf.Max(0, (career.UnitMechs.Count - 1) / rows));
                int first = _page * rows;
                for (int i = 0; i < rows && first + i < career.UnitMechs.Count; i++)
                {
                    var unit = career.UnitMechs[first + i];
                    int chassis = _shell.Data.Tables.FindMech(unit.Code, 71);
                    // A unit's own name comes first, then the chassis name, then its MekName when
                    // the code matches no chassis.
                    string name = unit.Name.Length > 0 ? unit.Name
                        : chassis >= 0 ? _shell.Data.Tables.MechName(chassis) : unit.MekName;
                    // Rows start two lines below the header.
                    int y = 115 + (2 + i) * height;
                    int color = first + i == _selected ? Bright : Normal;
                    Draw(name, 82, y, color);
                    DrawRight(Money(ShellEconomy.MechPrice(unit, career.Year, _shell.Data.Tables)), 282, y, color);
                }
                return;
            }
            var list = _tab == 1 ? _categories.Missiles
                : _tab == 2 ? _categories.Energy
                : _tab == 3 ? _categories.Projectiles
                : _tab == 4 ? _categories.Equipment : _categories.Ammo;
            int headY = 90 + 2 * height;
            // An empty category shows only None, without the column headings.
            if (list.Count == 0) { Draw("None", 82, headY); return; }
            Draw(_tab == 4 ? "Equipment" : "Weapon", 82, headY, Bright);
            DrawRight("Qty", 202, headY, Bright);
            DrawRight("Price/unit", 322, headY, Bright);
            // The grouping flag is set only on tab 5, the ammunition tab.
            var groups = InventoryCategories.GroupItems(list, _tab == 5);
            _page = Mathf.Min(_page, Mathf.Max(0, (groups.Count - 1) / rows));
            int offset = _page * rows;
            for (int i = 0; i < rows && offset + i < groups.Count; i++)
            {
                var group = groups[offset + i];
                int y = 90 + (5 + i) * height;
                // Equipment indices outside 0 to 11 print a visible marker instead of a name.
                Draw(_tab != 4
                    ? _shell.Data.Tables.WeaponName(group.Index)
                    : group.Index < 0 || group.Index > 11
                        ? $"BAD EQUIP!! {group.Index}"
                        : ShellFont.Tr(_shell.Data.Tables.EquipmentName(group.Index)) + ":",
                    82, y);
                bool damaged = group.Damaged > 0;
                // A damaged group shows the pristine count and a slash ending at 202, then the
                // damaged count ending at 212 in the damaged color.
                if (damaged)
                {
                    DrawRight($"{group.Pristine} /", 202, y);
                    DrawRight(group.Damaged.ToString(), 212, y, Damaged);
                }
                else DrawRight(group.Pristine.ToString(), 212, y);
                // With no pristine units, the pristine price shows as 0.
                int pristinePrice = group.Pristine > 0 ? group.Price : 0;
                DrawRight(damaged ? Money(pristinePrice) + " / " : Money(pristinePrice), 322, y);
                // The damaged price starts at 322, where the right-aligned first price ends.
                if (damaged) Draw(Money(group.Price), 322, y, Damaged);
            }
        }

        private static int MechRowAt(int x, int y)
        {
            // Only the mech tab between x 82 and 282 can hit a row. The result is an index into
            // UnitMechs, not a screen row.
            if (_tab != 0 || x < 82 || x >= 282) return -1;
            int height = _shell.Font11.Height;
            for (int base_ = _page * MaxRows, i = 0; i < MaxRows && base_ + i < _shell.Career.UnitMechs.Count; i++)
            {
                int rowY = 115 + (2 + i) * height;
                // A row is hit within Font7's height from its top, while the rows themselves are
                // spaced by Font11's height.
                if (y >= rowY && y < rowY + _shell.Font7.Height) return base_ + i;
            }
            return -1;
        }

        private static void Tick(uint ev)
        {
            var shell = _shell;
            if (ev == Mw2Ev.Tick)
            {
                shell.TickCounter++;
                shell.Anims.Step();
                // The region is tested on every tick but acted on only after a click.
                int region = _regions.Hit(shell.MouseX, shell.MouseY);
                // Page Down and Page Up turn the pages.
                if (Input.GetKeyDown(KeyCode.PageDown)) { _page++; ShowRows(); }
                // Page Up stops at 0; Page Down has no bound here and relies on ShowRows to clamp
                // it.
                if (Input.GetKeyDown(KeyCode.PageUp)) { _page = Mathf.Max(0, _page - 1); ShowRows(); }
                if (shell.MouseClicked)
                {
                    int row = MechRowAt(shell.MouseX, shell.MouseY);
                    if (row >= 0)
                    {
                        _selected = row;
                        ShowMechPicture();
                        _select.Play();
                        ShowRows();
                    }
                    // Exit works only in career Mode 1; in any other mode a click on it does
                    // nothing, because region 0 also fails the tab test.
                    if (region == 0 && shell.Career.Mode == 1)
                    {
                        _exitButton.SetFrame(1);
                        shell.BlockUntilEnd(_exit);
                        // The exit sound plays to its end before the event is chosen: 49206 in the
                        // dock, 49185 in the office.
                        ev = shell.Career.Byte23B9 ? 49206u : 49185u;
                    }
                    else if (region > 0 && region < 7)
                    {
                        // Regions 1 to 6 become tabs 0 to 5, each opened at page 0.
                        _tab = region - 1; _page = 0;
                        foreach (var button in _tabs) button.SetFrame(0);
                        _tabs[_tab].SetFrame(1);
                        _click.Play();
                        if (_tab == 0) ShowMechPicture(); else ShowTabPicture(_tab);
                        ShowRows();
                    }
                }
            }
            // Any non-tick event closes the screen. Lines, regions, anims, pictures and sounds are
            // released, Tick is unregistered, and the event is posted with 49183.
            if (ev == Mw2Ev.Tick) return;
            foreach (var line in Lines) line.Hide();
            Lines.Clear();
            _regions.Dispose(); _regions = null;
            shell.Anims.Clear();
            for (int i = 0; i < Pictures.Length; i++) Pictures[i] = null;
            _mechPicture = null;
            shell.Surface.DrawAfter.Clear();
            shell.Surface.DrawBefore.Clear();
            _click?.Release(); _exit?.Release(); _select?.Release();
            shell.Unregister();
            shell.Post(ev, 49183u);
        }
    }
}
