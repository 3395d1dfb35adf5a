/*
 * Decodes a fixed-layout byte record into a mech loadout. A 24-byte header holds six ints,
 * including the weapon and ammo counts. Eight 40-byte section blocks follow, then 8-byte weapon
 * entries from offset 344, then 8-byte ammo entries, then a name of up to 30 bytes. Decode also
 * computes a private equipment value from the section blocks, and PilotCombatValue adds the table
 * values of the weapons to it.
 */
using System;
using System.Collections.Generic;

namespace MW2.Formats
{
    /// <summary>
    /// BWD2 record: armor, internals, heat sinks, weapons by hardpoint and group.
    /// </summary>
    [Serializable]
    public sealed class MekLoadout
    {
        public int Tons;
        public int WalkingMp;
        public int JumpMp;
        public int HeatSinks;
        public bool HasMasc;
        public string Name;
        public int[] FrontArmor = new int[8];
        public int[] RearArmor = new int[8];
        public int[] Internal = new int[8];
        public List<int> WeaponIds = new List<int>();
        public List<int> WeaponSections = new List<int>();
        public List<int>[] SectionItems = new List<int>[8]; // mounted item ids per head/torso/arm/leg
        public List<int> WeaponGroups = new List<int>();
        public List<int> AmmoForWeapon = new List<int>();
        public List<int> AmmoCrits = new List<int>();
        public int[] SectionFlags = new int[8];
        private int _pilotEquipmentValue;

        /// <summary>
        /// Weapon ids map to table rows by id / 100, so id 1203 reads row 12. Ids beyond the table
        /// are skipped, and the ushort cast keeps only the low 16 bits of the sum.
        /// </summary>
        public ushort PilotCombatValue(IList<WeaponDef> table)
        {
            int exact = _pilotEquipmentValue;
            foreach (int id in WeaponIds)
                if (id / 100 < table.Count) exact += table[id / 100].PilotValue;
            return (ushort)exact;
        }

        static readonly int[] PilotQuality =
        {
            7000, 7050, 7100, 7150, 7200, 7250, 7300, 7350, 7400, 7450, 7500, 7550, 7600, 7650, 7700,
            7750, 7800, 7850, 7900, 8000, 8500, 9000, 9500
        };
        static readonly int[] PilotMultipliers =
        {
            1, 1, -60, -60, -50, 1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 0, 2, 3, 2, 1, 1, 0, 0
        };

        /// <summary>
        /// Starts from the int at offset 0. In each section, every counted item adds the truncated
        /// sum of the block's first two floats. Its id lands in the highest PilotQuality threshold
        /// it exceeds. Each bucket except the last two adds its count times the multiplier's
        /// magnitude when negative, or times the offset-0 int otherwise.
        /// </summary>
        static int PilotEquipmentValue(byte[] d)
        {
            int mode = BitConverter.ToInt32(d, 0);
            int exact = mode, special = 0, external = 0;
            int[] counts = new int[PilotQuality.Length];
            for (int s = 0; s < 8; s++)
            {
                int o = 24 + s * 40;
                // Tallies restart per section; only exact carries across sections.
                special = 0; external = 0; Array.Clear(counts, 0, counts.Length);
                int n = BitConverter.ToInt16(d, o + 36);
                for (int i = 0; i < n; i++)
                {
                    external += (int)((double)BitConverter.ToSingle(d, o) + BitConverter.ToSingle(d, o + 4));
                    int id = BitConverter.ToUInt16(d, o + 12 + i * 2);
                    // Searching from the top bucket down puts an id in the highest threshold it
                    // exceeds; ids of 7000 or less aren't counted.
                    for (int it = PilotQuality.Length - 1; it >= 0; it--)
                        if (id > PilotQuality[it]) { counts[it]++; special++; break; }
                }
                for (int it = PilotQuality.Length - 3; it >= 0; it--)
                    exact += counts[it] * (PilotMultipliers[it] < 0 ? -PilotMultipliers[it] : PilotMultipliers[it] * mode);
                // Each counted item adds 1, or 2 when the section has an id above 9000, plus the
                // truncated third float of the block.
                exact += special * (counts[21] != 0 ? 2 : 1) + external + (int)BitConverter.ToSingle(d, o + 8);
            }
            return exact;
        }

        /// <summary>
        /// Weapons are capped at 14 and each section's item count is clamped to 0–12; the ammo
        /// count is used as read.
        /// </summary>
        public static MekLoadout Decode(byte[] d)
        {
            var m = new MekLoadout
            {
                Tons = BitConverter.ToInt32(d, 0),
                WalkingMp = BitConverter.ToInt32(d, 4),
                JumpMp = BitConverter.ToInt32(d, 8),
                HeatSinks = BitConverter.ToInt32(d, 12),
            };
            m._pilotEquipmentValue = PilotEquipmentValue(d);
            int weapons = Math.Min(BitConverter.ToInt32(d, 16), 14);
            int ammo = BitConverter.ToInt32(d, 20);
            var sections = new List<int>[8];
            for (int s = 0; s < 8; s++)
            {
                int o = 24 + s * 40;
                m.FrontArmor[s] = (int)BitConverter.ToUInt32(d, o);
                m.RearArmor[s] = (int)BitConverter.ToUInt32(d, o + 4);
                m.Internal[s] = (int)BitConverter.ToUInt32(d, o + 8);
                sections[s] = new List<int>();
                for (int i = 0; i < 12; i++)
                {
                    int item = BitConverter.ToUInt16(d, o + 12 + i * 2);
                    sections[s].Add(item);
                    // Any of the 12 slots, even past the counted items, holding an id from 7000 to
                    // 7049 sets HasMasc.
                    if (item >= 7000 && item < 7050) m.HasMasc = true;
                }
                int count = Math.Clamp((int)BitConverter.ToInt16(d, o + 36), 0, 12);
                m.SectionFlags[s] = BitConverter.ToUInt16(d, o + 38);
                // The raw slot lists are kept separately, so weapon-to-section lookup still sees
                // all 12 slots.
                m.SectionItems[s] = sections[s].GetRange(0, count);
            }
            for (int i = 0; i < weapons; i++)
            {
                int id = BitConverter.ToUInt16(d, 344 + i * 8);
                m.WeaponIds.Add(id);
                // A weapon's section is the first section whose slots contain its id, or -1 when
                // none does.
                m.WeaponSections.Add(Array.FindIndex(sections, s => s.Contains(id)));
                // Bits 8–11 of the second dword give the group, and values above 4 become 0:
                // 0x0300 yields 3, 0x0700 yields 0.
                int group = (int)(BitConverter.ToUInt32(d, 344 + i * 8 + 4) & 0xf00) >> 8;
                m.WeaponGroups.Add(group > 4 ? 0 : group);
            }
            // Ammo entries follow the weapons actually read, so with 3 weapons they start at 344 +
            // 24 = 368.
            int af = 344 + weapons * 8;
            for (int i = 0; i < ammo; i++)
            {
                m.AmmoCrits.Add((int)BitConverter.ToUInt32(d, af + i * 8));
                m.AmmoForWeapon.Add((int)BitConverter.ToUInt32(d, af + i * 8 + 4));
            }
            int pilot = af + ammo * 8;
            // The name starts right after the ammo entries and is trimmed of surrounding
            // whitespace.
            m.Name = BwdChunks.ReadString(d, pilot, Math.Min(30, d.Length - pilot)).Trim();
            return m;
        }

        public static readonly string[] SectionNames =
        {
            "Head", "Right torso", "Center torso", "Left torso", "Right arm", "Left arm", "Right leg", "Left leg"
        };
    }
}
