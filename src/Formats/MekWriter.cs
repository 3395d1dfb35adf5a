using System;
using System.Collections.Generic;

namespace MW2.Formats
{
    /// <summary>
    /// Writes the player `mek` record from the loadout and the current item state: armor, internals,
    /// remaining items, working weapons and ammo remainders.
    /// </summary>
    public static class MekWriter
    {
        /// <summary>Everything the sim knows about one unit. MekBytes is the original record the writer
        /// reads slot layout and the trailing name from.</summary>
        public sealed class Unit
        {
            public MekLoadout Mek;
            public byte[] MekBytes;
            public int ArmorFactor;          // NN_ARMOR
            public int[] Front, Rear, Internal;
            public List<int>[] Items;        // per section: crit registry ids, in recorded order
            public Dictionary<int, int> WorkingWeapons; // registry id → state
            public AmmoStore Ammo;
            public int[] SectionFlags;       // overrides the recorded section flags
            public int JumpMp;
            public float GravityFactor = 1f;
        }

        public static byte[] Write(Unit u)
        {
            var mek = u.Mek;
            var og = u.MekBytes;
            // Offset 16 holds the weapon slot count, capped at 14; offset 20 holds the item count.
            // Both locate the name tail.
            var slots = Math.Min(BitConverter.ToInt32(og, 16), 14);
            var items = BitConverter.ToInt32(og, 20);

            // Per-section arrays of the current items, at most twelve each.
            var fresh = new int[8][]; var cc = new int[8];
            for (var s = 0; s < 8; s++)
            {
                fresh[s] = new int[12];
                var src = u.Items != null && s < u.Items.Length && u.Items[s] != null ? u.Items[s] : new List<int>();
                // Items beyond twelve per section are dropped.
                for (var k = 0; k < src.Count && k < 12; k++) { fresh[s][k] = src[k]; }
                cc[s] = Math.Min(src.Count, 12);
            }

            // An empty ammo bin's crit is removed from the sections, shifting the later slots down.
            if (u.Ammo != null)
            {
                // Only the first 25 bins are checked, and bins with any ammo are kept.
                for (var i = 0; i < u.Ammo.Bins.Count && i < 0x19; i++)
                {
                    var b = u.Ammo.Bins[i];
                    if (b.Count >= 1) { continue; }
                    for (var s = 0; s < 8; s++)
                    {
                        for (var x = 0; x < 12; x++)
                        {
                            if (fresh[s][x] != b.CritId) { continue; }
                            // Later entries shift down one place and the twelfth is zeroed.
                            var y = x; for (; y < 11; y++) { fresh[s][y] = fresh[s][y + 1]; }
                            fresh[s][y] = 0;
                        }
                    }
                }
            }

            // 8 sections × 40: armor aa,ab; internal ac; 12 working slot words; af; flags.
            var sec = new byte[320];
            for (var s = 0; s < 8; s++)
            {
                // Recorded sections start at 0x18, 40 bytes each, in the same layout as the
                // output: slot words at +12, af at +36, flags at +38.
                var so = 0x18 + s * 40;
                var to = s * 40;
                var og32 = new int[12];
                for (var x = 0; x < 12; x++) { og32[x] = BitConverter.ToUInt16(og, so + 12 + x * 2); }
                int af = BitConverter.ToInt16(og, so + 36);

                int aa = 0, ab = 0, ac = 0;
                var fs = new int[12];
                // Destroyed sections keep zero armor, internals and slots.
                int flags = (u.SectionFlags != null && s < u.SectionFlags.Length ? u.SectionFlags[s] : BitConverter.ToUInt16(og, so + 38)) & 0x0FFF;
                // Flags keep their low 12 bits and always get 0x0800.
                flags |= 0x0800;
                // Zero or negative internals leave the section zeroed. Armor is divided by the
                // factor and truncated; for example, 45 / 4 gives 11.
                if (u.Internal[s] > 0)
                {
                    ac = u.Internal[s];
                    aa = (int)(u.Front[s] / (float)u.ArmorFactor);
                    ab = (int)(u.Rear[s] / (float)u.ArmorFactor);

                    for (var k = 0; k < 12 && k < cc[s]; k++)
                    {
                        var draw = fresh[s][k];
                        for (var x = 0; x < 12; x++)
                        {
                            // An item is written only where it matches a recorded entry, each
                            // recorded entry is used once, and items keep their recorded slots.
                            if (draw != og32[x] || fs[x] != 0) { continue; }
                            fs[x] = draw;                        // kept at its recorded slot
                            og32[x] = 0;                         // recorded entry spent
                            break;                               // first free recorded entry
                        }
                    }
                }
                Put32(sec, to, aa); Put32(sec, to + 4, ab); Put32(sec, to + 8, ac);
                for (var x = 0; x < 12; x++) { Put16(sec, to + 12 + x * 2, fs[x]); }
                Put16(sec, to + 36, af);
                Put16(sec, to + 38, flags);
            }
            var grouped = new List<(int, int)>();            // (registry id, flags|group)
            for (var n = 0; n < slots; n++)
            {
                // Weapon entries start at 0x158, 8 bytes each; the low 16 bits are the registry id
                // looked up in WorkingWeapons.
                var id = BitConverter.ToInt32(og, 0x158 + n * 8);
                var reg = id & 0xFFFF;
                if (u.WorkingWeapons == null || !u.WorkingWeapons.TryGetValue(reg, out var uses)) { continue; }

                // Group: the last recorded section holding the weapon, with sections 6 and 7 mapped to 1 and 3.
                var grp = 0;
                for (var s = 0; s < 8; s++)
                {
                    for (var x = 0; x < 12; x++)
                    {
                        if (BitConverter.ToUInt16(og, 0x18 + s * 40 + 12 + x * 2) != reg) { continue; }
                        grp = s == 7 ? 3 : s == 6 ? 1 : s;
                    }
                }
                // The word holds the group in the low byte and the state's low 4 bits at bits
                // 8–11; group 3 with state 2 gives 0x203.
                grouped.Add((id, grp | (uses & 15) << 8));
            }

            var bins = u.Ammo != null ? u.Ammo.Remaining() : new List<(int, int)>();

            // The recorded tail follows both the weapon and item tables, 8 bytes per entry.
            var tailOff = 0x158 + slots * 8 + items * 8;
            // 50 bytes are reserved for the name tail.
            var outB = new byte[0x158 + grouped.Count * 8 + bins.Count * 8 + 50];
            var walk = (float)(mek.WalkingMp * 105.49);
            walk /= u.GravityFactor;
            Put32(outB, 0x00, mek.Tons);
            // Walking MP is divided by the gravity factor and truncated; 5 MP at 1.25 gives 4.
            Put32(outB, 0x04, (int)(walk / 105.49));
            Put32(outB, 0x08, u.JumpMp);
            Put32(outB, 0x0C, mek.HeatSinks);
            Put32(outB, 0x10, grouped.Count);
            Put32(outB, 0x14, bins.Count);
            Buffer.BlockCopy(sec, 0, outB, 0x18, 320);

            var slot = 0x158;                                // registry id then word
            foreach (var (id, flags) in grouped) { Put32(outB, slot, id); Put32(outB, slot + 4, flags); slot += 8; }
            // The ammo id is cut to a signed 16-bit value, then sign-extended.
            foreach (var (id, rem) in bins) { Put32(outB, slot, (short)id); Put32(outB, slot + 4, rem); slot += 8; }

            // Fixed tail: the name up to its terminator, then 20 bytes copied verbatim from offset 30.
            var nl = 0; while (nl < 30 && tailOff + nl < og.Length && og[tailOff + nl] != 0) { nl++; }
            Buffer.BlockCopy(og, tailOff, outB, slot, nl);
            // The 20 bytes are copied only when the record holds the full 50-byte tail.
            if (tailOff + 0x32 <= og.Length)
            {
                Buffer.BlockCopy(og, tailOff + 0x1E, outB, slot + 0x1E, 20);
            }
            return outB;
        }

        /// <summary>
        /// Little-endian writes.
        /// </summary>
        private static void Put32(byte[] d, int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); d[o + 2] = (byte)(v >> 16); d[o + 3] = (byte)(v >> 24); }
        private static void Put16(byte[] d, int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); }
    }
}
