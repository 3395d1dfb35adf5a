/*
 * Reads a 32-bit PE image held in a byte array, locating the PE header through the pointer at
 * 0x3c. FileOffset and IsZeroFill scan the section table to place a virtual address. Resource
 * walks the resource directory through its type, id and language levels, then copies the data out
 * through FileOffset.
 */
using System;
using System.IO;

namespace MW2.Formats
{
    /// <summary>Minimal PE reader: VAs map through the section headers and
    ///  resources are looked up through the resource directory.</summary>
    public static class PeImage
    {
        public static int FileOffset(byte[] d, uint va)
        {
            int pe = BitConverter.ToInt32(d, 0x3c);
            int nsec = BitConverter.ToUInt16(d, pe + 6);
            int optSize = BitConverter.ToUInt16(d, pe + 20);
            // ImageBase sits at offset 28 of the 32-bit optional header. Callers pass full virtual
            // addresses, so each section starts at base plus its relative address.
            uint imageBase = BitConverter.ToUInt32(d, pe + 24 + 28);
            for (int s = 0; s < nsec; s++)
            {
                int h = pe + 24 + optSize + s * 40;
                uint vsize = BitConverter.ToUInt32(d, h + 8);
                uint va2 = BitConverter.ToUInt32(d, h + 12);
                uint raw = BitConverter.ToUInt32(d, h + 16);
                uint roff = BitConverter.ToUInt32(d, h + 20);
                uint start = imageBase + va2;
                // Only bytes backed by raw file data map. For example, base 0x400000 and a section
                // at 0x1000 with raw pointer 0x400 put 0x401010 at file offset 0x410. An address
                // in a zero-filled tail throws.
                if (va >= start && va < start + Math.Max(vsize, raw) && (va - start) < raw)
                    return (int)(roff + (va - start));
            }
            throw new InvalidDataException($"VA {va:x} not in file");
        }

        /// <summary>Bytes of resource type/id in its first language, or null when absent.</summary>
        public static byte[] Resource(byte[] d, int type, int id)
        {
            // Entry value for a numeric key in a resource directory; key -1 takes the first entry.
            long Find(int dir, int key)
            {
                int named = BitConverter.ToUInt16(d, dir + 12);
                int ids = BitConverter.ToUInt16(d, dir + 14);
                for (int i = 0; i < named + ids; i++)
                {
                    int entry = dir + 16 + i * 8;
                    uint name = BitConverter.ToUInt32(d, entry);
                    // Named entries carry the high bit in their name field, so they never match a
                    // numeric key. The value's high bit marks a subdirectory. The long return type
                    // keeps -1 apart from every entry value.
                    if (key < 0 || ((name & 0x80000000u) == 0 && name == key))
                        return BitConverter.ToUInt32(d, entry + 4);
                }
                return -1;
            }

            int pe = BitConverter.ToInt32(d, 0x3c);
            uint imageBase = BitConverter.ToUInt32(d, pe + 24 + 28);
            // This is data directory entry 2, the resource table. Offsets inside its tree are
            // relative to its root.
            uint rsrcRva = BitConverter.ToUInt32(d, pe + 24 + 96 + 16);
            if (rsrcRva == 0) return null;
            int root = FileOffset(d, imageBase + rsrcRva);

            long typeEntry = Find(root, type);
            if (typeEntry < 0 || (typeEntry & 0x80000000L) == 0) return null;
            long idEntry = Find(root + (int)(typeEntry & 0x7fffffffL), id);
            if (idEntry < 0 || (idEntry & 0x80000000L) == 0) return null;
            long languageEntry = Find(root + (int)(idEntry & 0x7fffffffL), -1);
            // The type and id levels must lead to subdirectories and the language level to a data
            // entry; otherwise the result is null.
            if (languageEntry < 0 || (languageEntry & 0x80000000L) != 0) return null;

            int dataEntry = root + (int)languageEntry;
            uint rdataRva = BitConverter.ToUInt32(d, dataEntry);
            uint rdataSize = BitConverter.ToUInt32(d, dataEntry + 4);
            byte[] b2 = new byte[(int)rdataSize];
            Buffer.BlockCopy(d, FileOffset(d, imageBase + rdataRva), b2, 0, (int)rdataSize);
            return b2;
        }

        /// <summary>True when the VA lies in a section's uninitialized tail, past its raw data.</summary>
        public static bool IsZeroFill(byte[] d, uint va)
        {
            int pe = BitConverter.ToInt32(d, 0x3c);
            int nsec = BitConverter.ToUInt16(d, pe + 6), optSize = BitConverter.ToUInt16(d, pe + 20);
            uint imageBase = BitConverter.ToUInt32(d, pe + 24 + 28);
            for (int s = 0; s < nsec; s++)
            {
                int h = pe + 24 + optSize + s * 40;
                uint vsize = BitConverter.ToUInt32(d, h + 8), va2 = BitConverter.ToUInt32(d, h + 12);
                uint raw = BitConverter.ToUInt32(d, h + 16);
                uint start = imageBase + va2;
                if (va >= start && va - start < vsize && va - start >= raw) return true;
            }
            return false;
        }
    }
}
