/*
 * Reads a fixed table of 66 weapon records out of a DLL image, mapping each record's virtual
 * address to a file offset and turning its fields into WeaponDef objects. The first two dwords
 * also classify the record's behavior. Get hands loading to TableStore.Extract under the name
 * "weapons", with a factory that wraps the list in the serializable WeaponTableFile. Load reads
 * the file itself on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// The 66 weapon records from MERCSW.DLL, at its table VA 0x1009a038.
    /// The first two dwords of a record are code hooks that identify the weapon's behavior.
    /// </summary>
    public static class WeaponTable
    {
        private const uint TableVa = 0x1009a038; // 104-byte records, in weapon-id order
        private const int RecordSize = 104;
        public const int TypeCount = 66;
        // Hook pairs that identify AMS records and ordinary projectile records.
        private const uint AmsReadyHook = 0x1000cc95;
        private const uint AmsFireHook = 0x1000ce3f;
        private const uint ProjectileFireHook = 0x1006c554;

        public const string TableName = "weapons";

        public static List<WeaponDef> Get(string gameFolder, TableStore store = null)
        {
            // A null store falls back to TableStore.Default.
            if (store == null) store = TableStore.Default;
            return store.Extract(TableName, () => new WeaponTableFile(
                Load(Path.Combine(gameFolder, "mercsw.dll")))).Weapons;
        }

        public static List<WeaponDef> Load(string dllPath)
        {
            var d = File.ReadAllBytes(dllPath);
            var list = new List<WeaponDef>();
            for (int t = 0; t < TypeCount; t++)
            {
                // Record t starts t × 104 bytes past the table address, so record 2 is 208 bytes
                // in.
                int off = PeImage.FileOffset(d, TableVa + (uint)(t * RecordSize));
                // The name occupies record bytes 96–103 and ends at the first zero byte or the
                // record's end, so it has at most 8 characters.
                int end = off + 96;
                while (end < off + RecordSize && d[end] != 0) end++;
                // Both range fields are scaled by 0.01, so a stored 45000 becomes 450 m.
                // PilotValue comes from a separate array of 16-bit values indexed by type.
                list.Add(new WeaponDef
                {
                    Type = t,
                    PilotValue = BitConverter.ToUInt16(d, PeImage.FileOffset(d, 0x10098758 + (uint)(t * 2))),
                    Name = Encoding.ASCII.GetString(d, off + 96, end - (off + 96)),
                    Flags = BitConverter.ToInt32(d, off + 8),
                    Auto = BitConverter.ToInt32(d, off + 32) != 0,
                    Burst = BitConverter.ToInt32(d, off + 44),
                    ShotsPerTon = BitConverter.ToInt32(d, off + 48),
                    Sound = BitConverter.ToInt32(d, off + 52),
                    Speed = BitConverter.ToSingle(d, off + 60),
                    Damage = BitConverter.ToSingle(d, off + 64),
                    Heat = BitConverter.ToSingle(d, off + 68),
                    RangeMeters = BitConverter.ToSingle(d, off + 80) * 0.01f,
                    MinRangeMeters = BitConverter.ToSingle(d, off + 76) * 0.01f,
                    LockOn = BitConverter.ToInt32(d, off + 40) != 0,
                    RecycleTicks = BitConverter.ToInt32(d, off + 84),
                    IntervalTicks = BitConverter.ToInt32(d, off + 88),
                    ProjectileType = BitConverter.ToInt32(d, off + 16),
                    ImpactEffect = BitConverter.ToInt32(d, off + 20),
                    FireEffect1 = BitConverter.ToInt32(d, off + 24),
                    FireEffect2 = BitConverter.ToInt32(d, off + 28),
                    Gravity = BitConverter.ToSingle(d, off + 56),
                    HeatToTarget = BitConverter.ToSingle(d, off + 72),
                    LifetimeTicks = BitConverter.ToInt32(d, off + 92),
                    ReadyHook = BitConverter.ToUInt32(d, off),
                    FireHook = BitConverter.ToUInt32(d, off + 4),
                    Behavior = BehaviorOf(BitConverter.ToUInt32(d, off),
                                          BitConverter.ToUInt32(d, off + 4)),
                });
            }
            return list;
        }

        /// <summary>
        /// Only an exact hook pair matches. Any other pair returns "unknown:" followed by both
        /// hooks as eight hex digits.
        /// </summary>
        private static string BehaviorOf(uint readyHook, uint fireHook)
        {
            if (readyHook == AmsReadyHook && fireHook == AmsFireHook) return "ams";
            if (readyHook == 0 && fireHook == ProjectileFireHook) return "projectile";
            return "unknown:" + readyHook.ToString("x8") + ":" + fireHook.ToString("x8");
        }
    }

    /// <summary>
    /// Serializable holder for the weapon list; the parameterless constructor leaves the list
    /// empty.
    /// </summary>
    [Serializable]
    public sealed class WeaponTableFile
    {
        public List<WeaponDef> Weapons = new List<WeaponDef>();

        public WeaponTableFile() { }
        public WeaponTableFile(List<WeaponDef> weapons) { Weapons = weapons; }
    }
}
