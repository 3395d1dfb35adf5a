/*
 * Holds the lobby room state, its fixed 63-byte wire form and the rules by which the host changes
 * it. Encode and Decode mirror each other at the offsets listed below. Command builds the 13-byte
 * 'SD' packets that ApplyCommand later reads back; there the sender's player entry is updated, and
 * readiness is cleared on changes unless bit 0 of keep is set. Player is a struct, so every change
 * reads an entry, edits the copy and writes it back into the list. AllReady, AllLaunching and
 * SortForLaunch serve the launch step, and the two ApplyTo overloads copy the room into game
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// The lobby room as it goes over the wire, <see cref="Size"/> bytes:
    ///
    ///     byte   // 2  room flags: 2 team game
    ///     char4  // 3  mission
    ///     byte   // 7  options
    ///     byte   // 8  tonnage
    ///     byte   // 9  temperature: 1 = -50, 2 = 10, 3 = 70, else the mission's own
    ///     byte   // 10 gravity: 0 keeps the mission's own
    ///     byte   // 11 time of day
    ///     byte   // 12-13 logo
    ///     byte   // 14 player count
    ///     (ushort id, ushort flags, ushort mech)[player count, at most 8]   // from 15
    ///
    /// Player flags: 0x80 ready, 0x100 launching, 0x200 team two, 0x400 custom mech.
    /// Mech: variant in the low 7 bits, chassis in the next 6.
    /// </summary>
    public sealed class NetRoom
    {
        /// <summary>
        /// The block is 15 header bytes plus 8 players of 6 bytes each: 15 + 8 * 6 = 63.
        /// </summary>
        public const int Size = 63;
        public const int MaxPlayers = 8;
        public byte RoomFlags;
        public string Mission = "";
        public byte Options;
        public byte Tonnage;
        public byte Temperature;
        public byte Gravity;
        public byte TimeOfDay = 1;
        public byte LogoA;
        public byte LogoB;
        public readonly List<Player> Players = new List<Player>();

        public struct Player
        {
            public ushort Id, Flags, Mech;
            /// <summary>
            /// Team is 0 or 1, taken from bit 9 (FlagTeam).
            /// </summary>
            public int Team => (Flags & FlagTeam) >> 9;
            public int Variant => Mech & 0x7F;
            /// <summary>
            /// Example: Mech 386 (0x182) gives variant 386 &amp; 0x7F = 2 and chassis 386 &gt;&gt;
            /// 7 = 3.
            /// </summary>
            public int Chassis => (Mech >> 7) & 0x3F;
        }

        public bool TeamGame => (RoomFlags & 2) != 0;

        public byte[] Encode()
        {
            // Bytes 0 and 1 are left zero.
            byte[] b = new byte[Size];
            b[2] = RoomFlags;
            // At most four mission characters are written; a shorter name leaves the rest zero,
            // which Decode trims.
            if (!string.IsNullOrEmpty(Mission)) Encoding.ASCII.GetBytes(Mission, 0, Math.Min(4, Mission.Length), b, 3);
            b[7] = Options;
            b[8] = Tonnage;
            b[9] = Temperature;
            b[10] = Gravity;
            b[11] = TimeOfDay;
            b[12] = LogoA;
            b[13] = LogoB;
            b[14] = (byte)Players.Count;
            // Only the first eight players fit in the block.
            for (int i = 0; i < Players.Count && i < MaxPlayers; i++)
            {
                int at = 15 + i * 6;
                Put(b, at, Players[i].Id);
                Put(b, at + 2, Players[i].Flags);
                Put(b, at + 4, Players[i].Mech);
            }
            return b;
        }

        public static NetRoom Decode(byte[] b, int offset = 0)
        {
            var r = new NetRoom
            {
                RoomFlags = b[offset + 2],
                Mission = Encoding.ASCII.GetString(b, offset + 3, 4).TrimEnd('\0'),
                Options = b[offset + 7],
                Tonnage = b[offset + 8],
                Temperature = b[offset + 9],
                Gravity = b[offset + 10],
                TimeOfDay = b[offset + 11],
                LogoA = b[offset + 12],
                LogoB = b[offset + 13],
            };
            // The count is capped at eight, which matches the player space in the block.
            int n = Math.Min((int)b[offset + 14], MaxPlayers);
            for (int i = 0; i < n; i++)
            {
                int at = offset + 15 + i * 6;
                r.Players.Add(new Player { Id = BitConverter.ToUInt16(b, at), Flags = BitConverter.ToUInt16(b, at + 2), Mech = BitConverter.ToUInt16(b, at + 4) });
            }
            return r;
        }

        public int Find(ushort id)
        {
            for (int i = 0; i < Players.Count; i++)
            {
                if (Players[i].Id == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Copies the option bits and the team rule into the difficulty bytes.</summary>
        public void ApplyTo(DifficultyConfig config)
        {
            byte[] c = config.Bytes;
            // The option bits map to difficulty bytes as follows: bit 0 to byte 8, bit 1 to byte
            // 0, bit 2 to byte 4, bit 3 to byte 2, bit 4 to byte 3 and bit 5 to byte 9; byte 10
            // gets the team-game bit.
            c[0] = (byte)((Options >> 1) & 1);
            c[8] = (byte)(Options & 1);

            c[2] = (byte)((Options >> 3) & 1);
            c[9] = (byte)((Options >> 5) & 1);
            c[3] = (byte)((Options >> 4) & 1);
            c[4] = (byte)((Options >> 2) & 1);
            c[10] = (byte)((RoomFlags >> 1) & 1);
        }

        // Environment: a nonzero gravity or temperature preset replaces the mission's own;
        // a time of day up to 3 sets the start period.
        public void ApplyTo(Mission mission)
        {
            // (Gravity << 12) / 65536 equals Gravity / 16, so preset 16 gives 0.0296 and preset 8
            // gives 0.0148.
            if (Gravity != 0) mission.Gravity = 0.0296f * (Gravity << 12) / 65536f;
            if (Temperature == 1) mission.Temperature = -50;
            else if (Temperature == 2) mission.Temperature = 10;
            else if (Temperature == 3) mission.Temperature = 70;
            // Values above 3 leave the mission's start period as it is.
            if (TimeOfDay <= 3) mission.StartPeriod = TimeOfDay;
        }

        public bool AllReady
        {
            get
            {
                // An empty room counts as all ready.
                foreach (var p in Players)
                {
                    if ((p.Flags & FlagReady) == 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool AllLaunching
        {
            get
            {
                // Like AllReady, this is true when Players is empty; CheckLaunch needs both to be
                // true.
                foreach (var p in Players)
                {
                    if ((p.Flags & FlagLaunching) == 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // Team games group the players by team; otherwise, and inside a team, by id.
        public void SortForLaunch()
        {
            bool team = TeamGame;
            Players.Sort((x, y) =>
            {
                int c = x.Team - y.Team;
                // In a team game a nonzero team difference decides; otherwise the id difference
                // does. The ids are ushort, so the int subtraction cannot overflow. Example: (id
                // 5, team 1) sorts after (id 9, team 0).
                return c != 0 & team ? c : x.Id - y.Id;
            });
        }

        // Player flag bits
        public const int FlagReady = 0x0080;
        public const int FlagLaunching = 0x0100;
        public const int FlagTeam = 0x0200;
        public const int FlagCustom = 0x0400;

        private void ClearReady()
        {
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                // Each struct entry is copied, changed and stored back.
                p.Flags = (ushort)(p.Flags & ~FlagReady);
                Players[i] = p;
            }
        }

        private int TeamCount(int team)
        {
            int n = 0;
            foreach (var pl in Players)
            {
                if (pl.Team == team)
                {
                    n++;
                }
            }
            return n;
        }

        public bool ApplyCommand(ushort from, byte[] body, int at)
        {
            // Commands from ids not in the room are refused, and the caller then skips the
            // broadcast.
            int i = Find(from);
            if (i < 0)
            {
                return false;
            }
            // The layout read here is an int32 command at 'at', keep at at+4 and arguments from
            // at+5; with at = 2, the arguments are packet bytes 7-12.
            int command = BitConverter.ToInt32(body, at);
            byte keep = body[at + 4];
            var p = Players[i];
            switch (command)
            {
                case 0: // team
                    // The switch is refused when the player is alone on their team and the room
                    // holds at least two players; with two players both on team 0, either one may
                    // switch.
                    if (TeamCount(p.Team) == 1 && Players.Count >= 2)
                    {
                        return false;  // A team can't be emptied.
                    }
                    // The first argument's low bit becomes team bit 9.
                    p.Flags = (ushort)((p.Flags & ~FlagTeam) | ((body[at + 5] & 1) << 9));
                    Players[i] = p;
                    if ((keep & 1) == 0)
                    {
                        ClearReady();
                    }
                    return true;
                case 1: // ready
                    // Bit 0 of the argument becomes ready bit 7; the other flags are kept.
                    p.Flags = (ushort)((p.Flags & ~FlagReady) | ((body[at + 5] & 1) << 7));
                    break;
                case 2: // launch
                    p.Flags |= FlagLaunching;
                    break;
                case 3:
                    return false;
                case 4: // mech
                    // tons comes from argument bytes 4-5 and w from argument bytes 2-3, each read
                    // low byte first.
                    ushort tons = BitConverter.ToUInt16(body, at + 9), w = BitConverter.ToUInt16(body, at + 7);
                    // Only the 13 chassis and variant bits are replaced; bits 13-15 of Mech are
                    // kept.
                    p.Mech = (ushort)((p.Mech & ~0x1FFF) | (tons & 0x1FFF));
                    // Of w, only the custom bit 0x400 is copied into the flags.
                    p.Flags = (ushort)((p.Flags & ~FlagCustom) | (w & FlagCustom));
                    if ((keep & 1) == 0)
                    {
                        p.Flags = (ushort)(p.Flags & ~FlagReady);
                    }
                    break;
                case 5: // mission
                    Mission = Encoding.ASCII.GetString(body, at + 5, 4).TrimEnd('\0');
                    if ((keep & 1) == 0)
                    {
                        ClearReady();
                    }
                    return true;
                case 6: // options
                    // The second argument is a mask of bits to clear and the first holds the bits
                    // to set. Options 0b0101 with bits 0b0010 and mask 0b0011 gives 0b0100 |
                    // 0b0010 = 0b0110.
                    Options = (byte)((~body[at + 6] & Options) | body[at + 5]);
                    if ((keep & 1) == 0)
                    {
                        ClearReady();
                    }
                    return true;
                case 8:
                    // The low six flag bits are replaced by the argument; the ready, launching,
                    // team and custom bits are untouched.
                    p.Flags = (ushort)((p.Flags & ~0x3F) | (body[at + 5] & 0x3F));
                    break;
                default:
                    return false;
            }
            // Cases that break reach this line to store the edited copy; the cases that return
            // early have stored it already or changed only room fields.
            Players[i] = p;
            return true;
        }

        public static byte[] Command(int command, byte keep, params byte[] arguments)
        {
            // Unused argument bytes stay zero, and more than six arguments are cut to six.
            var b = new byte[13];
            b[0] = (byte)'S';
            b[1] = (byte)'D';
            Buffer.BlockCopy(BitConverter.GetBytes(command), 0, b, 2, 4);
            b[6] = keep;
            if (arguments != null)
            {
                Buffer.BlockCopy(arguments, 0, b, 7, Math.Min(arguments.Length, 6));
            }
            return b;
        }

        private static void Put(byte[] b, int at, ushort v)
        {
            // The low byte goes first, matching the BitConverter reads in Decode on a
            // little-endian machine.
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
        }
    }
}
