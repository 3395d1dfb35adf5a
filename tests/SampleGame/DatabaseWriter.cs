using System;
using System.Collections.Generic;
using System.IO;

namespace SampleGame
{
    /// <summary>
    /// Writes a shell database (DATABASE.MW2, SHELLFIX.MW2) in the layout MW2.Shell.ShellDatabase
    /// reads: a 32-bit entry count, one 32-bit file offset per entry, then the entries back to back
    /// (an entry's size is the next offset minus its own). Entries are numbered from 1. An entry is
    /// stored as given (fonts, shapes and sounds, which the shell reads raw) or packed with
    /// <see cref="Pack"/> (pictures, which it unpacks). Entries not set are empty packed blobs.
    /// </summary>
    public sealed class DatabaseWriter
    {
        readonly SortedDictionary<int, byte[]> _entries = new SortedDictionary<int, byte[]>();

        /// <summary>Sets entry n (1-based) to bytes stored as they are.</summary>
        public DatabaseWriter Raw(int n, byte[] bytes)
        {
            if (n < 1) throw new ArgumentOutOfRangeException(nameof(n), "entries are numbered from 1");
            _entries[n] = bytes;
            return this;
        }

        /// <summary>Sets entry n (1-based) to the bytes packed as ShellDatabase.Unpack reads them.</summary>
        public DatabaseWriter Packed(int n, byte[] bytes)
        {
            return Raw(n, Pack(bytes));
        }

        /// <summary>The database's bytes, with count entries (at least the highest one set).</summary>
        public byte[] ToBytes(int count = 0)
        {
            foreach (int n in _entries.Keys) count = Math.Max(count, n);
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(count);
            int offset = 4 + count * 4;
            var blobs = new byte[count][];
            for (int n = 1; n <= count; n++)
            {
                blobs[n - 1] = _entries.TryGetValue(n, out var b) ? b : Pack(new byte[0]);
                w.Write(offset);
                offset += blobs[n - 1].Length;
            }
            foreach (var b in blobs) w.Write(b);
            w.Flush();
            return s.ToArray();
        }

        /// <summary>
        /// LZSS as ShellDatabase.Unpack reads it: the unpacked size (32 bits), then groups of one
        /// flag byte (read from bit 0) and eight items: a literal byte where the bit is 1, else a
        /// 16-bit reference whose low 12 bits are a position in a 4096-byte window (zero at the
        /// start, written from position 0 on) and whose top 4 bits are the length less 3. The
        /// packer takes the longest match of 3 to 18 bytes among recent positions.
        /// </summary>
        public static byte[] Pack(byte[] data)
        {
            const int Window = 4096, MinMatch = 3, MaxMatch = 18, Tries = 64;
            var s = new MemoryStream();
            s.Write(BitConverter.GetBytes(data.Length), 0, 4);
            var recent = new Dictionary<int, List<int>>();
            var group = new List<byte>();
            int flags = 0, items = 0, o = 0;
            while (o < data.Length)
            {
                int bestLength = 0, bestAt = 0;
                if (o + MinMatch <= data.Length && recent.TryGetValue(Key(data, o), out var list))
                {
                    for (int k = list.Count - 1, tried = 0; k >= 0 && tried < Tries; k--, tried++)
                    {
                        int at = list[k];
                        if (o - at >= Window) break;
                        int n = 0;
                        while (n < MaxMatch && o + n < data.Length && data[at + n] == data[o + n]) n++;
                        if (n > bestLength)
                        {
                            bestLength = n;
                            bestAt = at;
                        }
                        if (n == MaxMatch) break;
                    }
                }
                int step;
                if (bestLength >= MinMatch)
                {
                    int code = (bestAt & (Window - 1)) | ((bestLength - MinMatch) << 12);
                    group.Add((byte)code);
                    group.Add((byte)(code >> 8));
                    step = bestLength;
                }
                else
                {
                    flags |= 1 << items;
                    group.Add(data[o]);
                    step = 1;
                }
                for (int i = 0; i < step; i++, o++)
                {
                    if (o + MinMatch > data.Length) continue;
                    int key = Key(data, o);
                    if (!recent.TryGetValue(key, out var at)) recent[key] = at = new List<int>();
                    at.Add(o);
                }
                if (++items == 8)
                {
                    s.WriteByte((byte)flags);
                    s.Write(group.ToArray(), 0, group.Count);
                    group.Clear();
                    flags = items = 0;
                }
            }
            if (items > 0)
            {
                s.WriteByte((byte)flags);
                s.Write(group.ToArray(), 0, group.Count);
            }
            return s.ToArray();
        }

        static int Key(byte[] d, int o) => d[o] | (d[o + 1] << 8) | (d[o + 2] << 16);
    }
}
