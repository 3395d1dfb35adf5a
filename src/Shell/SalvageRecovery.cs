using System;
using System.Collections.Generic;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>
    /// What the salvage screen can take from the wrecks a mission left: each wreck becomes a
    /// mech record carrying the wreck's damage, whose surviving criticals can be stripped into the
    /// unit's stores one by one, or whose whole chassis can be recovered into the unit when its
    /// roll allows.
    /// </summary>
    public static class SalvageRecovery
    {
        /// <summary>A wreck as the salvage screen offers it.</summary>
        public sealed class Candidate
        {
            /// <summary>The wreck as a mech record: its armour, structure and the criticals that
            /// survived (a lost critical is an empty slot, 0).</summary>
            public MechRecord Current;

            /// <summary>Whether the whole chassis can be taken into the unit.</summary>
            public bool CanRecover;
        }

        /// <summary>The dropship's cargo slots, as in the mech lab.</summary>
        const int DropShipCargo = 200;

        /// <summary>
        /// The wreck as a candidate, or null when its mek is missing or names an unknown chassis.
        /// Every section takes the wreck's front, rear and internal values; a section flagged gone
        /// (0x2000) keeps nothing. A critical survives when its item is still in the wreck's list
        /// for that section (one list entry per slot). The chassis can be recovered when the head
        /// and centre torso still stand and roll % 100 falls below the percentage of internal
        /// structure left: a wreck at 60% structure is recovered on rolls 0 to 59 of each 100.
        /// </summary>
        public static Candidate Prepare(SalvageFile.Wreck wreck, ShellData data, int roll)
        {
            if (wreck == null || wreck.MekBytes == null || wreck.Mek == null) return null;
            var m = MechRecord.FromMek(wreck.Mek, wreck.MekBytes, data.Tables, () => 0);
            if (m == null) return null;
            // The full-strength marks are taken from the undamaged record, so SectionState shows
            // the damage against it.
            m.MarkFullArmor();
            int full = 0, left = 0;
            for (int s = 0; s < 8; s++)
            {
                int at = 2272 + s * 18;
                full += Math.Max(0, m.I32(at));
                bool gone = wreck.Flags != null && s < wreck.Flags.Length && (wreck.Flags[s] & 0x2000) != 0;
                m.SetI32(at, gone ? 0 : Math.Max(0, Value(wreck.Internal, s, m.I32(at))));
                m.SetI32(at + 8, gone ? 0 : Math.Max(0, Value(wreck.Front, s, m.I32(at + 8))));
                // Only sections 1 to 3 have rear armour; the others keep -1 there.
                if (s >= 1 && s <= 3) m.SetI32(at + 12, gone ? 0 : Math.Max(0, Value(wreck.Rear, s, m.I32(at + 12))));
                left += m.I32(at);
                var items = !gone && wreck.Items != null && s < wreck.Items.Length && wreck.Items[s] != null
                    ? new List<int>(wreck.Items[s]) : new List<int>();
                for (int j = 0; j < 12; j++)
                {
                    if (m.Crit(s, j) <= 0) continue;
                    // The mek's own code for the slot: ammo slots hold a bin in the record but the
                    // file's code in the wreck's list.
                    int code = BitConverter.ToUInt16(wreck.MekBytes, 24 + s * 40 + 12 + j * 2);
                    if (!items.Remove(code)) m.SetCrit(s, j, 0);
                }
            }
            DropUnmounted(m);
            Recount(m, data.Tables);
            int percent = full > 0 ? left * 100 / full : 0;
            return new Candidate { Current = m, CanRecover = !m.Destroyed && roll % 100 < percent };
        }

        /// <summary>
        /// The Kodiak that one mission leaves behind: the stock mek of the chassis whose name or
        /// model is KODIAK, undamaged and always recoverable; null when the tables have no such
        /// chassis or its mek is missing.
        /// </summary>
        public static Candidate PrepareKodiak(ShellData data)
        {
            var def = data.Tables.Economy.Mechs.Find(d =>
                (d.Name ?? "").IndexOf("KODIAK", StringComparison.OrdinalIgnoreCase) >= 0
                || (d.Model ?? "").IndexOf("KODIAK", StringComparison.OrdinalIgnoreCase) >= 0);
            if (def == null || string.IsNullOrEmpty(def.Code)) return null;
            string mek = def.Code + "00std";
            var m = MechRecord.FromMek(mek, MechRecord.LoadMek(mek, data.ReadMek, data.GameFolder), data.Tables, () => 0);
            if (m == null) return null;
            m.MarkFullArmor();
            return new Candidate { Current = m, CanRecover = true };
        }

        /// <summary>
        /// Takes the candidate's chassis into the unit under a fresh id and a name no unit mech
        /// has, with no pilot, and with its spare copy; null when the chassis cannot be recovered.
        /// </summary>
        public static MechRecord Commit(Candidate candidate, Career career, ShellTables tables)
        {
            if (candidate == null || !candidate.CanRecover) return null;
            var m = candidate.Current;
            Career.Renumber(m, career.UnitMechs);
            m.MechId = career.NextId();
            m.PilotId = -1;
            career.UnitMechs.Add(m);
            career.UnitCopies.Add(m.Clone());
            return m;
        }

        /// <summary>
        /// Strips one critical into the stores and returns its record: a weapon (every slot it
        /// fills goes) or equipment joins <paramref name="weapons"/>, an ammo bin joins
        /// <paramref name="ammo"/>. An empty slot, or one the salvage tabs have no place for
        /// (engine, gyro, armour kinds), gives null. When the stores would pass the dropship's
        /// 200 cargo slots nothing is taken and <paramref name="failure"/> says why.
        /// </summary>
        public static ItemRecord TakeCritical(Candidate candidate, int section, int slot, List<ItemRecord> weapons,
            List<ItemRecord> ammo, ShellTables tables, out string failure)
        {
            failure = null;
            var m = candidate.Current;
            int code = m.Crit(section, slot);
            int kind = CriticalKind(code);
            if (code <= 0 || kind < 0) return null;
            int load = ammo.Count;
            foreach (var it in weapons) load += ArmsDealer.Space(it.Index, tables);
            if (load + (kind == 4 ? 1 : ArmsDealer.Space(code / 100, tables)) > DropShipCargo)
            {
                failure = "Cannot remove critical, dropship inventory is full";
                return null;
            }
            ItemRecord item;
            if (kind == 4)
            {
                item = new ItemRecord { Index = (code - 10000) / 100, Kind = 1, FieldE = 1, Field12 = -1, Field16 = 100 };
                Career.InitAmmo(item, tables);
                m.SetCrit(section, slot, 0);
                ammo.Add(item);
            }
            else if (kind == 3)
            {
                // Heat sinks come back as the kind the mech carries, jump jets as index 6 and
                // CASE as index 5, each at its table price.
                int group = code / 10 * 10;
                int index = group == 8000 ? (m.I32(552) == 0 ? 1 : 2) : group == 8500 ? 6 : 5;
                item = new ItemRecord { Index = index, Kind = 2, Price = tables.Item(index).Price, FieldA = -1, FieldE = -1, Field12 = -1 };
                m.SetCrit(section, slot, 0);
                if (group == 8500 && m.I32(648) > 0) m.SetI32(648, m.I32(648) - 1);
                weapons.Add(item);
            }
            else
            {
                item = new ItemRecord { Index = code / 100, Kind = 0, FieldA = -1, FieldE = -1, Field12 = 100, Field16 = 0 };
                Career.InitWeapon(item, tables);
                for (int s = 0; s < 8; s++)
                    for (int j = 0; j < 12; j++)
                        if (m.Crit(s, j) == code) m.SetCrit(s, j, 0);
                weapons.Add(item);
            }
            DropUnmounted(m);
            Recount(m, tables);
            return item;
        }

        /// <summary>The salvage tab of a critical code: 0 missiles, 1 energy, 2 projectiles,
        /// 3 equipment, 4 ammo; -1 for a code no tab holds.</summary>
        public static int CriticalKind(int code) => ArmsDealer.CodeClass(code);

        /// <summary>The wreck's value for a section, or the record's own when the wreck has none.</summary>
        static int Value(int[] values, int s, int own) => values != null && s < values.Length ? values[s] : own;

        /// <summary>Weapon entries and ammo bins whose code no critical holds any more are
        /// dropped, the rest moved up in order and the freed places set to -1.</summary>
        static void DropUnmounted(MechRecord m)
        {
            var held = new HashSet<int>();
            for (int s = 0; s < 8; s++)
                for (int j = 0; j < 12; j++)
                    held.Add(m.Crit(s, j));
            int kept = 0;
            for (int k = 0; k < 14; k++)
            {
                int code = m.I32(752 + k * 8), second = m.I32(756 + k * 8);
                if (code == -1 || !held.Contains(code)) continue;
                m.SetI32(752 + kept * 8, code); m.SetI32(756 + kept * 8, second); kept++;
            }
            for (; kept < 14; kept++) { m.SetI32(752 + kept * 8, -1); m.SetI32(756 + kept * 8, -1); }
            kept = 0;
            for (int k = 0; k < 25; k++)
            {
                int bin = m.I32(652 + k * 4);
                if (bin == -1 || !held.Contains(bin)) continue;
                m.SetI32(652 + kept * 4, bin); kept++;
            }
            for (; kept < 25; kept++) m.SetI32(652 + kept * 4, -1);
        }

        /// <summary>The record's derived values after criticals went: heat sinks, engine,
        /// movement, weapon and ammo mass, totals (as a mission's damage is merged).</summary>
        static void Recount(MechRecord m, ShellTables tables)
        {
            m.HeatSinks();
            m.Engine(tables);
            m.Movement();
            m.WeaponMass(tables);
            m.AmmoMass();
            m.Totals();
        }
    }
}
