using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// Writes an MW2.PRJ in the layout PrjArchive reads (the project's own reading): "PRJ\0", the
    /// entry count, one 32-byte record per entry (type 4 bytes, name 16 bytes, both ASCII and
    /// NUL-padded; id, offset, length as 32-bit little-endian), then the entries' bytes in the
    /// order they were added.
    /// </summary>
    public sealed class PrjWriter
    {
        const int RecordSize = 32;
        const int NameSize = 16;

        readonly List<(string Type, string Name, int Id, byte[] Data)> _entries = new List<(string, string, int, byte[])>();

        /// <summary>Adds an entry; the type is at most 4 ASCII characters, the name at most 16.</summary>
        public PrjWriter Add(string type, string name, int id, byte[] data)
        {
            if (type.Length > 4) throw new ArgumentException("a type has at most 4 characters: " + type);
            if (name.Length > NameSize) throw new ArgumentException("a name has at most 16 characters: " + name);
            _entries.Add((type, name, id, data));
            return this;
        }

        /// <summary>The whole archive as bytes.</summary>
        public byte[] ToBytes()
        {
            int offset = 8 + _entries.Count * RecordSize;
            int size = offset;
            foreach (var e in _entries) size += e.Data.Length;
            var d = new byte[size];
            Encoding.ASCII.GetBytes("PRJ\0", 0, 4, d, 0);
            Put32(d, 4, _entries.Count);
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                int r = 8 + i * RecordSize;
                Encoding.ASCII.GetBytes(e.Type, 0, e.Type.Length, d, r);
                Encoding.ASCII.GetBytes(e.Name, 0, e.Name.Length, d, r + 4);
                Put32(d, r + 4 + NameSize, e.Id);
                Put32(d, r + 8 + NameSize, offset);
                Put32(d, r + 12 + NameSize, e.Data.Length);
                Buffer.BlockCopy(e.Data, 0, d, offset, e.Data.Length);
                offset += e.Data.Length;
            }
            return d;
        }

        /// <summary>Writes the archive to path.</summary>
        public void Write(string path)
        {
            File.WriteAllBytes(path, ToBytes());
        }

        static void Put32(byte[] d, int o, int v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
            d[o + 2] = (byte)(v >> 16);
            d[o + 3] = (byte)(v >> 24);
        }
    }
}
