using System;
using System.Collections.Generic;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// Builds a 32-bit PE DLL image in the layout MW2.Formats.PeImage and the table extractors
    /// read: a DOS header pointing at the PE header, a PE32 optional header with the image base
    /// 0x10000000 and sixteen data directories, and three sections. ".data" spans from RVA 0x1000
    /// to the end address given, zero-filled, with every byte backed by the file, so the tables
    /// can be poked at their virtual addresses; ".strs" holds the strings that pointers in the
    /// tables name; ".rsrc" holds the resource directory (type, id, language) and its data.
    /// </summary>
    public sealed class PeWriter
    {
        /// <summary>The preferred load address the extractors' virtual addresses are based on.</summary>
        public const uint ImageBase = 0x10000000;

        const uint SectionAlign = 0x1000;
        const uint FileAlign = 0x200;
        const uint DataRva = 0x1000;
        const int PeOffset = 0x80;
        const int OptionalSize = 224;

        readonly byte[] _data;
        readonly uint _poolRva;
        readonly List<byte> _pool = new List<byte>();
        readonly Dictionary<string, uint> _strings = new Dictionary<string, uint>(StringComparer.Ordinal);
        readonly List<(int Type, int Id, byte[] Data)> _resources = new List<(int, int, byte[])>();

        /// <summary>An image whose data section covers the virtual addresses up to endVa (not included).</summary>
        public PeWriter(uint endVa)
        {
            if (endVa <= ImageBase + DataRva) throw new ArgumentOutOfRangeException(nameof(endVa));
            uint size = Align(endVa - ImageBase - DataRva, SectionAlign);
            _data = new byte[size];
            _poolRva = DataRva + size;
        }

        /// <summary>The first virtual address past the data section.</summary>
        public uint DataEnd => ImageBase + _poolRva;

        int At(uint va, int count)
        {
            long o = (long)va - ImageBase - DataRva;
            if (o < 0 || o + count > _data.Length)
                throw new ArgumentOutOfRangeException(nameof(va), $"{va:x8} is outside the data section");
            return (int)o;
        }

        /// <summary>Writes a 32-bit little-endian value at a virtual address of the data section.</summary>
        public void Put32(uint va, int value)
        {
            int o = At(va, 4);
            _data[o] = (byte)value;
            _data[o + 1] = (byte)(value >> 8);
            _data[o + 2] = (byte)(value >> 16);
            _data[o + 3] = (byte)(value >> 24);
        }

        /// <summary>Writes a 16-bit little-endian value at a virtual address of the data section.</summary>
        public void Put16(uint va, int value)
        {
            int o = At(va, 2);
            _data[o] = (byte)value;
            _data[o + 1] = (byte)(value >> 8);
        }

        /// <summary>Writes bytes at a virtual address of the data section.</summary>
        public void PutBytes(uint va, byte[] bytes)
        {
            Buffer.BlockCopy(bytes, 0, _data, At(va, bytes.Length), bytes.Length);
        }

        /// <summary>Writes a NUL-terminated ASCII string in place, at a fixed address of the data section.</summary>
        public void PutText(uint va, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text + "\0");
            PutBytes(va, b);
        }

        /// <summary>
        /// The virtual address of a NUL-terminated ASCII copy of the text in the string section;
        /// the same text is stored once.
        /// </summary>
        public uint String(string text)
        {
            if (_strings.TryGetValue(text, out uint va)) return va;
            va = ImageBase + _poolRva + (uint)_pool.Count;
            _pool.AddRange(Encoding.ASCII.GetBytes(text));
            _pool.Add(0);
            _strings[text] = va;
            return va;
        }

        /// <summary>Writes at va a pointer to the text in the string section; null writes a zero pointer.</summary>
        public void PutPointer(uint va, string text)
        {
            Put32(va, text == null ? 0 : (int)String(text));
        }

        /// <summary>Adds a resource of a numeric type and id, in language 0x409.</summary>
        public void AddResource(int type, int id, byte[] data)
        {
            _resources.Add((type, id, data));
        }

        /// <summary>The image's bytes.</summary>
        public byte[] ToBytes()
        {
            byte[] pool = _pool.Count == 0 ? new byte[1] : _pool.ToArray();
            uint poolVirtual = Align((uint)pool.Length, SectionAlign);
            uint rsrcRva = _poolRva + poolVirtual;
            byte[] rsrc = Resources(rsrcRva);

            var sections = new List<(string Name, uint Rva, byte[] Body, uint Flags)>
            {
                (".data", DataRva, _data, 0xC0000040),
                (".strs", _poolRva, pool, 0x40000040),
            };
            if (rsrc != null) sections.Add((".rsrc", rsrcRva, rsrc, 0x40000040));

            uint headers = Align((uint)(PeOffset + 24 + OptionalSize + sections.Count * 40), FileAlign);
            uint fileSize = headers;
            foreach (var s in sections) fileSize += Align((uint)s.Body.Length, FileAlign);
            var last = sections[sections.Count - 1];
            uint imageSize = last.Rva + Align((uint)last.Body.Length, SectionAlign);

            var d = new byte[fileSize];
            d[0] = (byte)'M';
            d[1] = (byte)'Z';
            W32(d, 0x3C, PeOffset);
            int pe = PeOffset;
            Encoding.ASCII.GetBytes("PE\0\0", 0, 4, d, pe);
            W16(d, pe + 4, 0x14C);                      // i386
            W16(d, pe + 6, sections.Count);
            W16(d, pe + 20, OptionalSize);
            W16(d, pe + 22, 0x2102);                    // executable, 32-bit, DLL
            int opt = pe + 24;
            W16(d, opt, 0x10B);                         // PE32
            W32(d, opt + 8, 0);                         // size of initialised data is left 0
            W32(d, opt + 28, (int)ImageBase);
            W32(d, opt + 32, (int)SectionAlign);
            W32(d, opt + 36, (int)FileAlign);
            W16(d, opt + 40, 4);                        // operating system 4.0
            W16(d, opt + 48, 4);                        // subsystem 4.0
            W32(d, opt + 56, (int)imageSize);
            W32(d, opt + 60, (int)headers);
            W16(d, opt + 68, 2);                        // Windows GUI
            W32(d, opt + 92, 16);                       // data directories
            if (rsrc != null)
            {
                W32(d, opt + 96 + 2 * 8, (int)rsrcRva);
                W32(d, opt + 96 + 2 * 8 + 4, rsrc.Length);
            }

            int header = opt + OptionalSize;
            uint raw = headers;
            foreach (var s in sections)
            {
                Encoding.ASCII.GetBytes(s.Name, 0, s.Name.Length, d, header);
                W32(d, header + 8, s.Body.Length);
                W32(d, header + 12, (int)s.Rva);
                W32(d, header + 16, (int)Align((uint)s.Body.Length, FileAlign));
                W32(d, header + 20, (int)raw);
                W32(d, header + 36, (int)s.Flags);
                Buffer.BlockCopy(s.Body, 0, d, (int)raw, s.Body.Length);
                raw += Align((uint)s.Body.Length, FileAlign);
                header += 40;
            }
            return d;
        }

        // The resource section at rva: the root directory of types, one directory of ids per
        // type, one directory of one language per id, the data entries, then the data.
        byte[] Resources(uint rva)
        {
            if (_resources.Count == 0) return null;
            var types = new SortedDictionary<int, SortedDictionary<int, byte[]>>();
            foreach (var (type, id, data) in _resources)
            {
                if (!types.TryGetValue(type, out var ids)) types[type] = ids = new SortedDictionary<int, byte[]>();
                ids[id] = data;
            }
            int Dir(int entries) => 16 + entries * 8;
            int size = Dir(types.Count);
            int idCount = 0;
            foreach (var ids in types.Values)
            {
                size += Dir(ids.Count);
                idCount += ids.Count;
            }
            int languageAt = size;
            size += idCount * Dir(1);
            int entryAt = size;
            size += idCount * 16;
            int dataAt = size;
            foreach (var ids in types.Values)
                foreach (var data in ids.Values) size += (data.Length + 7) & ~7;

            var d = new byte[size];
            W16(d, 14, types.Count);
            int typeDir = Dir(types.Count);
            int t = 0, n = 0;
            foreach (var type in types)
            {
                W32(d, 16 + t * 8, type.Key);
                W32(d, 16 + t * 8 + 4, (int)(0x80000000u | (uint)typeDir));
                W16(d, typeDir + 14, type.Value.Count);
                int i = 0;
                foreach (var id in type.Value)
                {
                    int language = languageAt + n * Dir(1);
                    int entry = entryAt + n * 16;
                    W32(d, typeDir + 16 + i * 8, id.Key);
                    W32(d, typeDir + 16 + i * 8 + 4, (int)(0x80000000u | (uint)language));
                    W16(d, language + 14, 1);
                    W32(d, language + 16, 0x409);
                    W32(d, language + 20, entry);
                    W32(d, entry, (int)(rva + (uint)dataAt));
                    W32(d, entry + 4, id.Value.Length);
                    Buffer.BlockCopy(id.Value, 0, d, dataAt, id.Value.Length);
                    dataAt += (id.Value.Length + 7) & ~7;
                    i++;
                    n++;
                }
                typeDir += Dir(type.Value.Count);
                t++;
            }
            return d;
        }

        static uint Align(uint v, uint a) => (v + a - 1) / a * a;

        static void W16(byte[] d, int o, int v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
        }

        static void W32(byte[] d, int o, int v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
            d[o + 2] = (byte)(v >> 16);
            d[o + 3] = (byte)(v >> 24);
        }
    }
}
