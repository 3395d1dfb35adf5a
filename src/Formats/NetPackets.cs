/*
 * Builds and reads the byte layouts of the multiplayer packets. Each encoder allocates an array of
 * the packet's size, writes the two-character tag into bytes 0 and 1, and writes the body at fixed
 * offsets; the decoders read the same offsets back. Shorts and ints are written low byte first by
 * hand, while floats and the state and snapshot decoders go through BitConverter. Fixed and
 * FromFixed convert between floats and 16.16 fixed point, ComposeFlags packs the status word that
 * EncodeState sends, and Scores turns a kill table into totals. Chat is the one packet whose
 * length follows its content.
 */
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// The wire format of the multiplayer data packets. Every packet is a two letter
    /// tag and then its body; all but chat have a fixed size.
    /// </summary>
    public static class NetPackets
    {
        /// <summary>
        /// Tag 2 + index 1 + target, attacker and flags at 2 each + 19 floats and 14 ints at 4 each
        /// = 141.
        /// </summary>
        public const int StateSize = 141;        // DA
        public const int WeaponsSize = 5;        // WE
        /// <summary>
        /// Tag plus eight shorts, one per player slot.
        /// </summary>
        public const int KillsSize = 18;         // KI
        /// <summary>
        /// Tag plus six four-byte fixed point values.
        /// </summary>
        public const int CollisionSize = 26;     // CO
        /// <summary>
        /// Tag 2 + sequence 4 + 33 bytes, which leaves room for the 32 bytes that 254 one-bit slots
        /// fill.
        /// </summary>
        public const int SnapshotSize = 39;      // SN
        public const int TagSize = 2;
        public const int ScenerySlots = 254;

        // Fixed point, 16 fraction bits.
        public static int Fixed(float value) { return (int)(value * 65536.0 + 0.5); }
        /// <summary>
        /// Example: Fixed(1.5f) is 1.5 × 65536 + 0.5 = 98304.5, truncated to 98304, and
        /// FromFixed(98304) gives 1.5f back.
        /// </summary>
        public static float FromFixed(int value) { return value / 65536.0f; }

        // The bit layout of a flags word: the state in the low four bits, control 30 at
        // bit 4, the five control 1d bits above it while the timer runs in state 2, the
        // target mark at bit 10, flag 80 at bit 11 and the E42 flags from bit 12.
        public static ushort ComposeFlags(int state, bool control30, bool[] control1d,
            bool targetMarked, bool flag80, int flagsE42, int timerDf4)
        {
            // Example: state 2, control30 set, timer running and control1d {true, false, true,
            // false, false} give 2 | 16 | 32 | 128 = 178.
            int value = state & 0xF;
            if (targetMarked) value |= 1 << 10;
            if (flag80) value |= 1 << 11;
            if (control30) value |= 1 << 4;
            // The mask keeps only bits 12 to 15, so only the low four bits of flagsE42 survive.
            value |= (flagsE42 << 12) & 0xFFFF;
            // control1d is read only here, so it needs five entries only when the timer runs in
            // state 2; otherwise bits 5 to 9 stay clear.
            if (timerDf4 > 0 && state == 2)
                for (int i = 0; i < 5; i++)
                    if (control1d[i]) value |= 1 << (5 + i);
            return (ushort)value;
        }

        /// <summary>
        /// Layout: tag 0-1, index 2, target 3, attacker 5, flags 7, rear 9-20, front 21-52,
        /// internal 53-84, then fourteen ints from 85 to 140.
        /// </summary>
        public static byte[] EncodeState(UnitState s)
        {
            byte[] b = new byte[StateSize];
            Tag(b, "DA");
            b[2] = s.Index;
            PutShort(b, 3, s.Target);
            PutShort(b, 5, s.Attacker);
            PutShort(b, 7, (short)s.Flags);
            // The rear values go in reverse order: Rear[2] at 9, Rear[1] at 13 and Rear[0] at 17.
            // DecodeState undoes this same order.
            PutFloat(b, 17, s.Rear[0]);
            PutFloat(b, 13, s.Rear[1]);
            PutFloat(b, 9, s.Rear[2]);
            // Front and Internal both have eight entries, so one loop fills them from their two
            // base offsets.
            for (int i = 0; i < 8; i++)
            {
                PutFloat(b, 21 + i * 4, s.Front[i]);
                PutFloat(b, 53 + i * 4, s.Internal[i]);
            }
            PutInt(b, 85, s.Time);
            PutInt(b, 89, s.X);
            PutInt(b, 93, s.Y);
            PutInt(b, 97, s.Z);
            PutInt(b, 101, s.RotX);
            PutInt(b, 105, s.RotY);
            PutInt(b, 109, s.RotZ);
            PutInt(b, 113, s.OriginHeight);
            PutInt(b, 117, s.GroundHeight);
            PutInt(b, 121, s.Torso);
            PutInt(b, 125, s.TorsoPitch);
            PutInt(b, 129, s.Pitch);
            PutInt(b, 133, s.Throttle);
            PutInt(b, 137, s.Turn);
            return b;
        }

        /// <summary>
        /// Expects at least StateSize bytes in the order EncodeState writes them; the tag is not
        /// checked.
        /// </summary>
        public static UnitState DecodeState(byte[] b)
        {
            UnitState s = new UnitState
            {
                Index = b[2],
                Target = System.BitConverter.ToInt16(b, 3),
                Attacker = System.BitConverter.ToInt16(b, 5),
                Flags = System.BitConverter.ToUInt16(b, 7),
                Time = System.BitConverter.ToInt32(b, 85),
                X = System.BitConverter.ToInt32(b, 89),
                Y = System.BitConverter.ToInt32(b, 93),
                Z = System.BitConverter.ToInt32(b, 97),
                RotX = System.BitConverter.ToInt32(b, 101),
                RotY = System.BitConverter.ToInt32(b, 105),
                RotZ = System.BitConverter.ToInt32(b, 109),
                OriginHeight = System.BitConverter.ToInt32(b, 113),
                GroundHeight = System.BitConverter.ToInt32(b, 117),
                Torso = System.BitConverter.ToInt32(b, 121),
                TorsoPitch = System.BitConverter.ToInt32(b, 125),
                Pitch = System.BitConverter.ToInt32(b, 129),
                Throttle = System.BitConverter.ToInt32(b, 133),
                Turn = System.BitConverter.ToInt32(b, 137),
            };
            s.Rear[0] = System.BitConverter.ToSingle(b, 17);
            s.Rear[1] = System.BitConverter.ToSingle(b, 13);
            s.Rear[2] = System.BitConverter.ToSingle(b, 9);
            for (int i = 0; i < 8; i++)
            {
                s.Front[i] = System.BitConverter.ToSingle(b, 21 + i * 4);
                s.Internal[i] = System.BitConverter.ToSingle(b, 53 + i * 4);
            }
            return s;
        }

        public static byte[] EncodeWeapons(byte index, ushort mask)
        {
            byte[] b = new byte[WeaponsSize];
            Tag(b, "WE");
            b[2] = index;
            // The cast keeps all 16 bits of the mask, and PutShort writes them low byte first.
            PutShort(b, 3, (short)mask);
            return b;
        }

        public static byte[] EncodeKills(short[] killedBy, int players)
        {
            byte[] b = new byte[KillsSize];
            Tag(b, "KI");
            // Slots past the player count, or past eight, stay zero, so killedBy needs one entry
            // per counted player.
            for (int i = 0; i < 8 && i < players; i++) PutShort(b, 2 + i * 2, killedBy[i]);
            return b;
        }

        // The sender's position, negated, and its velocity, both in fixed point.
        public static byte[] EncodeCollision(float x, float y, float z,
            float vx, float vy, float vz)
        {
            byte[] b = new byte[CollisionSize];
            Tag(b, "CO");
            // Positions are negated before conversion but velocities are not. The six values fill
            // offsets 2 to 25.
            PutInt(b, 2, Fixed(-x));
            PutInt(b, 6, Fixed(-y));
            PutInt(b, 10, Fixed(-z));
            PutInt(b, 14, Fixed(vx));
            PutInt(b, 18, Fixed(vy));
            PutInt(b, 22, Fixed(vz));
            return b;
        }

        /// <summary>
        /// Packs one bit per scenery slot, eight slots to a byte from offset 6, with the first slot
        /// of each byte in bit 7; destroyed needs all 254 entries.
        /// </summary>
        public static byte[] EncodeSnapshot(int sequence, bool[] destroyed)
        {
            byte[] b = new byte[SnapshotSize];
            Tag(b, "SN");
            PutInt(b, 2, sequence);
            int slot = 0, bit = 0, column = 0;
            for (int i = 0; i < ScenerySlots; i++)
            {
                // Each slot enters at the low bit, so after eight shifts the first slot of the
                // group has moved up to bit 7.
                bit = (bit << 1) & 0xFF;
                if (destroyed[i]) bit |= 1;
                if (++slot == 8) { slot = 0; b[6 + column++] = (byte)bit; bit = 0; }
            }
            // 254 = 31 × 8 + 6, so the last six slots land in byte 37, shifted left two to line up
            // with bit 7 like the full bytes; byte 38 stays zero.
            if (slot != 0) b[6 + column] = (byte)(bit << (8 - slot));
            return b;
        }

        public static bool[] DecodeSnapshot(byte[] b, out int sequence)
        {
            // Needs at least six bytes for the sequence; the tag is not checked.
            sequence = System.BitConverter.ToInt32(b, 2);
            bool[] destroyed = new bool[ScenerySlots];
            for (int i = 0; i < ScenerySlots; i++)
            {
                int column = 6 + i / 8;
                // 0x80 >> (i % 8) reads bit 7 first, matching the encoder. A buffer too short for
                // a column leaves those slots false.
                if (column < b.Length) destroyed[i] = (b[column] & (0x80 >> (i % 8))) != 0;
            }
            return destroyed;
        }

        // A packet that is nothing but its tag.
        public static byte[] EncodeTag(string tag) { byte[] b = new byte[TagSize]; Tag(b, tag); return b; }

        public const int MaxChat = 80;

        // The sender's own words, its size being how long they are.
        public static byte[] EncodeChat(string text)
        {
            // A null text, or one of 80 or more characters, gives null instead of a packet, so at
            // most 79 characters go out.
            if (text == null || text.Length >= MaxChat) return null;
            // The byte after the text is left zero as a terminator, so "hello" makes 2 + 5 + 1 = 8
            // bytes.
            byte[] b = new byte[text.Length + 3];
            Tag(b, "CH");
            System.Text.Encoding.ASCII.GetBytes(text, 0, text.Length, b, 2);
            return b;
        }

        // The size of the packet is the only length the receiver is given.
        public static string DecodeChat(byte[] b, int size)
        {
            int start = 2, end = 2;
            // The scan stops at the first zero, at size, or at byte 81, whichever comes first, so
            // at most 79 characters come back. For the 8-byte "hello" packet it stops at the zero
            // in byte 7.
            for (int n = System.Math.Min(size, 2 + MaxChat - 1); end < n && b[end] != 0; end++) { }
            return System.Text.Encoding.ASCII.GetString(b, start, end - start);
        }

        // Who beat who, and what that makes the score. A kill against your own team
        // counts against you.
        public static void Scores(short[,] killedBy, int[] teams, int players, short[] scores)
        {
            // All eight slots are cleared even when fewer play, so scores needs eight entries.
            for (int i = 0; i < 8; i++) scores[i] = 0;
            for (int victim = 0; victim < 8 && victim < players; victim++)
                for (int killer = 0; killer < 8 && killer < players; killer++)
                {
                    // Entry [k, v] is added to k's score, or subtracted when k and v share a team,
                    // which includes k == v. Example: teams 0 and 1 with [0,1] = 3 and [1,0] = 1
                    // give 3 and 1; with both players on team 0 they give -3 and -1.
                    if (teams[victim] == teams[killer]) scores[killer] -= killedBy[killer, victim];
                    else scores[killer] += killedBy[killer, victim];
                }
        }

        /// <summary>
        /// Only the low byte of each of the first two characters is stored.
        /// </summary>
        static void Tag(byte[] b, string tag) { b[0] = (byte)tag[0]; b[1] = (byte)tag[1]; }
        static void PutShort(byte[] b, int at, short v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
        static void PutInt(byte[] b, int at, int v)
        {
            b[at] = (byte)v; b[at + 1] = (byte)(v >> 8);
            b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
        }
        /// <summary>
        /// BitConverter gives the machine's byte order, the same order the decoders read with.
        /// </summary>
        static void PutFloat(byte[] b, int at, float v) { System.Buffer.BlockCopy(System.BitConverter.GetBytes(v), 0, b, at, 4); }

        /// <summary>Everything one player sends about its own machine.</summary>
        public sealed class UnitState
        {
            public byte Index;
            public short Target;
            public short Attacker;
            public ushort Flags;
            /// <summary>
            /// The lengths 8, 3 and 8 are what the DA offsets assume.
            /// </summary>
            public readonly float[] Front = new float[8];
            public readonly float[] Rear = new float[3];
            public readonly float[] Internal = new float[8];
            public int Time, X, Y, Z, RotX, RotY, RotZ;
            public int OriginHeight, GroundHeight, Torso, TorsoPitch, Pitch;
            public int Throttle, Turn;
        }
    }
}
