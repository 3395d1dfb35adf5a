/*
 * Decides whether a custom mech design, given as the raw bytes of its file, is legal, returning
 * the first refusal message from the lab tables or null. It works on a clone, so the corrections
 * it writes steer only its own later checks and leave the caller's array unchanged. First it
 * builds per-class tables of names, masses and slots, indexed by code divided by fifty. Then
 * checks run in a fixed order: header, tonnage, section slots, armor, engine and structure slots,
 * weight, heat sinks, weapons, ammunition, jump jets, minimum equipment and technology.
 */
using System;

namespace MW2.Shell
{
    /// <summary>
    /// The mech lab's check on a custom design. Returns null when the design is
    /// legal and otherwise the message that refuses it.
    /// </summary>
    public static class MechLabCheck
    {
        /// <summary>
        /// Number of item classes. A class is an item code divided by fifty, so codes up to 16,649
        /// fit.
        /// </summary>
        const int Codes = 333;

        // The code a mandatory item upgrades to, or -1.
        static int Upgrade(int code)
        {
            // n is the code rounded down to a multiple of fifty: 5510 gives 5500 and upgrades to
            // 7510. The listed classes and each exact multiple of fifty from 5000 to 5999 move up
            // by 2000, and three fixed codes map one step each.
            int n = code - code % 50;
            if (n == 5500 || n == 5300 || n == 5400 || n == 5350
                || n == 5600 || n == 5550 || n == 5450 || n == 5650)
                return code + 2000;
            if (code >= 5000 && code <= 5999 && code % 50 == 0) return code + 2000;
            if (code == 6000) return 7500;
            if (code == 7000) return 8000;
            if (code == 8000) return 8500;
            return -1;
        }

