using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// Roster files for the launch: a 52-byte "BWD\0" header followed by one 100-byte "GPS\0" record per unit.
    /// </summary>
    public static class NetRoster
    {
        /// <summary>One unit record: ushort MekId at 8, ushort ModelId at 10, team at 12, leader at 13,
        /// remote at 14, version 6 at 32, flags at 34, then model, mek and pilot names.</summary>
        public static byte[] Gps(Unit u, int options)
        {
            var d = new byte[100];
            Encoding.ASCII.GetBytes("GPS\0", 0, 4, d, 0);
            Buffer.BlockCopy(BitConverter.GetBytes(100), 0, d, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)u.MekId), 0, d, 8, 2);
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)u.ModelId), 0, d, 10, 2);
            d[12] = (byte)u.Team;
            d[13] = (byte)(u.Leader ? 1 : 0);
            // Remote is 1 for every unit not played on this machine.
            d[14] = (byte)(u.Local ? 0 : 1);
            d[32] = 6;                                  // version
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)((options & 32) << 5)), 0, d, 34, 2);  // option 0x20 -> flag 0x0400
            // Names are cut to 8, 8 and 21 bytes. Unused bytes stay zero from the new array.
            Ascii(d, 36, u.Model, 8);
            Ascii(d, 45, u.Mek, 8);
            Ascii(d, 54, u.Pilot, 21);
            return d;
        }

        /// <summary>
        /// Team games get one file per team, whose first unit leads; otherwise every unit gets its own file
        /// and team. Files are named en00star, en01star, ... and padded with empty ones up to eight.
        /// </summary>
        public static Dictionary<string, byte[]> Files(IList<Unit> units, bool teamGame, int options)
        {
            var f = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            int next = 0;
            if (teamGame)
            {
                // Rows 0 and 6 map through row / 6 to teams 0 and 1, giving two files. A unit of
                // any other team lands in neither.
                foreach (int row in new[] { 0, 6 })
                {
                    var chunk = new List<byte[]>();
                    bool leader = true;
                    foreach (Unit u in units)
                    {
                        if (u.Team == row / 6)
                        {
                            // Unit is a struct, so the copy carries the leader flag without
                            // changing the caller's list.
                            Unit copy = u;
                            copy.Leader = leader;
                            leader = false;
                            chunk.Add(Gps(copy, options));
                        }
                    }
                    f[string.Format("en{0:00}star", next++)] = File(chunk);
                }
            }
            else
            {
                foreach (Unit u in units)
                {
                    Unit copy = u;
                    // In free play every unit is its own team, numbered like its file.
                    copy.Team = next;
                    copy.Leader = true;
                    f[string.Format("en{0:00}star", next++)] = File(new List<byte[]> { Gps(copy, options) });
                }
            }
            // Pads file names up to en07star. With more than eight free-play units no padding is
            // added.
            while (next < 8)
            {
                f[string.Format("en{0:00}star", next)] = File(new List<byte[]>());
                next++;
            }
            return f;
        }

        private static byte[] File(List<byte[]> chunks)
        {
            // Header blocks: BWD with the total size and record length (at least 28), then REV of
            // 12 bytes from 12, then DTBL of 28 bytes from 24. One unit gives total 152 and record
            // 100. An empty file is 52 bytes.
            int total = 52, record = 28, at = 52;
            foreach (var c in chunks)
            {
                total += c.Length;
                record = Math.Max(record, c.Length);
            }
            var b = new byte[total];
            Encoding.ASCII.GetBytes("BWD\0", 0, 4, b, 0);
            Buffer.BlockCopy(BitConverter.GetBytes(total), 0, b, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(record), 0, b, 8, 4);
            Encoding.ASCII.GetBytes("REV\0", 0, 4, b, 12);
            Buffer.BlockCopy(BitConverter.GetBytes(12), 0, b, 16, 4);
            Encoding.ASCII.GetBytes("1.22", 0, 4, b, 20);
            Encoding.ASCII.GetBytes("DTBL", 0, 4, b, 24);
            Buffer.BlockCopy(BitConverter.GetBytes(28), 0, b, 28, 4);
            foreach (var c in chunks)
            {
                Buffer.BlockCopy(c, 0, b, at, c.Length);
                at += c.Length;
            }
            return b;
        }

        private static void Ascii(byte[] d, int o, string s, int max)
        {
            byte[] b = Encoding.ASCII.GetBytes(s ?? "");
            Buffer.BlockCopy(b, 0, d, o, Math.Min(b.Length, max));
        }

        public struct Unit
        {
            public string Model, Mek, Pilot;
            public int MekId, ModelId;
            public bool Local;
            public int Team;
            public bool Leader;
        }
    }
}
