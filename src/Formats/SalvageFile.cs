using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// The wrecks a mission leaves for salvage, and the rolls that decide what can be recovered.
    /// <para>
    /// The file is little-endian. An int32 wreck count comes first (the debrief reads only that),
    /// then the 96 rolls as int32s, then each wreck: the mek name, the mek record, the front, rear
    /// and internal armour, the items of each section, the section flags, and the difficulty as
    /// an int32. A string is an int32 byte count and its UTF-8 bytes; a byte or int list is an
    /// int32 count and its values; an item table is an int32 section count and one int list per
    /// section. A count of -1 stands for null.
    /// </para>
    /// </summary>
    public sealed class SalvageFile
    {
        /// <summary>
        /// One roll per wreck position; wrecks from position 95 on share the last one.
        /// </summary>
        public const int RollCount = 96;

        /// <summary>A destroyed mech as it was when it fell.</summary>
        public sealed class Wreck
        {
            public string Mek;
            public byte[] MekBytes;
            public int[] Front;
            public int[] Rear;
            public int[] Internal;
            /// <summary>Per section, the item ids in recorded order.</summary>
            public List<int>[] Items;
            /// <summary>Per section; 0x2000 marks a section that is gone.</summary>
            public int[] Flags;
            public int Difficulty;
            /// <summary>
            /// The file's rolls, shared by all its wrecks: wreck i uses Rolls[Math.Min(i, 95)].
            /// Null until the file has been written and read back.
            /// </summary>
            public int[] Rolls;
        }

        public readonly List<Wreck> Wrecks = new List<Wreck>();

        /// <summary>
        /// Adds a wreck. The values are copied, so later changes to the unit do not reach it.
        /// </summary>
        public void Add(string mek, byte[] mekBytes, int[] front, int[] rear, int[] @internal, IList<int>[] items, int[] flags, int difficulty)
        {
            List<int>[] sections = null;
            if (items != null)
            {
                sections = new List<int>[items.Length];
                for (int s = 0; s < items.Length; s++)
                    sections[s] = items[s] == null ? null : new List<int>(items[s]);
            }
            Wrecks.Add(new Wreck
            {
                Mek = mek,
                MekBytes = (byte[])mekBytes?.Clone(),
                Front = (int[])front?.Clone(),
                Rear = (int[])rear?.Clone(),
                Internal = (int[])@internal?.Clone(),
                Items = sections,
                Flags = (int[])flags?.Clone(),
                Difficulty = difficulty,
            });
        }

        /// <summary>
        /// The file's bytes. The 96 rolls are drawn from <paramref name="rng"/> here, in order,
        /// whatever the number of wrecks.
        /// </summary>
        public byte[] Write(Func<int> rng)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(Wrecks.Count);
            for (int i = 0; i < RollCount; i++) w.Write(rng());
            foreach (Wreck wreck in Wrecks)
            {
                WriteBytes(w, wreck.Mek == null ? null : Encoding.UTF8.GetBytes(wreck.Mek));
                WriteBytes(w, wreck.MekBytes);
                WriteInts(w, wreck.Front);
                WriteInts(w, wreck.Rear);
                WriteInts(w, wreck.Internal);
                if (wreck.Items == null) w.Write(-1);
                else
                {
                    w.Write(wreck.Items.Length);
                    foreach (List<int> section in wreck.Items) WriteInts(w, section?.ToArray());
                }
                WriteInts(w, wreck.Flags);
                w.Write(wreck.Difficulty);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>
        /// Reads a file written by Write. A negative wreck count, a count other than -1 below
        /// zero, a value running past the end, or bytes left over after the last wreck throw
        /// InvalidDataException.
        /// </summary>
        public static SalvageFile Read(byte[] data)
        {
            var r = new Reader(data);
            int count = r.Int();
            if (count < 0) throw new InvalidDataException("Salvage file has a negative wreck count");
            var rolls = new int[RollCount];
            for (int i = 0; i < RollCount; i++) rolls[i] = r.Int();
            var file = new SalvageFile();
            for (int i = 0; i < count; i++)
            {
                var wreck = new Wreck();
                byte[] name = r.Bytes();
                wreck.Mek = name == null ? null : Encoding.UTF8.GetString(name);
                wreck.MekBytes = r.Bytes();
                wreck.Front = r.Ints();
                wreck.Rear = r.Ints();
                wreck.Internal = r.Ints();
                int sections = r.Count(4);
                if (sections >= 0)
                {
                    wreck.Items = new List<int>[sections];
                    for (int s = 0; s < sections; s++)
                    {
                        int[] section = r.Ints();
                        wreck.Items[s] = section == null ? null : new List<int>(section);
                    }
                }
                wreck.Flags = r.Ints();
                wreck.Difficulty = r.Int();
                wreck.Rolls = rolls;
                file.Wrecks.Add(wreck);
            }
            if (!r.AtEnd) throw new InvalidDataException("Salvage file has bytes after its last wreck");
            return file;
        }

        private static void WriteBytes(BinaryWriter w, byte[] bytes)
        {
            if (bytes == null) { w.Write(-1); return; }
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        private static void WriteInts(BinaryWriter w, int[] values)
        {
            if (values == null) { w.Write(-1); return; }
            w.Write(values.Length);
            foreach (int v in values) w.Write(v);
        }

        /// <summary>Reads the file's values in order, throwing at the first one that does not fit.</summary>
        private sealed class Reader
        {
            private readonly byte[] _d;
            private int _p;

            public Reader(byte[] d) { _d = d; }

            public bool AtEnd => _p == _d.Length;

            public int Int()
            {
                Need(4);
                int v = BitConverter.ToInt32(_d, _p);
                _p += 4;
                return v;
            }

            /// <summary>A count of -1 (null) or more, checked against the bytes that are left.</summary>
            public int Count(int size)
            {
                int n = Int();
                if (n < -1) throw new InvalidDataException("Salvage file has a negative length");
                if (n > 0) Need((long)n * size);
                return n;
            }

            public byte[] Bytes()
            {
                int n = Count(1);
                if (n < 0) return null;
                var b = new byte[n];
                Buffer.BlockCopy(_d, _p, b, 0, n);
                _p += n;
                return b;
            }

            public int[] Ints()
            {
                int n = Count(4);
                if (n < 0) return null;
                var v = new int[n];
                for (int i = 0; i < n; i++) v[i] = Int();
                return v;
            }

            private void Need(long bytes)
            {
                if (_p + bytes > _d.Length) throw new InvalidDataException("Salvage file is cut short");
            }
        }
    }
}
