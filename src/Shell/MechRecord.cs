/*
 * Holds one mech as a 2515-byte record and converts it to and from the .mek file layout. FromMek
 * parses an image from LoadMek into a new record, and ToMek writes one back. Ammo bins are
 * renumbered in both directions so that crit slots stay linked to their bins. Derived masses and
 * movement live in the same byte array. Engine, Movement, WeaponMass, HeatSinks, ArmorMass,
 * ArmorAllowed, AmmoMass and Totals rebuild them and read each other's results, so Refit, FromMek
 * and MergeMissionDamage call them in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace MW2.Shell
{
    /// <summary>Mech record. Crit values are item codes; 10000+ indexes an ammo bin.</summary>
    public sealed class MechRecord : ShellRecord
    {
        /// <summary>
        /// The last field, Technology at offset 2511, ends exactly at 2515.
        /// </summary>
        public const int Size = 2515;
        /// <summary>
        /// Section index where ArmorAllowed resumes trimming. It is static, so every record shares
        /// it, and it wraps from 7 back to 0.
        /// </summary>
        public static int ArmorTrimSection;
        public MechRecord() : base(Size) { }
        public MechRecord(byte[] data) : base(data) { }

        /// <summary>
        /// Bytes 256 to 511 hold a separate text that FromMek fills from the .mek tail and ToMek
        /// copies back.
        /// </summary>
        public string Name => Str(0, 256);
        /// <summary>
        /// Three characters that FromMek takes from the start of the file name and uses to look up
        /// the chassis.
        /// </summary>
        public string Code => Str(2460, 3);
        public string MekName { get => Str(2467, 32); set => SetStr(2467, value); }
        /// <summary>
        /// Tonnage in hundredths, so 5000 is 50 tons. The update methods use the same scale for
        /// masses, such as 100 per ammo bin.
        /// </summary>
        public int Tons100 => I32(512);
        public int PilotId { get => I32(2444); set => SetI32(2444, value); }
        public int MechId { get => I32(2448); set => SetI32(2448, value); }
        public int Field998 { get => I32(2456); set => SetI32(2456, value); }
        public int TechYear { get => I32(2499); set => SetI32(2499, value); }
        public int SalvageChance { get => I32(2503); set => SetI32(2503, value); }
        public bool Custom { get => Data[2507] != 0; set => Data[2507] = (byte)(value ? 1 : 0); }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when section 0 has structure and front
        /// zero and rear below 1, or section 2 has structure, front and rear all zero.
        /// </summary>
        public bool Destroyed => I32(2272) == 0 && I32(2280) == 0 && I32(2284) < 1 || I32(2308) == 0 && I32(2316) == 0 && I32(2320) == 0;
        public int Technology => I32(2511);

        /// <summary>
        /// Each crit slot takes 4 bytes, with 12 slots or 48 bytes per section, so the 8 sections
        /// span offsets 872 to 1255.
        /// </summary>
        public int Crit(int section, int slot) => I32(872 + section * 48 + slot * 4);
        public void SetCrit(int section, int slot, int v) => SetI32(872 + section * 48 + slot * 4, v);

        /// <summary>
        /// Copies the byte array, so changes to the clone leave this record untouched.
        /// </summary>
        public MechRecord Clone() => new MechRecord((byte[])Data.Clone());

        /// <summary>Builds the .mek file image.</summary>
        public byte[] ToMek()
        {
            // Weapon list for the .mek: 14 eight-byte pairs at 752. Entries of -1 are skipped, and
            // only the first pair for each repeated item code is kept.
            var res = new List<(int a, int b)>();
            for (int k = 0; k < 14; k++)
            {
                int it = I32(752 + k * 8); if (it == -1) continue;
                bool dup = false; foreach (var x in res) if (x.a == it) { dup = true; break; }
                if (!dup) res.Add((it, I32(756 + k * 8))); }
            var mm = new List<(int, int)>();
            // Ammo bins are read until the first -1, so a gap ends the list.
            for (int k = 0; k < 25 && I32(652 + k * 4) != -1; k++)
            {
                int raw = I32(652 + k * 4);
                // Maps the record's ammo code to a .mek code. Raw 10301 gives
                // (301/10000)*100+10001 = 10001, and the second value is the type, 301/100 = 3.
                int code = (raw - 10000) / 10000 * 100 + 10001;
                // The list grows in ascending order, so each match bumps the code once more; bins
                // 10301 and 10502 become 10001 and 10002.
                foreach (var x in mm) if (x.Item1 == code) code++;
                mm.Add((code, (raw - 10000) / 100));
            }
            // Image layout: a 24-byte header, eight 40-byte sections from 24 to 343, weapon pairs
            // from 344, then ammo pairs, then a 58-byte tail.
            int off = 344 + res.Count * 8;
            int tail = off + mm.Count * 8;
            var m = new byte[tail + 58];
            void put(int o, int v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, m, o, 4);
            void put16(int o, int v) => Buffer.BlockCopy(BitConverter.GetBytes((short)v), 0, m, o, 2);
            // Rounds to the nearest ton, so 5550 gives 56.
            put(0, (Tons100 + 50) / 100);
            // The heat sink count undoes FromMek's scaling. 556 = 500 with 552 = 0 gives (5+10)*1
            // = 15, and 556 = 0 with 552 = 1 gives 10*2 = 20.
            put(4, I32(640)); put(8, I32(648)); put(12, ((I32(556) + 50) / 100 + 10) * (I32(552) + 1));
            put(16, res.Count); put(20, mm.Count);
            for (int s = 0; s < 8; s++)
            {
                // pd is the section in the .mek. r is the 18-byte section in the record: +0
                // structure, +8 front, +12 rear, +16 flags.
                int pd = 24 + s * 40; int r = 2272 + s * 18;
                put(pd, I32(r + 8));                               // armor
                // Only sections 1 to 3 carry a rear armour value; the other sections leave it
                // zero.
                if (s >= 1 && s <= 3) put(pd + 4, I32(r + 12));
                put(pd + 8, I16(r));                               // structure
                // The slot count written is 6 for sections 0, 6 and 7 and 12 for the rest.
                put16(pd + 36, s == 0 || s >= 6 ? 6 : 12);
                // Bit 256 is set in the flags when Technology is 0.
                put16(pd + 38, (ushort)I16(r + 16) | (Technology == 0 ? 256 : 0));
                for (int j = 0; j < 12; j++)
                {
                    int it = Crit(s, j);
                    ushort code = 0;
                    // Item codes below 10000 pass through unchanged. An ammo code is replaced by
                    // the mek code of the bin holding that value, and a negative or unmatched code
                    // writes 0.
                    if (it >= 0 && it < 10000) code = (ushort)it;
                    else if (it >= 10000)
                        for (int k = 0; k < mm.Count; k++) if (I32(652 + k * 4) == it) { code = (ushort)mm[k].Item1; break; }
                    put16(pd + 12 + j * 2, code);
                }
            }
            for (int k = 0; k < res.Count; k++) { put(344 + k * 8, res[k].a); put(348 + k * 8, res[k].b); }
            for (int k = 0; k < mm.Count; k++) { put(off + k * 8, mm[k].Item1); put(off + k * 8 + 4, mm[k].Item2); }
            // Copies the text at record offset 256 up to its first zero byte, at most 57 bytes.
            int len = 0; while (len < 57 && Data[256 + len] != 0) len++;
            Buffer.BlockCopy(Data, 256, m, tail, len);
            // After FromMek, 552 holds 0 or 1; FromMek reads this value back and adds 1.
            put(tail + 34, Math.Max(0, I32(552)));
            return m;
        }

        /// <summary>Returns null when the file is missing.</summary>
        public static byte[] LoadMek(string name, Func<string, byte[]> prjMek, string gameFolder)
        {
            // Names whose characters 5 to 7 are std, in any case, come from the prjMek callback
            // instead of the game folder.
            if (name.Length >= 8 && string.Compare(name, 5, "std", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
                return prjMek(name);
            // A null gameFolder is treated as empty, and .mek is appended only when the name has
            // no dot.
            string full = Path.Combine(gameFolder ?? "", "mek", name + (name.Contains(".") ? "" : ".mek"));
            if (!File.Exists(full)) return null;
            // The buffer is always 2048 bytes. A single Read fills what it can, and any bytes not
            // read stay zero.
            var f = new byte[2048];
            using (var s = File.OpenRead(full)) s.Read(f, 0, f.Length);
            return f;
        }

        /// <summary>Builds a record from a .mek image. Returns null when the chassis is unknown.</summary>
        public static MechRecord FromMek(string name, byte[] mek, ShellTables t, Func<int> nextId)
        {
            if (mek == null) return null;
            int tons = BitConverter.ToInt32(mek, 0);
            int walkMp = BitConverter.ToInt32(mek, 4);
            int jumpMp = BitConverter.ToInt32(mek, 8);
            int heatSinks = BitConverter.ToInt32(mek, 12);
            int resCount = BitConverter.ToInt32(mek, 16);
            int ammoCount = BitConverter.ToInt32(mek, 20);
            // Weapon pairs start at 344, ammo pairs follow them, and the 58-byte tail follows the
            // ammo.
            int res = 344; int resStart = res; res += resCount * 8;
            int ammo = res; res += ammoCount * 8; int tail = res;

            int SectionInt(int section, int o) => BitConverter.ToInt32(mek, 24 + section * 40 + o);
            int SlotCount(int section) => BitConverter.ToInt16(mek, 24 + section * 40 + 36);
            int SlotItem(int section, int slot) => BitConverter.ToUInt16(mek, 24 + section * 40 + 12 + slot * 2);
            // Bins at or past ammoCount, or past the 25 bins a record can hold, read as 0.
            int AmmoCode(int bin) => bin >= Math.Min(ammoCount, 25) ? 0 : BitConverter.ToInt32(mek, ammo + bin * 8);
            int AmmoType(int bin) => BitConverter.ToInt32(mek, ammo + bin * 8 + 4);
            // Scans only the section's declared slot count and returns the first matching slot.
            bool FindInSection(int item, int section, out int slot)
            {
                slot = 0;
                while (slot < SlotCount(section))
                {
                    if (SlotItem(section, slot) == item) return true;
                    slot = slot + 1;
                }
                return false;
            }
            // Searches sections 0 to 7 in order. On failure, section ends as 8 and slot as 0.
            bool FindItem(int item, out int section, out int slot)
            {
                section = 0;
                while (section < 8)
                {
                    if (FindInSection(item, section, out slot)) return true;
                    section = section + 1;
                }
                slot = 0;
                return false;
            }

            var r = new MechRecord();
            r.SetStr(2467, name);
            // The chassis code is the first three characters of the name, or the whole name if it
            // is shorter.
            var nb = Encoding.ASCII.GetBytes(name.Length >= 3 ? name.Substring(0, 3) : name);
            Buffer.BlockCopy(nb, 0, r.Data, 2460, nb.Length);
            int mi = t.FindMech(r.Code, 71);
            if (mi < 0) return null;
            r.SetStr(0, t.MechName(mi));
            // The 78 eight-byte pairs from 1648 that are set to -1 run up to 2272, where the
            // section block starts.
            for (int k = 0; k < 78; k++) r.SetI32(1648 + k * 8, -1);
            for (int k = 0; k < 14; k++)
            {
                // At most 14 weapon pairs are copied; unused entries get -1 in the item field
                // only.
                if (k < resCount) { r.SetI32(752 + k * 8, BitConverter.ToInt32(mek, resStart + k * 8)); r.SetI32(756 + k * 8, BitConverter.ToInt32(mek, resStart + k * 8 + 4)); }
                else r.SetI32(752 + k * 8, -1);
            }
            for (int k = 0; k < 25; k++) r.SetI32(652 + k * 4, -1);
            // Each bin is registered through AddAmmoBin, so two bins of type 3 become 10301 and
            // 10302. 616 gains 100 per bin here, and AmmoMass recounts it later.
            for (int k = 0; k < ammoCount; k++)
            {
                r.AddAmmoBin(AmmoType(k) * 100 + 10001);
                r.SetI32(616, r.I32(616) + 100);
            }
            // Slots past the section's count become -1. An ammo code is swapped for the record
            // value of the bin whose .mek code matches, and an unmatched code is kept as read.
            for (int y = 0; y < 8; y++) for (int z = 0; z < 12; z++)
            { if (z < SlotCount(y)) { var x = SlotItem(y, z); if (x > 9999) { for (int k = 0; k < 25; k++) if (AmmoCode(k) == x) { x = r.I32(652 + k * 4); break; } } r.SetCrit(y, z, x); } else r.SetCrit(y, z, -1); }
            r.SetI32(2452, 0);
            int end = tail;
            while (end < tail + 58 && end < mek.Length && mek[end] != 0) end++;
            r.SetStr(256, Encoding.ASCII.GetString(mek, tail, end - tail));
            r.SetI32(512, tons * 100);
            r.SetI32(640, walkMp);
            r.SetI32(648, jumpMp);
            // (tons*walk*5+4)/5 equals tons*walk for non-negative inputs, and the result is
            // clamped to 10..400; 50 tons at walk 5 gives 250.
            int rating = Math.Min(400, Math.Max(10, (tons * walkMp * 5 + 4) / 5));
            r.SetI32(528, rating);
            // The engine index comes from the rating, so (250-10)/5 = 48; Engine reads this as 524
            // % 10000.
            r.SetI32(524, (rating - 10) / 5);
            r.SetI32(2511, t.Mech(mi).Technology);
            r.SetI32(556, (heatSinks - 10) * 100);
            // Item 7850 in section 1 adds 10000 to the index, which makes Engine halve the engine
            // mass and set 536 to 7.
            if (FindInSection(7850, 1, out int ci)) r.SetI32(524, r.I32(524) + 10000);
            int cj;
            // 576 is set if item 9000 or 9001 is anywhere; Totals then divides the tonnage by 20
            // instead of 10 for 580.
            if (FindItem(9000, out ci, out cj) || FindItem(9001, out cj, out ci)) r.SetI32(576, 1);
            // Item 9500 or 9501 sets 588, which selects the 19.2 points-per-ton armour rate.
            if (FindItem(9500, out ci, out cj) || FindItem(9501, out cj, out ci)) r.SetI32(588, 1);
            int h = 0;
            for (int s = 0; s < 8; s++) h += SectionInt(s, 0) + SectionInt(s, 4);
            r.SetI32(600, h);
            // Armour mass in hundredths, rounded to the nearest 50 by the next line: 170 points at
            // 16 per ton gives 1062, then Round100(2124)/2 = 1050.
            r.SetI32(592, r.I32(588) == 1 ? (int)(h / 19.2d * 100) : (int)(h / 16d * 100));
            r.SetI32(592, Round100(r.I32(592) << 1) / 2);
            r.SetI32(604, h);
            // Structure table row from tonnage: 50 tons gives (50-10)/5 = 8.
            int ss = (r.Tons100 / 100 - 10) / 5;
            // These table values only feed the +4 field written next: 9 for section 0, and double
            // the table value for sections 1 to 7. The section loop below overwrites +0 with the
            // .mek structure.
            r.SetI32(2272, 3);
            r.SetI32(2290, t.Structure(ss, 1)); r.SetI32(2308, t.Structure(ss, 0));
            r.SetI32(2326, t.Structure(ss, 1)); r.SetI32(2344, t.Structure(ss, 2)); r.SetI32(2362, t.Structure(ss, 2));
            r.SetI32(2380, t.Structure(ss, 3)); r.SetI32(2398, t.Structure(ss, 3));
            r.SetI32(2276, 9);
            for (int k = 1; k < 8; k++) r.SetI32(2272 + k * 18 + 4, r.I32(2272 + k * 18) << 1);
            // Copies each section from the .mek: structure, front armour, rear armour for sections
            // 1 to 3 only (-1 elsewhere), and the 16-bit flags.
            for (int s = 0; s < 8; s++)
            {
                r.SetI32(2272 + s * 18, SectionInt(s, 8));
                r.SetI32(2280 + s * 18, SectionInt(s, 0));
                r.SetI32(2284 + s * 18, s >= 1 && s <= 3 ? SectionInt(s, 4) : -1);
                r.SetI16(2288 + s * 18, BitConverter.ToInt16(mek, 24 + s * 40 + 38));
            }
            r.SetI32(868, 0);
            // Clears the 20 bytes from 2420 to 2439, which includes the flag set below for item
            // 7000.
            Array.Clear(r.Data, 2420, 0x14);
            // With 50 tons, 2440 becomes (200+50)/100 = 2 for Technology 0 and (250+50)/100 = 3
            // for Technology 1.
            if (r.Technology == 0) r.SetI32(2440, (r.Tons100 / 25 + 50) / 100);
            else if (r.Technology == 1) r.SetI32(2440, (r.Tons100 / 20 + 50) / 100);
            // With item 7000 fitted, 624 gets that value in hundredths, and Totals adds it into
            // the total.
            if (FindItem(7000, out ci, out cj))
            { r.SetI32(624, r.I32(2440) * 100); r.SetI32(2420, 1); }
            // Order matters: Engine sets the rating and engine mass that Movement and Totals read,
            // and Totals sums the masses computed before it.
            r.Engine(t);
            r.Movement();
            r.WeaponMass(t);
            r.AmmoMass();
            r.Totals();
            r.SetI32(552, 0);
            // 552 is decided here: item 8001 in two or more slots means 2, and in exactly one slot
            // means 1.
            if (FindItem(8001, out int psec, out int pslot))
            {
                bool also = false;
                for (int s = 0; s < 8 && !also; s++) for (int j = 0; j < SlotCount(s); j++)
                        if (SlotItem(s, j) == 8001) { if (s != psec || j != pslot) { also = true; break; } }
                r.SetI32(552, also ? 2 : 1);
            }
            if (r.I32(552) == 0)
            {
                // Without 8001, an even count of at least 20 heat sinks on a mech lighter than its
                // computed total 516 means 2. Otherwise the value saved by ToMek plus 1 is used,
                // forced to 2 unless it is 1 or 2.
                if (r.Tons100 < r.I32(516) && heatSinks > 19 && (heatSinks & 1) == 0) r.SetI32(552, 2);
                else
                {
                    r.SetI32(552, BitConverter.ToInt32(mek, tail + 34) + 1);
                    if (r.I32(552) != 1 && r.I32(552) != 2) r.SetI32(552, 2);
                }
            }
            if (r.I32(552) == 2)
            {
                // Rescales for the doubled case: 20 heat sinks gave 556 = 1000, which becomes
                // 1000/2-500 = 0.
                r.SetI32(556, r.I32(556) / 2 - 500);
                r.Totals();
            }
            // Stored as 0 or 1, which ToMek writes back and HeatSinks reads.
            r.SetI32(552, r.I32(552) - 1);
            if (r.I32(552) < 0) r.SetI32(552, 0);
            r.SetI32(560, -1);
            // HeatSinks recounts from the crit slots and replaces 556 before the final Totals.
            r.HeatSinks();
            r.Totals();
            r.MechId = nextId();
            r.PilotId = -1;
            return r;
        }

        /// <summary>
        /// Rounds to the nearest 100 for non-negative input: 149 gives 100 and 150 gives 200.
        /// </summary>
        public static int Round100(int x) { x += 50; return x - x % 100; }
        /// <summary>
        /// Rounds up to a multiple of 100: 101 gives 200, and 200 stays 200.
        /// </summary>
        public static int Ceil100(int x) => x % 100 == 0 ? x : x + 100 - x % 100;

        public int AddAmmoBin(int v)
        {
            // Normalises to the first bin of its type, so 10345 becomes 10301.
            v = v - v % 100 + 1;
            // Restarting the scan after each bump finds the lowest unused number whatever the slot
            // order.
            for (int k = 0; k < 25; k++) if (I32(652 + k * 4) == v) { v++; k = -1; }
            // At most 20 bins per type. Returns 0 when that limit is passed or all 25 slots are in
            // use.
            if (v % 100 < 21)
                for (int k = 0; k < 25; k++) if (I32(652 + k * 4) == -1) { SetI32(652 + k * 4, v); return v; }
            return 0;
        }

        /// <summary>The mission-mech update step: remaining ammo, damage, heat and armour from <paramref name="from"/> but the rest of the chassis is recomputed.</summary>
        public void MergeMissionDamage(MechRecord from, ShellTables t)
        {
            if (from == null) return;
            Buffer.BlockCopy(from.Data, 652, Data, 652, 100);           // ammo arrays
            Buffer.BlockCopy(from.Data, 752, Data, 752, 112);           // mounted weapons
            Buffer.BlockCopy(from.Data, 872, Data, 872, 384);           // crit slots
            Buffer.BlockCopy(from.Data, 2272, Data, 2272, 144);         // sections (armour/structure/flags)
            Buffer.BlockCopy(from.Data, 512, Data, 512, 12);            // base tons / armour mods
            Buffer.BlockCopy(from.Data, 544, Data, 544, 96);            // derived totals
            // Recomputes the derived fields over the copied blocks in the same order as FromMek.
            Engine(t);
            Movement();
            WeaponMass(t);
            AmmoMass();
            Totals();
        }

        public void Engine(ShellTables t)
        {
            // The index drops the 10000 marker that FromMek adds for item 7850.
            int idx = I32(524) % 10000;
            SetI32(528, t.EngineRating(idx));
            SetI32(532, t.EngineMass(idx));
            if (I32(524) > 9999) SetI32(532, I32(532) / 2);
            int m = I32(532);
            // mod is the last two decimal digits, and the mass rounds to the nearest 50: 1230
            // gives 1250, 1280 gives 1300, and 1220 gives 1200.
            int mod = m / 10 % 10 * 10 + m % 10;
            if (mod < 25) m -= mod; else if (mod < 75) m += 50 - mod; else m += 100 - mod;
            SetI32(532, m);
            SetI32(536, I32(524) < 10000 ? 0 : 7);
            SetI32(540, I32(512) - I32(532));
        }

        public void Movement()
        {
            Mp();
            while (I32(640) < I32(648)) SetI32(648, I32(648) - 1);
            // Per-jump mass by tonnage: 50 up to 55 tons, 100 up to 85 tons, and 200 above. So 60
            // tons with jump 4 gives 400.
            SetI32(564, I32(512) < 5501 ? 50 : I32(512) < 8501 ? 100 : 200);
            SetI32(568, I32(564) * I32(648));
        }

        public void Mp()
        {
            // A zero tonnage is replaced by 1 so the division cannot fail.
            if (I32(512) == 0) SetI32(512, 1);
            // Walk MP is rating*100/tons100, so 250*100/5000 = 5, and run MP is (5*3+1)/2 = 8.
            SetI32(640, I32(528) * 100 / I32(512));
            SetI32(644, (I32(640) * 3 + 1) / 2);
        }

        public void WeaponMass(ShellTables t)
        {
            SetI32(608, 0);
            for (int k = 0; k < 14; k++)
                if (I32(752 + k * 8) != -1) SetI32(608, I32(608) + t.Weapon(I32(752 + k * 8) / 100).Mass);
        }

        public void AmmoMass()
        {
            SetI32(616, 0);
            for (int k = 0; k < 25; k++)
                if (I32(652 + k * 4) != -1) SetI32(616, I32(616) + 100);
        }

        public void Totals()
        {
            SetI32(632, 0);
            // Only for Technology 1, each crit slot holding code 9550 to 9559 adds 50.
            if (Technology == 1)
                for (int s = 0; s < 8; s++) for (int j = 0; j < 12; j++)
                        if (Crit(s, j) / 10 == 955) SetI32(632, I32(632) + 50);
            // With rating 250: (500/200)*100 = 250, which Ceil100 raises to 300.
            SetI32(544, Ceil100((int)((I32(528) << 1) / 200d * 100)));
            SetI32(580, I32(512) / (I32(576) != 0 ? 20 : 10));
            SetI32(548, 2 * 150);
            // Sums all component masses into 516. 520 is then the unused tonnage, which can be
            // negative.
            SetI32(516, I32(532) + I32(544) + I32(548) + I32(556) + I32(568) + I32(580) + I32(592) + I32(608) + I32(616) + I32(624) + I32(632));
            SetI32(520, I32(512) - I32(516));
            Mp();
        }

        public void HeatSinks()
        {
            int n = 0;
            for (int s = 0; s < 8; s++) for (int j = 0; j < 12; j++) if (Crit(s, j) / 50 == 160) n++;
            SetI32(560, n);
            // Counts slots with codes 8000 to 8049. With 552 set, the count is divided by 2 for
            // Technology 0 and by 3 otherwise, so 20 slots on Technology 0 store 1000.
            int div = I32(552) == 0 ? 1 : Technology == 0 ? 2 : 3;
            SetI32(556, n / div * 100);
        }

        /// <summary>0 = intact, 1 = damaged, 2 = badly damaged, 3 = gone.</summary>
        public int SectionState(int s)
        {
            // Flags at +16 keep the front reference in the low nibble and the rear reference in
            // the next nibble, as MarkFullArmor writes them.
            int r = 2272 + s * 18;
            int Level(int armour, int full)
            {
                int structure = Math.Max(0, I32(r));
                armour = Math.Max(0, armour);
                // Level is 15 - 3*(structure+armour)/full, clamped to 0..15. Structure 10, armour
                // 20 and full 15 give 9, and a zero reference gives 0.
                int lvl = full != 0 ? 15 - (structure * 65536 + armour * 65536) * 3 / (full << 16) : 0;
                return lvl < 1 ? 0 : lvl > 15 ? 15 : lvl;
            }
            int flags = I16(r + 16);
            int worst = Math.Max(Level(I32(r + 12), (flags & 0xF0) >> 4), Level(I32(r + 8), flags & 0x0F));
            // This is checked after both levels, so a section with nothing left is 3 whatever its
            // levels. Otherwise a worst level of 12 or more is 2.
            if (I32(r + 8) < 1 && I32(r + 12) < 1 && I32(r) < 1) return 3;
            return worst < 1 ? 0 : worst >= 12 ? 2 : 1;
        }

        public void MarkFullArmor()
        {
            for (int s = 0; s < 8; s++)
            {
                int r = 2272 + s * 18;
                int high = (ushort)I16(r + 16) & 0xFF00;
                // The reference is (structure+armour)/5 clamped to 0..15, so an untouched section
                // scores level 0 in SectionState.
                int front = Math.Min(15, Math.Max(0, (I32(r) + I32(r + 8)) / 5));
                int rear = Math.Min(15, Math.Max(0, (I32(r) + I32(r + 12)) / 5));
                // The upper byte is kept, the rear reference goes into bits 4 to 7, and bit 11 is
                // also set.
                SetI16(r + 16, high | front | rear << 4 | 0x800);
            }
        }

        public void ArmorMass()
        {
            int pts = 0;
            for (int s = 0; s < 8; s++)
            {
                if (I32(2280 + s * 18) > 0) pts += I32(2280 + s * 18);
                if (I32(2284 + s * 18) > 0) pts += I32(2284 + s * 18);
            }
            // Points per ton are 16 normally. With 588 equal to 1, the rate is 19.2 for Technology
            // 0 and 17.92 otherwise.
            double perTon = I32(588) != 1 ? 16d : Technology != 0 ? 17.92 : 19.2;
            SetI32(592, (int)(pts / perTon * 100));
            SetI32(592, Round100(I32(592) << 1) / 2);
        }

        public void ArmorAllowed()
        {
            double factor = Technology != 0 ? 1.12 : 1.2;
            double max = I32(592) * 16d;
            if (I32(588) != 0) max *= factor;
            // Allowed points: 592 = 1000 gives 16000, so (16000+49)/100 = 160, or 192 with the 1.2
            // factor.
            SetI32(600, (int)((int)(max + 49) / 100d));
            int sum = 0;
            for (int s = 0; s < 8; s++)
            {
                sum += I32(2280 + s * 18);
                // Front armour counts even when negative, but a negative rear, such as the -1 on
                // sections without rear armour, is skipped.
                if (I32(2284 + s * 18) >= 0) sum += I32(2284 + s * 18);
            }
            SetI32(604, sum);
            // Removes one point from the front, then one from the rear, of the current section and
            // moves on, so the excess is spread round all eight sections.
            while (I32(604) > I32(600))
            {
                int r = 2272 + ArmorTrimSection * 18;
                if (I32(r + 8) > 0) { SetI32(r + 8, I32(r + 8) - 1); SetI32(604, I32(604) - 1); }
                if (I32(604) <= I32(600)) break;
                if (I32(r + 12) > 0) { SetI32(r + 12, I32(r + 12) - 1); SetI32(604, I32(604) - 1); }
                if (++ArmorTrimSection > 7) ArmorTrimSection = 0;
            }
        }

        public void Refit(ShellTables t)
        {
            // Order matters: HeatSinks and ArmorMass set masses that ArmorAllowed and Totals read,
            // and Totals runs last to sum them.
            Engine(t);
            Movement();
            WeaponMass(t);
            HeatSinks();
            ArmorMass();
            ArmorAllowed();
            AmmoMass();
            Totals();
        }
    }
}
