using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// A mission archive (a tar): its files by name, the scenario prefix, the mission name from
    /// name.txt up to "&amp;X", and the limits of up to three modes from lim0..lim2.txt.
    /// </summary>
    public sealed class NetMission
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public readonly Limits[] Modes = new Limits[3];
        public string Prefix, Name;

        public struct Limits
        {
            public int Side, MaxPlayers, Team;  // Team is 0 free or 1 team; Side 3 = both
        }

        /// <summary>Reads one limits file: side, team or free play, and the player limit.
        /// Defaults are both sides, one player and free play.</summary>
        public static Limits ParseLimits(string text)
        {
            // Each line sets one field. Later lines override earlier ones, and unknown lines are
            // ignored.
            var l = new Limits { Side = 3, MaxPlayers = 1, Team = 0 };
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string s = line.Trim();
                if (s.Equals("INNER_SPHERE", StringComparison.OrdinalIgnoreCase) || s.Equals("IS", StringComparison.OrdinalIgnoreCase))
                {
                    l.Side = 1;
                }
                else if (s.Equals("CLAN", StringComparison.OrdinalIgnoreCase))
                {
                    l.Side = 0;
                }
                else if (s.Equals("TEAM", StringComparison.OrdinalIgnoreCase))
                {
                    l.Team = 1;
                }
                else if (s.Equals("FREE", StringComparison.OrdinalIgnoreCase))
                {
                    l.Team = 0;
                }
                else if (s.StartsWith("MAXPLAYERS", StringComparison.OrdinalIgnoreCase))
                {
                    string[] w = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only exactly two words count, as in "MAXPLAYERS 4". "MAXPLAYERS=4" or a
                    // non-number leaves the default.
                    if (w.Length == 2 && int.TryParse(w[1], out int n))
                    {
                        l.MaxPlayers = n;
                    }
                }
            }
            return l;
        }

        public static NetMission Load(string path)
        {
            return Parse(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Unpacks the tar; the prefix is taken from the file whose name holds "scn1" after its
        /// first four characters. Returns null without a prefix or without name.txt.
        /// </summary>
        public static NetMission Parse(byte[] tar)
        {
            var m = new NetMission();
            int i = 0;
            while (i + 512 <= tar.Length)
            {
                // A zero first byte marks the archive's end blocks.
                if (tar[i] == 0)
                {
                    break;
                }
                string name = Text(tar, i, 100);
                // The size field is octal text, so "0001274" is 700 bytes.
                int size = Convert.ToInt32(Text(tar, i + 124, 12).Trim(' ', '\0'), 8);
                var data = new byte[size];
                Buffer.BlockCopy(tar, i + 512, data, 0, size);
                // A later entry with the same name, in any letter case, replaces the earlier one.
                m.Files[name] = data;
                // Header plus data rounded up to whole 512-byte blocks. 700 bytes advance 512 +
                // 1024.
                i += 512 + ((size + 511) / 512) * 512;
            }
            foreach (var key in m.Files.Keys)
            {
                // Characters 4-7 must read scn1, so "abcdscn1.x" gives prefix "abcd". When several
                // names match, the last one enumerated wins.
                if (key.Length > 7 && string.Compare(key, 4, "scn1", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    m.Prefix = key.Substring(0, 4);
                }
            }
            if (m.Prefix == null)
            {
                return null;
            }
            if (!m.Files.TryGetValue(m.Prefix + "name.txt", out var n))
            {
                return null;
            }
            string full = Encoding.ASCII.GetString(n);
            int x = full.IndexOf("&X", StringComparison.Ordinal);
            // The name ends before the first "&X" and is trimmed. Without "&X" the whole text is
            // used.
            m.Name = (x >= 0 ? full.Substring(0, x) : full).Trim();
            for (int k = 0; k < 3; k++)
            {
                if (m.Files.TryGetValue(m.Prefix + "lim" + k + ".txt", out var l))
                {
                    m.Modes[k] = ParseLimits(Encoding.ASCII.GetString(l));
                }
                else if (k == 2)
                {
                    // A missing lim2 copies lim1. A missing lim0 or lim1 stays all zero rather
                    // than taking ParseLimits' defaults.
                    m.Modes[2] = m.Modes[1];
                }
            }
            return m;
        }

        // A file by name, with or without the .bwd extension.
        public byte[] Bwd(string name)
        {
            // The .bwd name is tried first, then the name as given. Returns null when neither
            // exists.
            return Files.TryGetValue(name + ".bwd", out var b) || Files.TryGetValue(name, out b) ? b : null;
        }

        private static string Text(byte[] b, int at, int max)
        {
            int n = 0;
            while (n < max && b[at + n] != 0)
            {
                n++;
            }
            return Encoding.ASCII.GetString(b, at, n);
        }
    }
}
