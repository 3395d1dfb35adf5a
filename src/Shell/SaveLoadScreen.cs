/*
 * Runs the save/load screen as a shell tick handler. Open reads the header of each of ten save
 * files, draws their names, sets up buttons and sounds, and registers Tick. Tick routes clicks on
 * slot rows and on the Load, Save and Exit spots, and a second click on the highlighted row hands
 * every later tick to the name editor until the edit ends. Load and Save can first ask in a Yes/No
 * dialog, and both end in Leave, which tears everything down once and posts the next event. Which
 * buttons appear depends on the event the screen was opened from and on career flags.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>
    /// Save/Load Game. Ten save slots, each its own file. Saves are written to the
    /// writable data folder and read from there or, failing that, the game folder.
    /// </summary>
    public static class SaveLoadScreen
    {
        /// <summary>
        /// All state is static and shared between Open, Tick and the dialog callbacks, so only one
        /// instance of this screen can be live at a time.
        /// </summary>
        private static Mw2Shell _s;
        private static uint _from;              // event to leave to
        private static ShellRegions _regions;
        private static ShellSound _saved, _loaded, _enter, _ambient;
        private static ShellAnim _loadButton, _saveButton, _exitButton;
        /// <summary>
        /// Colour remaps for plain and highlighted slot names; the bright one is also used for the
        /// edit line.
        /// </summary>
        private static byte[] _normal, _bright;
        /// <summary>
        /// Set by Leave so that later calls do nothing; Open clears it for the next visit.
        /// </summary>
        private static bool _closed;

        // Where a save is written.
        public static string WritePath(int n)
        {
            // Slot n maps to mersave{n}.sav, e.g. slot 3 gives mersave3.sav under the persistent
            // data folder; Save writes only through this path.
            return Path.Combine(Application.persistentDataPath, "mersave" + n + ".sav");
        }

        // The writable folder first, then the game folder; null when neither has the file.
        public static string ReadPath(Mw2Shell s, int n)
        {
            string writable = WritePath(n);
            if (File.Exists(writable))
                return writable;

            // A null GameFolder becomes an empty string, so the fallback is the bare file name
            // relative to the current directory.
            string gameFolder = Path.Combine(s.GameFolder ?? "", "mersave" + n + ".sav");
            return File.Exists(gameFolder) ? gameFolder : null;
        }

        private static bool LoadOnly(Mw2Shell s)
        {
            // True when the screen was opened from one of three particular events, or from a
            // fourth while the career mode is 2; in this state empty slots are disabled, Save is
            // hidden and names cannot be edited.
            return _from == 49195u
                || _from == 49193u
                || _from == 49201u
                || (_from == 49199u && s.Career.Mode == 2);
        }
        /// <summary>
        /// Index order matters: 0–9 are the slot rows matching _slots, and 10, 11 and 12 are the
        /// indexes that Tick, Disable and Enable treat as Load, Save and Exit.
        /// </summary>
        private static readonly ShellRegions.Entry[] Spots = new[]
        {
            // Ten slots.
            new ShellRegions.Entry(32, 83, 297, 116, 41, 91, ""),
            new ShellRegions.Entry(32, 117, 297, 151, 41, 125, ""),
            new ShellRegions.Entry(32, 152, 297, 186, 41, 160, ""),
            new ShellRegions.Entry(32, 187, 297, 221, 41, 195, ""),
            new ShellRegions.Entry(32, 222, 297, 256, 41, 230, ""),
            new ShellRegions.Entry(32, 257, 297, 291, 41, 265, ""),
            new ShellRegions.Entry(32, 292, 297, 326, 41, 300, ""),
            new ShellRegions.Entry(32, 327, 297, 361, 41, 335, ""),
            new ShellRegions.Entry(32, 362, 297, 397, 41, 370, ""),
            new ShellRegions.Entry(32, 398, 297, 432, 41, 406, ""),
            new ShellRegions.Entry(392, 387, 507, 429, 41, 406, ""),   // Load
            new ShellRegions.Entry(508, 387, 618, 429, 41, 406, ""),   // Save
            new ShellRegions.Entry(462, 435, 556, 474, 41, 406, ""),   // Exit
        };

        /// <summary>
        /// Per-row state rebuilt on every Open: Name and date come from the file header, Exists
        /// marks a readable header, and Text is the drawn label, replaced on each redraw.
        /// </summary>
        private sealed class Slot
        {
            public string Name = "";
            public string File;
            public int Month, Year;
            public bool Exists;
            public ShellText Text;
        }
        private static readonly Slot[] _slots = new Slot[10];

        /// <summary>
        /// When set, Load is hidden and disabled just as when career byte 9114 is 1; Next clears it
        /// as the screen leaves.
        /// </summary>
        public static bool BeforeNewCareer;

        public static void Open(Mw2Shell s, uint from)
        {
            // The static state survives from the previous visit, so every per-session field is
            // reset here.
            _s = s; _from = from; _closed = false;
            _editing = false; _selected = -1;
            _normal = ShellSurface.MakeRemap(22);
            _bright = ShellSurface.MakeRemap(17);
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(20)));
            _saved = Sound(83);
            _loaded = Sound(79);
            _enter = Sound(78);
            _ambient = Sound(105);
            _ambient.LoopForever();
            _ambient.Play();
            s.Anims.Clear();
            _loadButton = Button("saveload", 402, 397);
            _saveButton = Button("savesave", 529, 397);
            _exitButton = Button("saveexit", 467, 440);
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);

            // Counts slots with a readable header so the load-only case can bail out when there
            // are none.
            int found = 0;
            for (int n = 0; n < 10; n++)
            {
                // All ten Slot objects are replaced on each visit; Month and Year start as the
                // index and are overwritten only when a header is read.
                var slot = _slots[n] = new Slot { Month = n, Year = n, File = "mersave" + n + ".sav" };
                string path = ReadPath(s, n);
                byte[] file = null;
                if (path != null)
                    try
                    {
                        using var f = File.OpenRead(path);
                        // If one Read returns fewer than 11875 bytes, file is set to null and the
                        // slot is treated as empty, the same as a missing file or an I/O error.
                        file = new byte[11875];
                        if (f.Read(file, 0, file.Length) != file.Length) file = null;
                    }
                    catch (IOException) { file = null; }
                if (file == null)
                {
                    if (LoadOnly(s)) _regions.Disable(n);
                    continue;
                }

                found++;
                // The name is the ASCII run from offset 2 up to the first zero byte, e.g.
                // 'A','B',0 at offsets 2–4 gives "AB"; with no zero byte it runs to the end of the
                // buffer.
                int end = 2;
                while (end < file.Length && file[end] != 0) end++;
                slot.Name = Encoding.ASCII.GetString(file, 2, end - 2);
                // Month and Year are 32-bit integers at offsets 294 and 290, read in the machine's
                // byte order.
                slot.Month = System.BitConverter.ToInt32(file, 294);
                slot.Year = System.BitConverter.ToInt32(file, 290);
                slot.Exists = true;
            }

            for (int n = 0; n < 10; n++) DrawSlot(n, _normal);
            // Load and Save stay disabled until a slot click calls EnableButtons, so their
            // handlers can index _slots[_selected] with a valid row.
            _regions.Disable(10); _regions.Disable(11);   // no slot selected yet

            // With nothing to load, the screen shows a dialog and posts at once without
            // registering Tick, releasing its regions and sounds itself rather than through Leave.
            if (found == 0 && LoadOnly(s))
            {
                s.Dialog("There are no saved games to load#Ok", null);
                _regions.Dispose(); _regions = null;
                Release();
                s.Post(49195u, 49198u);
                return;
            }
            if (LoadOnly(s))
            {
                _regions.Disable(11); _saveButton.Hide();
            }
            // Career byte 9114 set, or BeforeNewCareer, hides Load; EnableButtons checks the same
            // conditions so a slot click never re-enables it.
            if (s.Career.Data[9114] == 1 || BeforeNewCareer)
            {
                _regions.Disable(10); _loadButton.Hide();
            }

            s.Register(Tick);
            _enter.Play();
        }

        private static ShellSound Sound(int record) { var s = new ShellSound(_s.gameObject, _s.Db, record); s.SetVolume(50); return s; }

        private static ShellAnim Button(string name, int x, int y)
        {
            var a = new ShellAnim(_s.Anims, name, x, y, 0x21, 0);
            a.Show();
            return a;
        }

        /// <summary>
        /// Hides the old label before drawing; an empty name leaves the row blank. Row n sits at y
        /// = n*35 + 92, e.g. slot 3 at 197.
        /// </summary>
        private static void DrawSlot(int n, byte[] remap)
        {
            Slot slot = _slots[n];
            slot.Text?.Hide();
            slot.Text = null;
            if (slot.Name.Length == 0) return;
            slot.Text = new ShellText(_s.Surface, _s.Font6, slot.Name, 42, n * 35 + 92, remap);
            slot.Text.Show();
        }

        private static void EnableButtons()
        {
            if (_s.Career.Data[9114] == 0 && !BeforeNewCareer) _regions.Enable(10);
            if (!LoadOnly(_s)) _regions.Enable(11);
        }

        /// <summary>
        /// Picks the event to leave to after Save or Exit: career byte 9115 set wins, then the
        /// 9114/BeforeNewCareer case, which also clears BeforeNewCareer, otherwise the event the
        /// screen came from.
        /// </summary>
        private static uint Next()
        {
            Career c = _s.Career;
            if (c.Data[9115] == 1) return 49154u;
            if (c.Data[9114] == 1 || BeforeNewCareer) { BeforeNewCareer = false; return 49195u; }
            return _from;
        }

        // Load one save and restart the pending random mission of a career that
        // is still running.
        public static Career Read(Mw2Shell s, byte[] bytes)
        {
            Career c = Career.Load(bytes);
            if (c.Mode == 1 && !c.Finished239D)
            {
                // The generator is seeded from the career's stored offer seed, so the same save
                // always regenerates from the same seed.
                s.Data.Random.Srand((uint)c.OfferSeed(c.NextChoice));
                c.RunRmg(s.Data, c.RanNumber, c.SuccessPay, c.FailPay, false, false, s.TickCounter, out int left);
                string err = RandomMissionGenerator.ErrorText(left, s.Data.Tables);
                if (err != null) s.Dialog(err, null);
                // left is the generator's outcome: its error text, if any, is shown, and only a
                // result of 0 renames the world for the mission.
                if (left == 0) Career.RenameWorld(c.Mission, s.Data);
            }
            // The two side buffers lie back to back in the career data: 2516 bytes from 9275 end
            // at 11791, where the 80-byte block starts, ending at 11871.
            s.MissionReportFile = new byte[2516];
            Buffer.BlockCopy(c.Data, 9275, s.MissionReportFile, 0,
                             2516);
            s.CombatCareerFile = new byte[80];
            Buffer.BlockCopy(c.Data, 11791, s.CombatCareerFile, 0,
                             80);
            s.SalvageFile = c.SalvageFile;
            s.SalvageOpened = false;
            foreach (MechRecord m in c.UnitMechs) m.Custom = false;
            return c;
        }

        // Editing a save name.
        private static bool _editing;
        /// <summary>
        /// The name being typed; ShowEdit draws it with a trailing underscore as the cursor.
        /// </summary>
        private static string _edited;
        private static string _before;        // restored when the edit ends empty
        private static ShellText _editText;

        /// <summary>
        /// Hides the row's own label so only the edit line shows; from here Tick sends every tick
        /// to EditTick until it finishes.
        /// </summary>
        private static void StartEdit()
        {
            _editing = true;
            _before = _slots[_selected].Name;
            _edited = _before;
            _slots[_selected].Text?.Hide();
            _slots[_selected].Text = null;
            ShowEdit();
        }

        private static void ShowEdit()
        {
            _editText?.Hide();
            _editText = new ShellText(_s.Surface, _s.Font6, _edited + "_", 42,
                _selected * 35 + 92, _bright, false);
            _editText.Show(1);
        }

        /// <summary>
        /// Backspace (8) drops the last character and Enter ends the edit; a printable ASCII
        /// character other than '~' is appended only while the name is not 28 characters long and
        /// name plus character plus cursor stays under 240 pixels in Font6. Escape or a mouse click
        /// also ends it.
        /// </summary>
        private static void EditTick()
        {
            bool done = false;
            foreach (char ch in Input.inputString)
            {
                if (ch == 8)
                {
                    if (_edited.Length > 0) _edited = _edited.Substring(0, _edited.Length - 1);
                }
                else if (ch == '\r' || ch == '\n') done = true;
                else if (ch > 31 && ch < 128 && ch != '~' &&
                         _edited.Length != 28 &&
                         _s.Font6.Width(_edited + ch + "_") < 240)
                    _edited += ch;
            }
            if (Input.GetKeyDown(KeyCode.Escape) || _s.MouseClicked) done = true;
            if (!done) { ShowEdit(); return; }

            _editing = false;
            _editText?.Hide(); _editText = null;
            // An edit that ends empty keeps the old name, and the kept name is stored upper-cased,
            // e.g. "alpha" becomes "ALPHA"; nothing is written to disk until Save.
            if (_edited.Length == 0) _edited = _before;
            _slots[_selected].Name = _edited.ToUpperInvariant();
            DrawSlot(_selected, _bright);
        }

        /// <summary>
        /// Highlighted row, -1 until the first slot click.
        /// </summary>
        private static int _selected = -1;

        private static void Load()
        {
            Mw2Shell s = _s;
            byte[] bytes;
            // Any failure to read logs a warning, puts the Load button back to its first frame and
            // keeps the screen open.
            try { bytes = File.ReadAllBytes(ReadPath(s, _selected)); }
            catch (Exception e) { Debug.LogWarning("MW2 load: " + e.Message); _loadButton.SetFrame(0); return; }
            s.Career = Read(s, bytes);
            if (s.Career.Mode != 2) s.Menu.Enable(40106, true);
            // Both career bytes are zeroed so a later Next takes neither byte-driven branch; Load
            // leaves to the career's own Msg23C7 event rather than to Next.
            s.Career.Data[9115] = 0;
            s.Career.Data[9114] = 0;
            s.BlockUntilEnd(_loaded);
            Leave(s.Career.Msg23C7);
        }

        private static void Save()
        {
            Mw2Shell s = _s;
            Career c = s.Career;
            Slot slot = _slots[_selected];
            slot.Exists = true;
            c.SaveName = slot.Name;
            try
            {
                // The data folder is created on demand. An IOException shows its low 16 HResult
                // bits in a dialog; either way the slot's date is taken from the career and the
                // screen leaves.
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllBytes(WritePath(_selected), c.SaveGame(s.SalvageFile));
                c.Started = false;
                s.BlockUntilEnd(_saved);
            }
            catch (IOException e)
            {
                s.Dialog("Error Saving Game: " + (e.HResult & 0xFFFF) + "#Ok", null);
            }
            slot.Month = c.Month;
            slot.Year = c.Year;
            Leave(Next());
        }

        public static void Tick(uint ev)
        {
            // While editing, every event, tick or not, goes only to EditTick, though animations
            // still step.
            Mw2Shell s = _s; Career c = s.Career;
            if (_editing) { s.Anims.Step(); EditTick(); return; }
            // Any non-tick event closes the screen and becomes the event to leave to.
            if (ev != Mw2Ev.Tick) { Leave(ev); return; }
            s.Anims.Step();
            int spot = _regions.Hit(s.MouseX, s.MouseY);
            if (s.MouseClicked) switch (spot)
            {
                case 0: case 1: case 2: case 3: case 4:
                case 5: case 6: case 7: case 8: case 9:
                    EnableButtons();
                    int previous = _selected;
                    if (previous >= 0) DrawSlot(previous, _normal);
                    _selected = spot;
                    DrawSlot(spot, _bright);
                    // Clicking another row only moves the highlight; clicking the highlighted row
                    // again starts name editing unless the screen is load-only.
                    if (previous == spot && !LoadOnly(s))
                    {
                        // A second click on the selected slot edits its name.
                        StartEdit();
                        break;
                    }
                    break;
                case 10:
                    _loadButton.SetFrame(1);
                    s.Anims.Step();
                    // Loading an empty slot is refused with a dialog; if the current career has
                    // Started set, a Yes/No dialog asks first, and a result of 1 puts the button
                    // back and cancels.
                    if (!_slots[_selected].Exists)
                    {
                        s.Dialog("Saved game does not exist!#Ok", null);
                        _loadButton.SetFrame(0);
                    }
                    else if (c.Started)
                        s.Dialog("Lose current game?#Yes|No", r =>
                        {
                            if (r == 1) { _loadButton.SetFrame(0); return; }
                            Load();
                        });
                    else Load();
                    break;
                case 11:
                    _saveButton.SetFrame(1); s.Anims.Step();
                    // Since an unused slot has an empty name, it must be named by a second click
                    // before it can be saved; an existing save asks first, and a result of 1
                    // cancels.
                    if (_slots[_selected].Name.Length == 0)
                    {
                        // A nameless slot is not saved.
                        _saveButton.SetFrame(0);
                    }
                    else if (_slots[_selected].Exists)
                        s.Dialog("Replace Saved Game?#Yes|No", r =>
                        {
                            if (r == 1) { _saveButton.SetFrame(0); return; }
                            Save();
                        });
                    else Save();
                    break;
                case 12:
                    _exitButton.SetFrame(1); s.Anims.Step();
                    Leave(Next());
                    break;
            }
        }

        /// <summary>
        /// Frees the four sounds; called from Leave and from the no-saves path in Open.
        /// </summary>
        private static void Release()
        {
            _saved.Release(); _loaded.Release(); _enter.Release(); _ambient.Release();
        }

        private static void Leave(uint ev)
        {
            // Teardown runs once per visit: regions, labels, animations and draw lists go before
            // the event is posted with 49198 and the handler is dropped.
            if (_closed) return;
            _closed = true;
            Mw2Shell s = _s;
            _regions?.Dispose(); _regions = null;
            foreach (var slot in _slots)
                if (slot != null) { slot.Text?.Hide(); slot.Text = null; }
            s.Anims.Clear();
            s.Surface.DrawAfter.Clear(); s.Surface.DrawBefore.Clear();
            Release();
            s.Post(ev, 49198u);
            s.Unregister();
        }
    }
}
