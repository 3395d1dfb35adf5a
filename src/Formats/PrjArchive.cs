using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// The game folder's resource archive (MW2.PRJ): every resource has a type (BWD, MEK, POLY,
    /// SNDS, CEL, ...), a name, a number and its bytes. The file stays open until Dispose, and
    /// each Read seeks to the entry's bytes.
    /// <para>
    /// The layout is the project's own reading; nothing in the code pins it down, so it is the
    /// plainest one that holds each entry's type, name, id and bytes. All numbers are 32-bit
    /// little-endian:
    /// </para>
    /// <list type="bullet">
    /// <item>0: the magic "PRJ\0"; 4: the number of entries.</item>
    /// <item>8: one 32-byte directory record per entry, in file order: type (4 bytes ASCII,
    /// NUL-padded), name (16 bytes ASCII, NUL-padded), id, offset of the bytes from the start of
    /// the file, length of the bytes.</item>
    /// <item>After the directory: the entries' bytes, where the records point.</item>
    /// </list>
    /// </summary>
    public sealed class PrjArchive : IDisposable
    {
        /// <summary>The four bytes the file starts with.</summary>
        const string Magic = "PRJ\0";
        /// <summary>Bytes of one directory record.</summary>
        const int RecordSize = 32;
        /// <summary>Bytes of the name field of a directory record.</summary>
        const int NameSize = 16;

        /// <summary>One resource of the archive: its number and name, and where its bytes lie.</summary>
        public readonly struct Entry
        {
            public readonly int Id;
            public readonly string Name;
            internal readonly int Offset;
            internal readonly int Length;

            internal Entry(int id, string name, int offset, int length)
            {
                Id = id;
                Name = name;
                Offset = offset;
                Length = length;
            }
        }

        static readonly Entry[] None = new Entry[0];

        readonly FileStream _file;
        readonly Dictionary<string, List<Entry>> _byType = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Dictionary<string, Entry>> _byName = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The path the archive was opened from, as given.</summary>
        public string FilePath { get; }

        /// <summary>
        /// Opens the archive and reads its directory. A file that does not start with the magic
        /// throws an IOException; the file is closed again.
        /// </summary>
        public PrjArchive(string path)
        {
            FilePath = path;
            _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                byte[] head = ReadAt(0, 8);
                if (Encoding.ASCII.GetString(head, 0, 4) != Magic)
                    throw new IOException(path + " is not a PRJ archive");
                int count = BitConverter.ToInt32(head, 4);
                byte[] records = ReadAt(8, count * RecordSize);
                for (int i = 0; i < count; i++)
                {
                    int r = i * RecordSize;
                    string type = Field(records, r, 4);
                    var entry = new Entry(BitConverter.ToInt32(records, r + 4 + NameSize), Field(records, r + 4, NameSize),
                        BitConverter.ToInt32(records, r + 8 + NameSize), BitConverter.ToInt32(records, r + 12 + NameSize));
                    if (!_byType.TryGetValue(type, out List<Entry> list))
                    {
                        _byType[type] = list = new List<Entry>();
                        _byName[type] = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                    }
                    list.Add(entry);
                    // Two entries of one type with the same name: the first in file order is the
                    // one found by name.
                    if (!_byName[type].ContainsKey(entry.Name)) _byName[type][entry.Name] = entry;
                }
            }
            catch
            {
                _file.Dispose();
                throw;
            }
        }

        /// <summary>The entries of one type in file order; empty for a type the archive lacks.</summary>
        public IReadOnlyList<Entry> Entries(string type)
        {
            return _byType.TryGetValue(type, out List<Entry> list) ? list : (IReadOnlyList<Entry>)None;
        }

        /// <summary>Finds an entry by type and name, both ignoring case.</summary>
        public bool TryFind(string type, string name, out Entry entry)
        {
            entry = default(Entry);
            return name != null && _byName.TryGetValue(type, out Dictionary<string, Entry> names) && names.TryGetValue(name, out entry);
        }

        /// <summary>The bytes of an entry.</summary>
        public byte[] Read(in Entry entry)
        {
            return ReadAt(entry.Offset, entry.Length);
        }

        /// <summary>The bytes of the entry of that type and name; one the archive lacks throws a
        /// FileNotFoundException.</summary>
        public byte[] Read(string type, string name)
        {
            if (!TryFind(type, name, out Entry entry))
                throw new FileNotFoundException(type + " " + name + " is not in " + FilePath, name);
            return Read(in entry);
        }

        /// <summary>Closes the file.</summary>
        public void Dispose()
        {
            _file.Dispose();
        }

        /// <summary>Reads length bytes at offset; a file that ends first throws an EndOfStreamException.</summary>
        byte[] ReadAt(long offset, int length)
        {
            var data = new byte[length];
            _file.Position = offset;
            int done = 0;
            while (done < length)
            {
                int n = _file.Read(data, done, length - done);
                if (n <= 0) throw new EndOfStreamException(FilePath + " ends too early");
                done += n;
            }
            return data;
        }

        /// <summary>An ASCII field up to its first NUL.</summary>
        static string Field(byte[] d, int offset, int size)
        {
            int end = offset;
            while (end < offset + size && d[end] != 0) end++;
            return Encoding.ASCII.GetString(d, offset, end - offset);
        }
    }
}
