/*
 * Holds one fixed 214-byte combat record of two-byte counters at named offsets, plus a one-byte
 * outcome at offset 29. Callers bump a counter by its offset, or by side through BySide, which
 * maps side 0, 1 and 2 to the friendly, enemy and neutral offset passed in.
 */
using System;
namespace MW2.Formats
{
    public sealed class CombatCareer
    {
        public const int Size = 214;
        public const int ShellSize = 80;
        public const int EnemyMechKills = 7, NeutralMechKills = 9, FriendlyMechKills = 11;
        public const int EnemyBldgKills = 13, NeutralBldgKills = 15, FriendlyBldgKills = 17;
        public const int ShotsFired = 19, ShotsHitEnemy = 21, ShotsHitNeutral = 23, ShotsHitFriendly = 25;
        public const int HitsTaken = 27, Outcome = 29;
        public const int StarEnemyMechKills = 30, StarNeutralMechKills = 32, StarFriendlyMechKills = 34;
        public const int StarEnemyBldgKills = 36, StarNeutralBldgKills = 38, StarFriendlyBldgKills = 40;
        public const int StarShotsFired = 42, StarMembersKilled = 52, StarMembersEjected = 54;
        public const int TotalFriendlyMechs = 56, TotalNeutralMechs = 58, TotalEnemyMechs = 60;
        public const int TotalFriendlyBldgs = 62, TotalNeutralBldgs = 64, TotalEnemyBldgs = 66;
        public const int EnemyOtherKills = 68, NeutralOtherKills = 70, FriendlyOtherKills = 72;
        public const int StarEnemyOtherKills = 74, StarNeutralOtherKills = 76, StarFriendlyOtherKills = 78;
        public const int GamepieceCount = 80;

        /// <summary>
        /// Add and Set16 write each counter low byte first, and the indexer reads it back with
        /// BitConverter.ToUInt16.
        /// </summary>
        public readonly byte[] Data = new byte[Size];
        /// <summary>
        /// A new record starts with outcome 1 and every other byte at zero.
        /// </summary>
        public CombatCareer() { Data[Outcome] = 1; }

        public int this[int offset]
        {
            // The outcome is a single byte directly before the counter at 30, so reading it as 16
            // bits would mix in that counter's low byte.
            get { return offset == Outcome ? Data[offset] : BitConverter.ToUInt16(Data, offset); }
        }

        public void Add(int offset)
        {
            // The byte casts keep only 16 bits, so 65535 plus one wraps to 0; 255 plus one becomes
            // bytes 0 and 1.
            int value = BitConverter.ToUInt16(Data, offset) + 1;
            Data[offset] = (byte)value;
            Data[offset + 1] = (byte)(value >> 8);
        }

        public void Set16(int offset, int value)
        {
            Data[offset] = (byte)value;
            Data[offset + 1] = (byte)(value >> 8);
        }

        public static int BySide(int side, int friendly, int enemy, int neutral)
        {
            // The parameter order is friendly, enemy, neutral, which differs from the order the
            // constants are declared in. Any side other than 0 to 2 gives -1, and AddBySide then
            // skips the update.
            switch (side)
            {
                case 0: return friendly;
                case 1: return enemy;
                case 2: return neutral;
                default: return -1;
            }
        }

        public void AddBySide(int side, int friendly, int enemy, int neutral)
        {
            int offset = BySide(side, friendly, enemy, neutral);
            if (offset >= 0) Add(offset);
        }
    }
}
