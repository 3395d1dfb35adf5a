using System;
using System.Collections.Generic;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// Builds a BWD resource: the 12-byte header ("BWD\0", the file's size, the largest chunk's
    /// size) and then the chunks in the order added, each a 4-byte tag (NUL-padded), its size
    /// counting the 8-byte chunk header, and its body.
    /// </summary>
    public sealed class BwdWriter
    {
        readonly List<(string Tag, byte[] Body)> _chunks = new List<(string, byte[])>();

        /// <summary>A writer holding a BWD resource's chunks again, in order, each body passed
        /// through map (a null answer leaves the chunk out).</summary>
        public static BwdWriter From(byte[] bwd, Func<string, byte[], byte[]> map)
        {
            var w = new BwdWriter();
            for (int p = 12; p + 8 <= bwd.Length; p += BitConverter.ToInt32(bwd, p + 4))
            {
                var body = new byte[BitConverter.ToInt32(bwd, p + 4) - 8];
                Buffer.BlockCopy(bwd, p + 8, body, 0, body.Length);
                string tag = SampleCareer.Ascii(bwd, p, 4);
                byte[] kept = map(tag, body);
                if (kept != null) w.Add(tag, kept);
            }
            return w;
        }

        /// <summary>Appends a chunk; the tag is at most 4 ASCII characters.</summary>
        public BwdWriter Add(string tag, byte[] body)
        {
            if (tag.Length > 4) throw new ArgumentException("a tag has at most 4 characters: " + tag);
            _chunks.Add((tag, body));
            return this;
        }

        /// <summary>The resource's bytes.</summary>
        public byte[] ToBytes()
        {
            int size = 12, max = 0;
            foreach (var c in _chunks)
            {
                size += 8 + c.Body.Length;
                max = Math.Max(max, 8 + c.Body.Length);
            }
            var d = new byte[size];
            Encoding.ASCII.GetBytes("BWD\0", 0, 4, d, 0);
            Put32(d, 4, size);
            Put32(d, 8, max);
            int p = 12;
            foreach (var c in _chunks)
            {
                Encoding.ASCII.GetBytes(c.Tag, 0, c.Tag.Length, d, p);
                Put32(d, p + 4, 8 + c.Body.Length);
                Buffer.BlockCopy(c.Body, 0, d, p + 8, c.Body.Length);
                p += 8 + c.Body.Length;
            }
            return d;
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
