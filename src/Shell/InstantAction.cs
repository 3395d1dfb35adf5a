/*
 * Keeps the instant-action setup: six points, each holding a chassis choice and an optional
 * variant card, two byte rosters, and a random-mission parameter buffer. Init copies the starting
 * chassis and rosters from the shell tables. Step and ApplyPoint then turn a point's choice into a
 * roster slot through Select, SetSlot or ClearSlot, and rewrite the matching star files in
 * ShellData.Files. For the lab, MakeLabMech puts a fresh user mek into the slot, WriteLabMek saves
 * it, and Enter folds it into the variant lists. Select must run before the slot calls, because
 * those act on whichever roster it left current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{
    // INSTANT.ASM preset rosters and RMG parameter buffer.
    // Roster: message +0, selected slot +4, slots +8, in use +12, tons +16, then
    //   slot records of 64 from +20: chassis index, mech code 16, pilot 22, third 22.
    public static class InstantAction
    {
        // #global_3 per point
        public static readonly int[] Chassis = new int[6];
        /// <summary>
        /// Per-point variant state: VariantOn says the card list is active, VariantIndex picks the
        /// current entry of Variants, and VariantMech holds the loaded mech for that entry when one
        /// is known.
        /// </summary>
        public static readonly bool[] VariantOn = new bool[6];
        public static readonly int[] VariantIndex = new int[6];
        public static readonly List<string>[] Variants = new List<string>[6];
        public static readonly MechRecord[] VariantMech = new MechRecord[6];
        public static RandomMissionParams Params = new RandomMissionParams();
        /// <summary>
        /// Rosters[0] is the user roster and Rosters[1] the enemy roster; both arrays exist only
        /// after Init has run.
        /// </summary>
        public static readonly byte[][] Rosters = new byte[2][];
        /// <summary>
        /// The point the lab works on; Enter resets it to 0 after a back exit.
        /// </summary>
        public static int Selected;          // #global_0a
        /// <summary>
        /// Points 0-2 feed slots 0-2 of Rosters[0] and points 3-5 feed slots 0-2 of Rosters[1]. A
        /// point's Chassis is 0..LastChassis, -1 for none, or -2 on enemy points to take the
        /// fallback code stored in Params.
        /// </summary>
        public const int Points = 6;
        public const int LastChassis = 61;
        /// <summary>
        /// Set by MakeLabMech and cleared at the end of every Enter call.
        /// </summary>
        public static MechRecord LabMech;    // #global[20]
        /// <summary>
        /// The roster that ClearSlot and SetSlot edit; only Select changes it, so it stays on the
        /// last roster chosen.
        /// </summary>
        static int _roster;                  // #global_9
        /// <summary>
        /// Makes Init run once; later calls keep the current chassis and rosters.
        /// </summary>
        static bool _ready;
        /// <summary>
        /// Upper bound on the chassis indices SetSlot scans when matching a mek code.
        /// </summary>
        const int MechCount = 71;
        /// <summary>
        /// Offsets into a mech record's data, passed to SetStr, SetI32 and Str.
        /// </summary>
        const int MekAuthor = 256;
        const int MekTech = 2511;
        const int MekModel = 2460;

        public static string UserFolder;
        /// <summary>
        /// Only byte 5 is read, by WriteEnemyStars, to pick the table row; null gives the middle
        /// row.
        /// </summary>
        public static byte[] Difficulty;
        public static string UserMekFolder { get { return Path.Combine(UserFolder ?? "", "mek"); } }

        public static void Init(ShellTables t)
        {
            if (_ready) return;
            _ready = true;
            for (int p = 0; p < Points; p++)
            {
                Chassis[p] = t.Instant.PointChassis[p];
                // The variant lists are created only here, so Step, FillVariants and Enter need
                // Init to have run first.
                Variants[p] = new List<string>();
            }
            Rosters[0] = t.Instant.Rosters[0].ToBytes();
            Rosters[1] = t.Instant.Rosters[1].ToBytes();
        }

        /// <summary>
        /// Reads and writes 32-bit fields in the machine's byte order, as BitConverter does.
        /// </summary>
        static int I32(byte[] d, int o) { return BitConverter.ToInt32(d, o); }
        static void Set32(byte[] d, int o, int v)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(v), 0, d, o, 4);
        }
        /// <summary>
        /// Reads a zero-terminated ASCII field of at most max bytes; a field with no zero byte
        /// yields all max bytes, such as a full 16-byte mek field.
        /// </summary>
        static string Str(byte[] d, int o, int max)
        {
            int z = o;
            while (z < o + max && d[z] != 0) z++;
            return Encoding.ASCII.GetString(d, o, z - o);
        }

        // INSTANT.ASM proc_2d0: select a roster and overwrite its fields.
        // slots: the panel count (title's "slots=" argument)
        public static int SlotChassis(int roster, int slot) { return I32(Rosters[roster], 20 + slot * 64); }
        /// <summary>
        /// Slot s starts at 20 + 64*s, so slot 1's mek name is at 88, its pilot at 104 and its
        /// third name at 126.
        /// </summary>
        public static string SlotMek(int roster, int slot) { return Str(Rosters[roster], 24 + slot * 64, 16); }
        public static string SlotPilot(int roster, int slot) { return Str(Rosters[roster], 40 + slot * 64, 22); }
        public static string SlotThird(int roster, int slot) { return Str(Rosters[roster], 62 + slot * 64, 22); }

        /// <summary>
        /// Each argument left at -1 keeps its field, and a negative roster keeps the current one.
        /// Slot and in-use counts are capped at 3, so slots=5 stores 3.
        /// </summary>
        public static void Select(int roster, int message = -1, int slots = -1, int inUse = -1, int tons = -1)
        {
            if (roster >= 0) _roster = roster;
            var r = Rosters[_roster];
            if (message >= 0) Set32(r, 0, message);
            if (slots >= 0) Set32(r, 8, Math.Min(slots, 3));
            if (inUse >= 0) Set32(r, 12, Math.Min(inUse, 3));
            if (tons >= 0) Set32(r, 16, tons);
        }

        // the chassis' mek code, empty when the point has no chassis
        static string Code(ShellTables t, int chassis)
        {
            return chassis < 0 ? "" : t.MechCode(chassis);
        }

        // mark the slot empty; its other fields stay as they are
        public static void ClearSlot(int slot)
        {
            var r = Rosters[_roster];
            // Only the chassis index becomes -1; the roster's in-use count at +12 is not recounted
            // here.
            Set32(r, 20 + slot * 64, -1);
        }
        /// <summary>
        /// Returns -1 when the mek is placed or only a recount is done. It returns 0 for a chassis
        /// too heavy for the roster, and 0 or 1 for a code matching no chassis. A negative slot
        /// reuses the selected slot at +4; otherwise the given slot becomes the selected one. A
        /// null mek only recounts.
        /// </summary>
        public static int SetSlot(ShellTables t, int slot, string mek)
        {
            var r = Rosters[_roster];
            if (slot < 0) slot = I32(r, 4); else Set32(r, 4, slot);
            if (mek != null)
            {
                // Scans chassis from 0 until one's code starts with the mek's first three letters,
                // ignoring case, and stops early at the first empty code; "xyz05usr" matches a
                // chassis coded "xyz".
                int chassis = 0;
                while (chassis < MechCount && !String.IsNullOrEmpty(t.MechCode(chassis)) &&
                    !t.MechCode(chassis).StartsWith(mek.Length >= 3 ? mek.Substring(0, 3) : mek,
                        StringComparison.OrdinalIgnoreCase)) chassis++;
                // No match: if the slot is the last one in use and not slot 0, the in-use count
                // drops by one (in-use 3, slot 2 gives 2). Otherwise it returns 0 when the slot
                // lies inside the in-use range and 1 when past it.
                if (chassis >= MechCount || String.IsNullOrEmpty(t.MechCode(chassis)))
                {
                    if (slot != 0 && slot + 1 == I32(r, 12))
                    {
                        Set32(r, 12, I32(r, 12) - 1);
                        return -1;
                    }
                    return I32(r, 12) > slot ? 0 : 1;
                }
                // A chassis heavier than the roster's tonnage field at +16 is rejected and the
                // slot is left unchanged.
                if (I32(r, 16) < t.Mech(chassis).Tons) return 0;
                int o = 24 + slot * 64;
                // Clears the first 9 bytes of the 16-byte mek field and writes at most 8 name
                // characters. A bare 3-letter code gets "00std" appended, so "xyz" is stored as
                // "xyz00std", the standard name LoadMek recognizes.
                Array.Clear(r, o, 9);
                var m = Encoding.ASCII.GetBytes(mek.Length > 8 ? mek.Substring(0, 8) : mek);
                Buffer.BlockCopy(m, 0, r, o, m.Length);
                if (mek.Length == 3) Buffer.BlockCopy(Encoding.ASCII.GetBytes("00std"), 0, r, o + 3, 5);
                Set32(r, 20 + slot * 64, chassis);
            }
            // In-use becomes the number of slots among the first 'slots' (+8) whose chassis index
            // is 0 or more; a two-slot roster with slot 1 cleared stores 1.
            int n = 0;
            for (int s = 0; s < I32(r, 8); s++) if (I32(r, 20 + s * 64) >= 0) n++;
            Set32(r, 12, n);
            return -1;
        }

        // INSTANT.ASM proc_12c: an edited mek no longer exists - drop it from its
        // instant action point and rewrite the enemy stars
        public static void ForgetEnemyMek(ShellData data, string mek)
        {
            // Only enemy points 3-5 are searched, and point p maps to enemy slot p-3.
            for (int p = 3; p < 6; p++)
            {
                int slot = p - 3;
                if (Chassis[p] < 0 || I32(Rosters[1], 20 + slot * 64) < 0) continue;
                // Names match on their first 8 characters, case-sensitively, so "xyz01usr.mek" and
                // "xyz01usr" count as the same mek.
                if (String.CompareOrdinal(Prefix(SlotMek(1, slot)), Prefix(mek)) != 0) continue;
                Select(1, -1, -1, -1, -1);
                // Point 3 turns to the fallback state -2 and takes the 3-letter code stored in
                // Params for its slot, when one is set; points 4 and 5 are emptied.
                if (p == 3)
                {
                    Chassis[p] = -2;
                    string fallback = Params.Str(40 + slot * 16, 3);
                    if (fallback.Length > 0) SetSlot(data.Tables, slot, fallback);
                }
                else
                {
                    Chassis[p] = -1;
                    ClearSlot(slot);
                }
                // The enemy star files are rebuilt after each match, using the stored Difficulty.
                WriteEnemyStars(data, Difficulty);
            }
        }
        static string Prefix(string s) { return s.Length > 8 ? s.Substring(0, 8) : s; }

        public static int InUse(int roster)
        {
            // For the user roster, -1 reports an empty first slot whatever the in-use field says;
            // the enemy roster returns its in-use field as is.
            return roster == 0 ? (I32(Rosters[0], 20) >= 0 ? I32(Rosters[0], 12) : -1) : I32(Rosters[1], 12);
        }

        // INSTANT.ASM #global_0e/0f/12: the user roster drives the player star,
        // the enemy roster drives the enemy stars
        public static void WriteUserStar(ShellData data)
        {
            var r = Rosters[0];
            int count = I32(r, 12);
            // With no slot in use nothing is written, and any earlier userstar.bwd stays in Files.
            if (count <= 0) return;
            var list = new List<byte[]>();
            int n = 0;
            // Walks the three slots, skipping empty ones, and stops after 'count' filled slots; a
            // slot whose RosterGps returns null still counts toward that limit.
            for (int slot = 0; slot < 3; slot++)
            {
                if (I32(r, 20 + slot * 64) < 0) continue;
                var gps = UserStar.RosterGps(SlotMek(0, slot), SlotPilot(0, slot),
                    SlotThird(0, slot), slot, 0, 0, data.Tables, data.Prj);
                if (gps != null) list.Add(gps);
                if (++n >= count) break;
            }
            data.Files["userstar.bwd"] = UserStar.File(list);
        }

        public static void WriteEnemyStars(ShellData data, byte[] difficulty)
        {
            var r = Rosters[1];
            int count = I32(r, 12);
            if (count <= 0) return;
            int baseRow = data.Tables.Instant.BaseRow;
            // The same enemy roster is written five times, as en01star.bwd to en05star.bwd, with m
            // passed so each file differs only by what RosterGps derives from it.
            for (int m = 1; m < Points; m++)
            {
                // Row comes from difficulty[5]: 0 gives baseRow-1, 2 gives baseRow-3, and any
                // other value or a null array gives baseRow-2; with baseRow 10 these are 9, 7 or
                // 8.
                int row = baseRow - 2;
                if (difficulty != null)
                {
                    if (difficulty[5] == 0) row = baseRow - 1;
                    else if (difficulty[5] == 2) row = baseRow - 3;
                }
                var list = new List<byte[]>();
                int n = 0;
                for (int slot = 0; slot < 3; slot++)
                {
                    if (I32(r, 20 + slot * 64) < 0) continue;
                    var gps = UserStar.RosterGps(SlotMek(1, slot), SlotPilot(1, slot),
                        SlotThird(1, slot), slot, m, row, data.Tables, data.Prj);
                    if (gps != null) list.Add(gps);
                    if (++n >= count) break;
                }
                data.Files[string.Format("en{0:00}star.bwd", m)] = UserStar.File(list);
            }
        }

        // MISSMANAGER.LSP (instant=T): launch the roster's own mechs
        public static List<Career.LaunchEntry> LaunchRoster(ShellData data)
        {
            // Takes every user slot with a chassis index of 0 or more, without checking the in-use
            // count, and loads each mek's bytes through LoadMek.
            var list = new List<Career.LaunchEntry>();
            for (int s = 0; s < 3; s++)
            {
                int ch = SlotChassis(0, s);
                if (ch < 0) continue;
                string mek = SlotMek(0, s);
                list.Add(new Career.LaunchEntry()
                {
                    Slot = s, MekName = mek, PilotName = SlotPilot(0, s),
                    Model = data.Tables.MechModel(ch), MekData = LoadMek(data, mek)
                });
            }
            return list;
        }

        // PLAYMISSION.ASM proc_0a6/0a3: "..usr.mek" names live in the user folder,
        // anything else is a packaged mek (or a standard "<chassis>00std")
        public static byte[] LoadMek(ShellData data, string name)
        {
            // A name of 8 or more characters with "std" at positions 5-7, such as "xyz00std", is
            // read from the package by its first 8 characters.
            if (name.Length >= 8 && String.Compare(name, 5, "std", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
                return data.ReadMek(name.Substring(0, 8));
            // Other names get a .mek extension if missing. The file is read from the user mek
            // folder when present there; otherwise the name goes to MechRecord.LoadMek with the
            // package reader and game folder.
            string file = name.EndsWith(".mek", StringComparison.OrdinalIgnoreCase) ? name : name + ".mek";
            string full = UserFolder == null ? null : Path.Combine(UserMekFolder, file);
            if (full != null && File.Exists(full)) return File.ReadAllBytes(full);
            return MechRecord.LoadMek(name, data.ReadMek, data.GameFolder);
        }

        // INSTANT.ASM proc_0a7: mech = #global_20 mek + point buffer + blank barrel order
        public static MechRecord FromMek(ShellData data, string name, Career c)
        {
            // The new mech takes the career's NextId; MakeLabMech treats a null result as failure.
            return MechRecord.FromMek(name, LoadMek(data, name), data.Tables, c.NextId);
        }

        // INSTANT.ASM proc_19c/proc_19d: the editor's variant list - every standard
        // "<chassis>NNstd" the packaged database has, then the "<chassis>NNusr.mek" files
        // present in the user folder or the game folder, ascending
        public static void FillVariants(ShellData data, string code, int point)
        {
            var list = Variants[point];
            list.Clear();
            // Standard cards are probed with NN from 01 to 49 among the package's MEK entries, so
            // 00std never appears in the list.
            for (int n = 1; n < 50; n++)
            {
                string std = string.Format("{0}{1:00}std", code, n);
                PrjArchive.Entry e;
                if (data.Prj.TryFind("MEK", std, out e)) list.Add(std);
            }
            // User files from both folders are merged case-insensitively and sorted, so a name
            // found in both appears once, after all standard cards.
            var usr = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in new string[] { UserFolder == null ? null : UserMekFolder,
                Path.Combine(data.GameFolder ?? "", "mek") })
            {
                if (folder == null || !Directory.Exists(folder)) continue;
                foreach (string path in Directory.GetFiles(folder, code + "??usr.mek"))
                {
                    string mek = Path.GetFileNameWithoutExtension(path);
                    usr.Add(mek.Length > 8 ? mek.Substring(0, 8) : mek);
                }
            }
            list.AddRange(usr);
        }

        // the next free NN in <chassis>NNusr.mek
        public static int NextUserNumber(ShellData data, string code)
        {
            // Reads NN from characters 3 and 4 of each matching file name, which assumes a
            // 3-letter code, and returns one past the highest. With no files it returns 0; files
            // xyz00usr and xyz07usr give 8.
            int max = -1;
            foreach (string folder in new string[] { UserFolder == null ? null : UserMekFolder,
                Path.Combine(data.GameFolder ?? "", "mek") })
            {
                if (folder == null || !Directory.Exists(folder)) continue;
                foreach (string path in Directory.GetFiles(folder, code + "??usr.mek"))
                {
                    string mek = Path.GetFileName(path);
                    if (mek.Length < 5 || !Char.IsDigit(mek[3]) || !Char.IsDigit(mek[4])) continue;
                    max = Math.Max(max, (mek[3] - '0') * 10 + mek[4] - '0');
                }
            }
            return max + 1;
        }

        // PLAYMISSION.ASM proc_066: rebuild a point's mech from its chassis and
        // variant selection.
        static void ApplyPoint(ShellData data, int point, bool variant)
        {
            // Select runs first because ClearSlot and SetSlot act on the current roster, and that
            // roster stays current afterward.
            var t = data.Tables;
            int ch = Chassis[point];
            if (point < 3)
            {
                Select(0, -1, -1, -1, -1);
                // A user point with a negative chassis just empties its slot. Otherwise the
                // variant card or the stock 3-letter code goes in, and the user star is rewritten.
                if (ch < 0) ClearSlot(point);
                else SetSlot(t, point, variant ? Variants[point][VariantIndex[point]] : Code(t, ch));
                WriteUserStar(data);
                return;
            }
            Select(1, -1, -1, -1, -1);
            int slot = point - 3;
            if (ch < 0) // PLAYMISSION.ASM proc_06d
            {
                // -1 empties the enemy slot; -2 uses the Params fallback code at 40 + 16*slot,
                // emptying the slot when none is stored.
                if (ch == -1) ClearSlot(slot);
                else
                {
                    string fallback = Params.Str(40 + slot * 16, 3);
                    if (fallback.Length == 0) ClearSlot(slot);
                    else SetSlot(t, slot, fallback);
                }
            }
            else SetSlot(t, slot, variant ? Variants[point][VariantIndex[point]] : Code(t, ch));
            WriteEnemyStars(data, Difficulty);
        }

        /// <summary>Move the selected point: chassisStep walks dot-first > -2 > -1 > 0 >
        /// 61 and loops around the dot; variantStep >= 0 enters the card and walks it
        /// (0 = the stock card). Returns the new chassis code (or null), with its
        /// variant card already in effect.</summary>
        public static string Step(ShellData data, int point, int chassisStep, int variantStep)
        {
            var t = data.Tables;
            // Outside variant mode only a positive step enters it. The list is refilled for a real
            // chassis and the first card is applied, or variant mode stays off when no card
            // exists.
            if (variantStep != 0)
            {
                if (!VariantOn[point])
                {
                    if (variantStep < 0) return null;
                    if (Chassis[point] >= 0) FillVariants(data, Code(t, Chassis[point]), point);
                    if (Variants[point].Count == 0)
                    {
                        VariantOn[point] = false; VariantIndex[point] = 0; VariantMech[point] = null;
                        return null;
                    }
                    VariantOn[point] = true; VariantIndex[point] = 0;
                    ApplyPoint(data, point, true);
                    return null;
                }
                // Inside variant mode a step past the end clamps to the last card, so 3 cards at
                // index 2 stepped by 1 stay at 2. A step below 0 leaves variant mode and reapplies
                // the stock chassis with a zero chassis step.
                VariantIndex[point] += variantStep;
                if (VariantIndex[point] >= 0)
                {
                    if (VariantIndex[point] >= Variants[point].Count) VariantIndex[point] = Variants[point].Count - 1;
                    ApplyPoint(data, point, true);
                    return null;
                }
                chassisStep = 0;
            }
            else if (chassisStep == 0) return null;
            // Any chassis move drops the variant state, so the next variant step starts from a
            // fresh list.
            VariantOn[point] = false; VariantIndex[point] = 0; Variants[point].Clear();
            VariantMech[point] = null;
            int c = Chassis[point] + chassisStep;
            // Point 3 skips -1: stepping down from 0 lands on -2 and stepping up from -2 lands on
            // 0.
            if (point == 3 && c == -1) c = chassisStep < 0 ? -2 : 0;
            if (point < 3)
            {
                // User points wrap between -1 and LastChassis, and enemy points between -2 and
                // LastChassis; point 4 at -2 stepped by -1 becomes 61, and point 5 at 61 stepped
                // by +1 becomes -2.
                if (c < -1) c = LastChassis; else if (c > LastChassis) c = -1;
            }
            else
            {
                if (c < -2) c = LastChassis; else if (c > LastChassis) c = -2;
            }
            Chassis[point] = c;
            ApplyPoint(data, point, false);
            // Returns "" for a point left empty or on fallback, while the variant paths above
            // return null.
            return c < 0 ? "" : Code(t, c);
        }

        // PLAYMISSION.ASM proc_09e: rebuild every point's mech and star
        public static void ApplyAll(ShellData data)
        {
            // A point uses its variant card only when variant mode is on, its chassis is real and
            // its list is not empty; otherwise the stock code is applied.
            for (int p = 0; p < Points; p++) ApplyPoint(data, p, VariantOn[p] && Chassis[p] >= 0 && Variants[p].Count > 0);
        }

        // #mek_sel entry seams (PLAYMISSION.ASM)
        public static void Enter(uint from, ShellData data, Career career)
        {
            // On return with a lab mech, a point not yet in variant mode gets its list refilled
            // from the folders and opens at the first card. Otherwise the new mech is appended and
            // selected.
            if (from == 0xc017u && LabMech != null) // proc_14e: back from the mek lab
            {
                int p = Selected;
                if (!VariantOn[p])
                {
                    FillVariants(data, Code(data.Tables, Chassis[p]), p);
                    VariantOn[p] = true; VariantIndex[p] = 0;
                }
                else
                {
                    // proc_1b0: add the fresh variant, select it and redraw
                    VariantIndex[p] = Variants[p].Count;
                    VariantMech[p] = LabMech;
                    Variants[p].Add(LabMech.MekName);
                    // VariantIndex was set to the old count, so Step's +1 overshoots and clamps
                    // back to the new last card; with 3 cards, the appended fourth card at index 3
                    // is applied.
                    Step(data, p, 0, 1);
                }
                // proc_1af: carry the variant to the same chassis at the other points
                for (int o = 0; o < Points; o++)
                {
                    // Other points whose first card shares the new mech's first 3 letters get the
                    // lab mech appended and their current card reloaded. Nothing is carried when
                    // the selected point has no VariantMech.
                    if (o == p || VariantMech[p] == null) continue;
                    string std = Variants[o].Count > 0 ? Variants[o][0] : "";
                    if (String.CompareOrdinal(VariantMech[p].MekName, 0, std, 0, 3) != 0) continue;
                    Variants[o].Add(LabMech.MekName);
                    VariantMech[o] = FromMek(data, Variants[o][Math.Min(VariantIndex[o], Variants[o].Count - 1)], career);
                }
            }
            if (from == 0xc013u || from == 0xc016u) // proc_165/170: dimmed BACK leaves
            {
                // Leaving through 0xc013u or 0xc016u drops every point's variant state and selects
                // point 0.
                for (int p = 0; p < Points; p++) { VariantMech[p] = null; Variants[p]?.Clear(); VariantIndex[p] = 0; VariantOn[p] = false; }
                Selected = 0;
            }
            // Every Enter call consumes the lab mech, so a later entry from 0xc017u skips the lab
            // branch until MakeLabMech runs again.
            LabMech = null;
        }

        // build the mech the lab edits: a fresh <chassis>NNusr copy of the stock mek
        // or of the selected variant, and put it into the point's slot
        public static bool MakeLabMech(ShellData data, Career career, Action<string> say)
        {
            var t = data.Tables;
            int p = Selected;
            int ch = Chassis[p];
            string code = Code(t, ch);
            // The selected point's variant list is refilled and variant mode turned on before the
            // copy is built.
            FillVariants(data, code, p);
            VariantOn[p] = true;
            MechRecord mech;
            if (VariantMech[p] == null)
            {
                // Without a loaded variant, the stock "<code>00std" mek is loaded and named with
                // the next free number; "xyz03usr.mek" results when xyz02usr.mek is the highest
                // present.
                int n = NextUserNumber(data, code);
                mech = FromMek(data, code + "00std", career);
                if (mech == null) return false;
                mech.MekName = string.Format("{0}{1:00}usr.mek", code, n);
                mech.SetStr(MekAuthor, "Variant");
            }
            else
            {
                var src = VariantMech[p];
                mech = src.Clone();
                // A cloned variant takes the chassis' technology value and is numbered from the
                // 3-letter model read from the source mech.
                mech.SetI32(MekTech, t.Mech(ch).Technology);
                mech.SetStr(MekAuthor, "Variant");
                int n = NextUserNumber(data, src.Str(MekModel, 3));
                if (n == 0) // no user variant yet: keep only the first card
                {
                    VariantIndex[p] = 0;
                    var lst = Variants[p];
                    if (lst.Count > 1) lst.RemoveRange(1, lst.Count - 1);
                    else if (lst.Count == 0) lst.Add("");
                }
                if (n > 199) { say("Error: Too many mechs of this variant.#Ok"); return false; }
                mech.MekName = string.Format("{0}{1:00}usr.mek", src.Str(MekModel, 3), n);
            }
            LabMech = mech;
            // The new mech goes into the point's slot in its roster, and that roster's star files
            // are rewritten; the final Select(0) leaves the user roster current.
            if (p < 3)
            {
                Select(0, -1, -1, -1, -1);
                SetSlot(t, p, mech.MekName);
                WriteUserStar(data);
            }
            else
            {
                Select(1, -1, -1, -1, -1);
                SetSlot(t, p - 3, mech.MekName);
                WriteEnemyStars(data, Difficulty);
            }
            Select(0, -1, -1, -1, -1);
            return true;
        }

        /// <summary>Write the finished mech into the user folder; <see cref="LabMech"/> names it.</summary>
        public static bool WriteLabMek(MechRecord mech)
        {
            try
            {
                // Writes under mech.MekName inside the user mek folder, creating the folder if
                // needed; returns false without a user folder or on an IOException.
                if (UserFolder == null) return false;
                Directory.CreateDirectory(UserMekFolder);
                string name = mech.MekName;
                File.WriteAllBytes(Path.Combine(UserMekFolder, name), mech.ToMek());
                return true;
            }
            catch (IOException) { return false; }
        }

        // ctl_06 proc_07d: load the user folder's mw2rmg.cfg (falls back
        // to a configuration beside the game)
        public static bool LoadParams(string gameFolder)
        {
            // Tries the user folder first, then the game folder, and the first existing file wins;
            // a read error returns false without trying the next folder.
            foreach (string folder in new string[] { UserFolder, gameFolder })
            {
                string path = Path.Combine(folder ?? "", "mw2rmg.cfg");
                if (!File.Exists(path)) continue;
                try
                {
                    var data = File.ReadAllBytes(path);
                    // Only the first 0xf3 bytes are used: a shorter file leaves the rest zeroed,
                    // and a longer one is cut.
                    Array.Clear(Params.Data, 0, 0xf3);
                    Buffer.BlockCopy(data, 0, Params.Data, 0, Math.Min(data.Length, 0xf3));
                    return true;
                }
                catch (IOException) { return false; }
            }
            return false;
        }

        // ctl_7b proc_07f: write it back at cond_3 time
        public static bool SaveParams()
        {
            try
            {
                if (UserFolder == null) return false;
                Directory.CreateDirectory(UserFolder);
                // Saves the whole Params.Data buffer to the user folder, creating the folder
                // first.
                File.WriteAllBytes(Path.Combine(UserFolder, "mw2rmg.cfg"), Params.Data);
                return true;
            }
            catch (IOException) { return false; }
        }
    }
}