        public static string Check(byte[] file, int tons, string chassis, int technology, ShellTables t)
        {
            ShellLabTables lab = t.Lab;
            LabMessages lm = lab.Messages;
            // The match ignores case.
            if (string.Equals(chassis, lm.ExemptChassis, StringComparison.OrdinalIgnoreCase))
                return lm.ExemptChassisRefused;
            var m = (byte[])file.Clone();
            int I(int o) => BitConverter.ToInt32(m, o);
            void SetI(int o, int v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, m, o, 4);
            int U16(int o) => BitConverter.ToUInt16(m, o);
            void SetU16(int o, int v) => Buffer.BlockCopy(BitConverter.GetBytes((ushort)v), 0, m, o, 2);
            float F(int o) => BitConverter.ToSingle(m, o);

            // Every class gets the default name first, so unnamed classes still have text for
            // messages.
            string[] names = new string[Codes];
            int[] masses = new int[Codes], slots = new int[Codes],
                counts = new int[Codes], weapons = new int[Codes];
            for (int i = 0; i < Codes; i++) names[i] = lm.DefaultName;
            foreach (var n in lab.Names) names[n.Index] = n.Name;

            // The ammunition classes follow the weapon classes; 100 each, one slot.
            for (int i = 0; i < 133; i++)
            {
                // Ammo class 200 + i takes its name from weapon class i, covering classes 200 to
                // 332. Mass 100 is one ton in hundredths.
                names[200 + i] = FillArgs(lm.AmmoFor, names[i]);
                masses[200 + i] = 100;
                slots[200 + i] = 1;
            }
            foreach (var w in lab.Weapons)
            {
                // Weapon entries land only on even classes, at twice the weapon number.
                slots[w.Weapon * 2] = w.Slots;
                masses[w.Weapon * 2] = w.Mass;
            }
            foreach (var e in lab.Equipment)
            {
                int c = e.Code / 50;
                masses[c] = e.Mass;
                slots[c] = e.Slots;
            }

            // The slot block starts after the fixed header, eight bytes per weapon entry and per
            // ammo entry. Three weapons and two ammo entries give 0x158 + 40 = 0x180.
            int wepCount = I(0x10), ammo = I(0x14);
            int slotting = 0x158 + wepCount * 8 + ammo * 8;
            if (I(0xc) < 0 || I(8) < 0) return lm.NegativeCount;
            // A tons value of -666 skips the match against the chassis mass.
            if (tons != -666 && I(0) != tons) return lm.WrongChassisMass;

            // Ten to a hundred in fives only.
            int tn = I(0);
            // So 55 passes, while 57 and 105 fail.
            if (tn % 5 != 0 || tn < 10 || tn > 100) return lm.IllegalTonnage;

            // The jump jets weigh a ton from ninety tons, half a ton below sixty.
            ShellStructureDef sd = lab.StructureFor(tn);
            // Class 170 weighs 50 below sixty tons, 100 from sixty to eighty-nine, and 200 from
            // ninety up. For example, 55 tons gives 50 and 95 tons gives 200.
            int stp = tn < 90 ? 100 : 200;
            if (tn < 60) stp /= 2;
            masses[170] = stp;
            slots[170] = 1;

            // Class 140 takes a rounded share of the tonnage as both its tons and its slots. At 75
            // tons, technology 0 gives 3 (7500/25 = 300, +50, /100) and technology 1 gives 4 (375
            // + 50 = 425, /100).
            if (technology == 0) stp = (tn * 100 / 25 + 50) / 100;
            else if (technology == 1) stp = (tn * 100 / 20 + 50) / 100;
            masses[140] = stp * 100;
            slots[140] = stp;

            // Every section has six or twelve slots, and the mandatory slots of its
            // template must hold their item or one that upgrades to it. A heat sink
            // found twice in one section marks the design as using double sinks.
            bool dbl = false;
            for (int p = 0; p < 8; p++)
            {
                // Each section record is 40 bytes from 0x18: armor floats at 0 and 4, 16-bit slot
                // codes from 0x0c, and the slot count at 0x24.
                int off = 0x18 + p * 40;
                short n = (short)U16(off + 0x24);
                switch (n) { case 6: case 12: break; default: return lm.WrongSlotCount; }
                for (int j = 0; j < n; j++)
                {
                    int it = U16(off + 0x0c + j * 2);
                    int u = it / 50;
                    // Only class 160 takes part. Any identical code in another slot of the same
                    // section sets the flag for the whole design.
                    if (!dbl && u == 160)
                        for (int k = 0; k < n; k++)
                            if (k != j && it == U16(off + 0x0c + k * 2)) dbl = true;
                    uint sl = (uint)lab.Templates[p].Slots[j];
                    // A template slot is mandatory only when its top bit is set and it is not all
                    // ones; its low 31 bits hold the required code.
                    if (sl == uint.MaxValue || (sl & 0x80000000) == 0) continue;
                    int cls = (int)((sl & 0x7fffffff) / 50);
                    if (cls == u) continue;
                    int up = Upgrade(it);
                    // An item that upgrades into the required class is rewritten to its upgraded
                    // code and accepted.
                    if (up / 50 == cls) { SetU16(off + 0x0c + j * 2, up); continue; }
                    if (u < 132 && (u & 1) != 0) return lm.OlderVersion;
                    // An empty slot is filled with the template's code. Any other item is refused,
                    // naming the class and the section.
                    if (it == 0) SetU16(off + 0x0c + j * 2, (int)sl & 0x7fffffff);
                    else return FillArgs(lm.MissingMandatory, names[cls], lab.SectionNames[p]);
                }
            }

            // Armor per section, and rear armor on the torsos only.
            int gross = 0;
            for (int p = 0; p < 8; p++)
            {
                int off = 0x18 + p * 40;
                // Front and rear are summed and truncated to whole points before the limit
                // applies.
                int total = (int)(F(off) + F(off + 4));
                // Section 0 is capped at 9; the others are capped at twice their structure value
                // for this tonnage.
                int max = p switch { 1 or 3 => sd.SideTorso * 2, 0 => 9, 2 => sd.CenterTorso * 2,
                                     4 or 5 => sd.Arm * 2, _ => sd.Leg * 2 };
                if (total > max) return lm.TooMuchArmor;
                // Rear armor is allowed only in sections 1 to 3.
                if ((p < 1 || p > 3) && F(off + 4) != 0f) return lm.RearArmor;
                gross += total;

                int used = 0;
                int n = (short)U16(off + 0x24);
                for (int j = 0; j < n; j++)
                {
                    int it = U16(off + 0x0c + j * 2);
                    if (it == 0) continue;
                    used++;
                    int c = it / 50;
                    // A class past the table's end is refused before it can index the arrays.
                    if (c > Codes - 1) return lm.UnknownCodes;
                    if (names[c].StartsWith(lm.UnknownPrefix, StringComparison.Ordinal))
                        return lm.UnknownEquipment;
                    // Every code in classes 180 and 190 collapses to the class's base code.
                    if (c == 180 && it != 9000) SetU16(off + 0x0c + j * 2, 9000);
                    if (c == 190 && it != 9500) SetU16(off + 0x0c + j * 2, 9500);
                    counts[c]++;
                }
                // Sections 0, 6 and 7 may fill at most six slots, even when they have twelve.
                if (used > 6 && (p == 6 || p == 7 || p == 0)) return lm.TooManyHeadLegSlots;
            }

            bool inner = technology == 0;
            bool std, ferro, endo;
            // Class 157 must fill exactly 6 slots, or else 10 for technology 0 and 12 otherwise.
            // Classes 190 and 180 must each fill none, or 7 for technology 0 and 14 otherwise.
            if (counts[157] == 6) std = false;
            else if (counts[157] == (inner ? 10 : 12)) std = true;
            else return lm.EngineSlots;
            if (counts[190] == 0) ferro = false;
            else if (counts[190] == (inner ? 7 : 14)) ferro = true;
            else return lm.FerroSlots;
            if (counts[180] == 0) endo = false;
            else if (counts[180] == (inner ? 7 : 14)) endo = true;
            else return lm.EndoSlots;

            // The mass of the design, in hundredths of a ton: armor, engine, gyro and
            // internal structure, each rounded to half a ton.
            int armorMass = !ferro ? gross * 100 / 16 : inner ? gross * 1000 / 192 : gross * 1000 / 179;

            // The engine rating, from the walking speed.
            int eng = tn * I(4);
            // eng is the tonnage times the value at offset 4: 75 tons at 4 gives 300, inside the
            // limit of 400.
            if (eng > 400) return lm.EngineRatingTooHigh;

            // Index into the engine table: 300 gives 58, and small ratings floor at 0.
            int rating = Math.Max(eng / 5 - 2, 0);
            int eWeight = lab.Engines[rating].Mass;
            if (std) eWeight /= 2;
            int iWeight = !endo ? tn * 100 / 10 : tn * 100 / 20;
            // Armor without class 190 weighs points * 100 / 16, so 160 points give 1000; with it,
            // technology 0 gives 833. Each part rounds to the nearest half ton (833 becomes 850),
            // and eng is rounded up to whole hundreds (310 becomes 400).
            int weight = (armorMass + 25) / 50 * 50 + (eWeight + 25) / 50 * 50
                + (eng + 99) / 100 * 100 + iWeight;

            // Single or double heat sinks; a design may not mix the kinds.
            int flag = I(slotting + 34);
            // With no heat sinks at all, a set flag is kept for technology 0 and cleared
            // otherwise. The stored flag is then rewritten to match.
            if (counts[160] == 0 && flag != 0) dbl = inner;
            if ((dbl ? 1 : 0) != flag) SetI(slotting + 34, dbl ? 1 : 0);
            masses[160] = 100;
            slots[160] = !dbl ? 1 : inner ? 2 : 3;
            // Slot counts that don't divide evenly are refused: seven slots of two-slot sinks give
            // 3 sinks, and 6 ≠ 7.
            int sinks = counts[160] / slots[160];
            if (sinks * slots[160] != counts[160]) return lm.MixedHeatSinks;

            // Integer division drops partial items, so an item with fewer slots than it needs adds
            // no mass.
            for (int i = 0; i < Codes; i++)
                if (counts[i] > 0 && slots[i] != 0)
                    weight += masses[i] * (counts[i] / slots[i]);

            weight += 25;
            // Half a ton of rounding is added before comparing in half tons. A 50-ton design
            // passes at 5024 hundredths (5049/50 = 100) and fails at 5025 (5050/50 = 101).
            if (tn * 2 < weight / 50) return lm.Overweight;

            // Weapons.
            for (int i = 0; i < wepCount; i++)
            {
                // Weapon entries are eight bytes apart, with the code in the first four bytes.
                int w = I(0x158 + i * 8) / 50;
                if (w < 0 || w > Codes - 1) return lm.UnknownWeapon;
                weapons[w]++;
            }
            for (int i = 0; i < 132; i++)
            {
                // Only a shortfall is refused: two listed weapons of a two-slot class need at
                // least four slots of it, and extra slots pass.
                if (slots[i] * weapons[i] != counts[i] && counts[i] < slots[i] * weapons[i])
                    return FillArgs(lm.IllegalWeaponCount, names[i]);
            }

            // Ammunition to match.
            int ammoh = 0;
            // Only ammunition classes 200 to 331 are summed.
            for (int i = 0; i < 132; i++) ammoh += counts[200 + i];
            if (ammoh != ammo) return lm.IllegalAmmo;

            // The heat dissipation: ten engine sinks plus the external ones.
            int jh = sinks + 10; if (dbl) jh *= 2;
            // Ten built-in sinks plus the external ones, doubled for double sinks: 4 double sinks
            // give 28.
            if (jh != I(0x0c)) SetI(0x0c, jh);

            // The jump-jet slots must cover at least the value at 8, and that value may not exceed
            // the one at 4.
            if (counts[170] != I(8) && counts[170] < I(8)) return lm.IllegalJumpJets;
            if (I(4) < I(8)) return lm.JumpOverWalk;
            foreach (var e in lab.Equipment)
            {
                int c = e.Code / 50;
                if (counts[c] < e.Minimum) return FillArgs(lm.MissingComponents, names[c]);
            }
            // Technology 0 refuses weapon classes 70 to 131 and ammo classes 270 to 331. Any other
            // technology refuses weapon classes 0 to 69 and ammo classes 200 to 269.
            int beg = technology == 0 ? 70 : 0, end = technology == 0 ? 132 : 70;
            for (int c = beg; c < end; c++) if (counts[c] != 0) return FillArgs(lm.WeaponDenied, names[c]);
            for (int c = beg + 200; c < end + 200; c++) if (counts[c] != 0) return FillArgs(lm.AmmoDenied, names[c]);
            return null;
        }

        // Replaces up to two %s in turn.
        internal static string FillArgs(string format, string arg1, string arg2 = null)
        {
            // Each non-null argument replaces the leftmost remaining %s; a null argument or a
            // missing %s leaves the text unchanged. So "%s in %s" with "AC" and "arm" gives "AC in
            // arm".
            var d = format;
            foreach (string a in new[] { arg1, arg2 })
            {
                int i = d.IndexOf("%s", StringComparison.Ordinal);
                if (a != null && i >= 0) d = d.Substring(0, i) + a + d.Substring(i + 2);
            }
            return d;
        }
    }
}
