using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{

    /// <summary>One slot of an Instant Action roster: the chassis index, the
    /// mech name (16 bytes), the pilot (22 bytes) and a third line (22 bytes).</summary>
    [Serializable] public sealed class IaRosterSlot { public int Chassis; public string Mek, Pilot, Third; }
    /// <summary>An Instant Action roster as a 276-byte block: five int32
    /// header values, then four 64-byte slots.</summary>
    [Serializable] public sealed class IaRoster
    {
        public int Message, Slot, Slots, InUse, Tons;
        public List<IaRosterSlot> Entries = new List<IaRosterSlot>();
        /// <summary>
        /// 276 bytes is a 20-byte header of five int32 values plus four 64-byte slots (20 + 4 ×
        /// 64).
        /// </summary>
        public const int Size = 276, SlotCount = 4;
        public byte[] ToBytes()
        {
            var b = new byte[Size];
            void I(int o, int v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, o, 4); }
            void S(int o, int max, string s)
            { var x = Encoding.ASCII.GetBytes(s ?? ""); Buffer.BlockCopy(x, 0, b, o, Math.Min(x.Length, max)); }
            I(0, Message); I(4, Slot); I(8, Slots); I(12, InUse); I(16, Tons);
            // Entries past the fourth are ignored, and missing slots stay all zero.
            for (int i = 0; i < SlotCount && i < Entries.Count; i++)
            {
                // A slot holds the chassis int32 at +0, the mech name at +4 (16 bytes), the pilot
                // at +20 (22 bytes) and the third line at +42 (22 bytes), 64 bytes in all.
                int o = 20 + i * 64;
                I(o, Entries[i].Chassis); S(o + 4, 16, Entries[i].Mek);
                S(o + 20, 22, Entries[i].Pilot); S(o + 42, 22, Entries[i].Third);
            }
            return b;
        }
        public static IaRoster FromBytes(byte[] b, int o)
        {
            int I(int at) { return BitConverter.ToInt32(b, o + at); }
            string S(int at, int max)
            { int e = o + at; while (e < o + at + max && b[e] != 0) e++; return Encoding.ASCII.GetString(b, o + at, e - o - at); }
            var r = new IaRoster { Message = I(0), Slot = I(4), Slots = I(8), InUse = I(12), Tons = I(16) };
            // Exactly four slots are always read; an unused slot yields empty strings.
            for (int i = 0; i < SlotCount; i++)
            {
                int o2 = 20 + i * 64;
                r.Entries.Add(new IaRosterSlot { Chassis = I(o2), Mek = S(o2 + 4, 16), Pilot = S(o2 + 20, 22), Third = S(o2 + 42, 22) });
            }
            return r;
        }
    }

    /// <summary>One row of five int16 skill values.</summary>
    [Serializable] public sealed class IaSkillRow { public int[] Values = new int[5]; }
    /// <summary>One Instant Action world: its name, owner and naming prefix.</summary>
    [Serializable] public sealed class IaPlanet { public string Name; public int Owner, Prefix; }
    /// <summary>Instant Action's tables from MW2SHELL.DLL: the chassis of the
    /// six points, the friendly and enemy rosters, the nine skill rows, the
    /// 15 worlds and the base row.</summary>
    [Serializable]
    public sealed class ShellInstantActionTables
    {
        public const string TableName = "shell-instant-action";
        public const int Points = 6, SkillRows = 9, PlanetCount = 15;
        public int[] PointChassis = new int[Points];
        /// <summary>The friendly roster, then the enemy roster.</summary>
        public List<IaRoster> Rosters = new List<IaRoster>();
        /// <summary>Nine rows of five int16 values.</summary>
        public List<IaSkillRow> Skills = new List<IaSkillRow>();
        /// <summary>15 x 12 bytes: name pointer, owner, naming prefix.</summary>
        public List<IaPlanet> Planets = new List<IaPlanet>();
        /// <summary>The int32 at BaseRowVa.</summary>
        public int BaseRow;
        public int Format = CurrentFormat;
        public const int CurrentFormat = 1;
        public const uint PointVa = 0x100B78C8, BaseRowVa = 0x100B78C0, FriendRosterVa = 0x100BB5B0;
        public const uint EnemyRosterVa = 0x100BB6C8, SkillVa = 0x100B7850, PlanetVa = 0x100B2888;

        public static ShellInstantActionTables Get(string gameFolder, TableStore store = null)
        {
            store = store ?? TableStore.Default;
            var t = store.Extract(TableName, () => Load(Path.Combine(gameFolder, "MW2SHELL.DLL")));
            if (t.Format != CurrentFormat) throw new InvalidDataException(
                $"{store.PathFor(TableName)} has format {t.Format}, this build reads {CurrentFormat}: " +
                "move it aside (keeping your edits) and run MW2 -> Tables -> Extract missing.");
            return t;
        }

        public static ShellInstantActionTables Load(string shellDll)
        {
            byte[] d = File.ReadAllBytes(shellDll);
            int Off(uint va) { return PeImage.FileOffset(d, va); }
            int I(uint va) { return BitConverter.ToInt32(d, Off(va)); }
            string P(uint va)
            {
                uint q = (uint)I(va);
                if (q == 0 || PeImage.IsZeroFill(d, q)) return "";
                int o = Off(q), e = o;
                while (e < d.Length && d[e] != 0) e++;
                return Encoding.ASCII.GetString(d, o, e - o);
            }
            var t = new ShellInstantActionTables();
            // Point records are 56 bytes apart with the chassis int32 at +40, so point 5's chassis
            // is at PointVa + 320.
            for (uint i = 0; i < Points; i++) t.PointChassis[i] = I(PointVa + i * 56 + 40);
            t.BaseRow = I(BaseRowVa);
            // Rosters[0] is the friendly roster and Rosters[1] the enemy one; callers index them
            // by this order.
            t.Rosters.Add(IaRoster.FromBytes(d, Off(FriendRosterVa)));
            t.Rosters.Add(IaRoster.FromBytes(d, Off(EnemyRosterVa)));
            for (uint r = 0; r < SkillRows; r++)
            {
                var row = new IaSkillRow();
                // Skill rows are 10 bytes, five int16 values each, sign-extended into int. Row 8,
                // value 4 is at SkillVa + 88.
                for (uint i = 0; i < 5; i++) row.Values[i] = BitConverter.ToInt16(d, Off(SkillVa + r * 10 + i * 2));
                t.Skills.Add(row);
            }
            for (uint i = 0; i < PlanetCount; i++)
                t.Planets.Add(new IaPlanet { Name = P(PlanetVa + i * 12), Owner = I(PlanetVa + i * 12 + 4), Prefix = I(PlanetVa + i * 12 + 8) });
            return t;
        }
    }
}
