using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// The chunk walk of a BWD resource. The file starts with a 12-byte header: "BWD\0", the
    /// size of the whole file (32-bit) and the size of its largest chunk. Chunks follow from
    /// offset 12, each an 8-byte header (a 4-byte tag, NUL-padded, and the chunk's size counting
    /// its own header) and then its body.
    /// </summary>
    public static class BwdChunks
    {
        /// <summary>
        /// Each chunk as (tag, body offset, body length), in file order. The walk ends at the
        /// smaller of the size in the header and the array's length; every chunk needs its 8-byte
        /// header inside that.
        /// </summary>
        public static IEnumerable<(string Tag, int Offset, int Length)> Enumerate(byte[] d)
        {
            if (d.Length < 12) yield break;
            int p = 12, end = Math.Min(BitConverter.ToInt32(d, 4), d.Length);
            while (p + 8 <= end)
            {
                string tag = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0');
                int size = BitConverter.ToInt32(d, p + 4);
                // CPGN always takes a fixed 160 bytes (8 header + 152 body), whatever its size
                // field says, as in Campaign.Decode and Career.LoadRnd.
                if (tag == "CPGN") size = 160;
                // The body length is clipped to the bytes left in the array and never negative,
                // so a body read within it stays inside the array.
                yield return (tag, p + 8, Math.Max(0, Math.Min(size - 8, d.Length - p - 8)));
                // A size under 8 is still yielded, and then the walk ends, so it never stalls
                // or goes backwards.
                if (size < 8) yield break;
                p += size;
            }
        }

        /// <summary>
        /// The text at offset up to its first zero byte, at most max bytes and no further than the
        /// array's end; a full-width field needs no terminator. Each byte becomes the character of
        /// the same number (U+0000 to U+00FF). A max of 0 or less gives "".
        /// </summary>
        public static string ReadString(byte[] d, int offset, int max)
        {
            var sb = new StringBuilder();
            for (int i = offset; i < offset + max && i < d.Length && d[i] != 0; i++) sb.Append((char)d[i]);
            return sb.ToString();
        }
    }
}
