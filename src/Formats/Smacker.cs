/*
 * Decodes an in-memory Smacker video one frame at a time into a palette, a pixel buffer of palette
 * indices and a growing list of 16-bit audio samples. The constructor checks the 104-byte header,
 * reads the size and type of each frame, builds four bit-driven binary trees from the packed tree
 * block and works out where each frame's bytes start. Each NextFrame call then applies, in order,
 * the frame's optional palette chunk, up to seven audio chunks and the video bit stream. Palette
 * and pixels carry over from one call to the next, so frames must be decoded in sequence.
 */
using System;
using System.Collections.Generic;

namespace MW2.Formats
{
    /// <summary>
    /// Decoder for RAD Video SMK2/SMK4 files.
    /// </summary>
    public sealed class Smacker
    {
        /// <summary>
        /// One rate word for each audio track, read from header offsets 72 to 96. For track 0, the
        /// low 24 bits are the rate in Hz, 0x10000000 selects two channels, 0x80000000 selects the
        /// compressed path in NextFrame and 0x20000000 the raw 16-bit path.
        /// </summary>
        public readonly uint[] AudioRate = new uint[7];
        public int Width, Height;
        public int FrameCount;
        public int Flags;
        public int FrameRate;

        /// <summary>RGB, 768 bytes.  Updated by the most recent frame.</summary>
        public readonly byte[] Palette = new byte[768];
        /// <summary>Width*Height bytes, palette index per pixel.</summary>
        public readonly byte[] Pixels;

        /// <summary>16-bit PCM accumulated from the audio chunks.</summary>
        public readonly List<short> Audio = new List<short>();

        /// <summary>Frame duration in milliseconds.</summary>
        public double MillisecondsPerFrame
        {
            // Positive values are milliseconds, negative values are hundredths of a millisecond,
            // and zero falls back to 100 ms. For example, -6667 gives 66.67 ms.
            get { return FrameRate > 0 ? FrameRate : FrameRate < 0 ? -FrameRate / 100.0 : 100; }
        }

        /// <summary>1 or 2.</summary>
        public int AudioChannels { get { return (AudioRate[0] & 0x10000000) == 0 ? 1 : 2; } }

        /// <summary>Playback rate in Hertz, taken from the first audio track.</summary>
        public int AudioHz { get { return (int)AudioRate[0] & 0xFFFFFF; } }

        /// <summary>
        /// The whole file; every offset stored below indexes into this array.
        /// </summary>
        readonly byte[] _d;
        /// <summary>
        /// Parallel per-frame tables filled by the constructor; sizes are clamped so that offset
        /// plus size never passes the end of _d.
        /// </summary>
        readonly int[] _frameOffset, _frameSize;
        readonly byte[] _frameType;
        /// <summary>
        /// Trees for mono block masks, mono block colours, full block pixels and block types, read
        /// in that order from the header tree block.
        /// </summary>
        readonly Tree _mmap, _mclr, _full, _type;
        /// <summary>
        /// Index of the frame the next NextFrame call will decode.
        /// </summary>
        int _next;

        public Smacker(byte[] data)
        {
            _d = data;
            if (data.Length < 104)
                throw new FormatException("Truncated Smacker header");
            if (data[0] != 'S' || data[1] != 'M' || data[2] != 'K' || (data[3] != '2' && data[3] != '4'))
                throw new FormatException("Not a Smacker file");
            // Header fields sit at byte offsets 4 to 20. The product check below keeps
            // Width*Height inside an int, so the Pixels allocation cannot overflow.
            Width = I(4); Height = I(8); FrameCount = I(12); FrameRate = I(16); Flags = I(20);
            if (Width < 0 || Height < 0 || (long)Width * Height > int.MaxValue)
                throw new FormatException("Invalid Smacker dimensions");
            for (int i = 0; i < 7; i++) AudioRate[i] = (uint)I(72 + i * 4);
            int treeLen = I(52);

            // A set bit 0 in Flags adds one more entry to the size and type tables beyond
            // FrameCount.
            long frames = (long)FrameCount + ((Flags & 1) == 0 ? 0 : 1);
            // Each frame entry needs at least 5 bytes, a 4-byte size and a type byte. A count that
            // cannot fit in the bytes after the header is rejected before any table is allocated.
            if (FrameCount < 0 || frames * 5 > data.Length - 104)
                throw new FormatException("Invalid Smacker frame count");
            int n = (int)frames;
            _frameSize = new int[n];
            _frameType = new byte[n];
            _frameOffset = new int[n];
            int p = 104;
            // The low two bits of each stored size are cleared, so only the multiple-of-four part
            // is used as the frame's length.
            for (int i = 0; i < n; i++) { _frameSize[i] = I(p) & ~3; p += 4; }
            for (int i = 0; i < n; i++) _frameType[i] = data[p++];
            // The tree block follows the type bytes and must lie inside the file.
            if (treeLen < 0 || treeLen > data.Length - p)
                throw new FormatException("Invalid Smacker tree size");

            // All four trees come from one bit stream, so they must be read in this order. Header
            // words 56 to 68 give each tree's size, used only as an allocation hint.
            var bits = new BitReader(data, p, treeLen);
            _mmap = Tree.ReadHeaderTree(bits, I(56));
            _mclr = Tree.ReadHeaderTree(bits, I(60));
            _full = Tree.ReadHeaderTree(bits, I(64));
            _type = Tree.ReadHeaderTree(bits, I(68));
            // Frame data starts right after the tree block.
            p += treeLen;
            for (int i = 0; i < n; i++)
            {
                // Sizes are clamped to the bytes left, so a truncated file yields shorter frames
                // instead of offsets past the end. For example, sizes 100 and 50 with 120 bytes
                // left become 100 and 20.
                _frameSize[i] = Math.Max(0, Math.Min(_frameSize[i], data.Length - p));
                _frameOffset[i] = p; p += _frameSize[i];
            }

            // Allocated only after every header check has passed. It persists across frames, so
            // skipped blocks keep earlier pixels.
            Pixels = new byte[Width * Height];
        }

        /// <summary>
        /// Reads a 32-bit integer at byte offset o of the file.
        /// </summary>
        int I(int o) { return BitConverter.ToInt32(_d, o); }

        public int FrameIndex { get { return _next; } }

        public bool NextFrame()
        {
            // Returns false once FrameCount frames have been decoded.
            if (_next >= FrameCount) return false;
            // end bounds every read for this frame. _next is advanced before decoding, so a frame
            // that throws is not attempted again by the next call.
            int o = _frameOffset[_next], end = o + _frameSize[_next];
            byte ft = _frameType[_next];
            _next++;

            // Bit 0 of the frame type marks a palette chunk. Its first byte times four is the
            // chunk's total length including that byte, so a first byte of 3 gives 12 bytes, 11 of
            // them palette data.
            if ((ft & 1) != 0)
            {
                if (o >= end) throw new FormatException("Truncated Smacker frame");
                int sz = _d[o] * 4;
                if (sz > end - o) throw new FormatException("Invalid Smacker palette size");
                DecodePalette(o + 1, o + sz);
                o += sz;
            }
            // Bits 1 to 7 flag audio tracks 0 to 6, and each chunk starts with a 4-byte length
            // that includes itself. Every flagged chunk is stepped over, but only track 0 adds
            // samples to Audio.
            for (int t = 0; t < 7; t++)
            {
                if ((ft & (2 << t)) == 0) continue;
                if (end - o < 4) throw new FormatException("Truncated Smacker frame");
                int sz = I(o);
                if (sz < 0 || sz > end - o) throw new FormatException("Invalid Smacker audio size");
                // The format of track 0 comes from AudioRate[0]: 0x80000000 means compressed, else
                // 0x20000000 means raw 16-bit, else raw unsigned 8-bit widened by (b-128)<<8, so
                // 255 becomes 32512.
                if (t == 0 && (AudioRate[0] & 0x80000000u) != 0)
                    DecodeAudio(o + 4, sz - 4);
                else if (t == 0 && (AudioRate[0] & 0x20000000u) != 0)
                    for (int k = o + 4; k + 1 < o + sz; k += 2) Audio.Add(BitConverter.ToInt16(_d, k));
                else if (t == 0)
                    for (int k = o + 4; k < o + sz; k++) Audio.Add((short)((_d[k] - 128) << 8));
                o += sz;
            }
            // Whatever follows the palette and audio chunks, up to end, is the video bit stream.
            DecodeVideo(new BitReader(_d, o, end - o));
            return true;
        }

        /// <summary>
        /// Expands 6-bit colour components to 8 bits with rounding: 0 maps to 0, 32 to 130 and 63
        /// to 255.
        /// </summary>
        static readonly byte[] Pal6 = BuildPal6();
        static byte[] BuildPal6()
        {
            var d = new byte[64];
            for (int i = 0; i < 64; i++) d[i] = (byte)((i * 255 + 31) / 63);
            return d;
        }

        /// <summary>
        /// Reads copy sources from a snapshot taken before this frame's changes, so copies see the
        /// previous palette even for entries already overwritten. A byte with bit 7 set leaves
        /// (e&amp;0x7F)+1 entries unchanged, so 0x83 skips 4. With bit 6 set, (e&amp;0x3F)+1
        /// entries are copied from the old palette, starting at the index given by the next byte.
        /// Otherwise e and the next two bytes are the 6-bit red, green and blue of one entry.
        /// </summary>
        void DecodePalette(int p, int end)
        {
            var old = (byte[])Palette.Clone();
            for (int col = 0; col < 256 && p < end;)
            {
                int e = _d[p++];
                if ((e & 0x80) != 0)
                {
                    col += (e & 0x7F) + 1;
                }
                else if ((e & 0x40) != 0)
                {
                    // A command cut short by the chunk end stops decoding and leaves the remaining
                    // entries as they were.
                    if (p >= end) break;
                    int s = _d[p++];
                    // Copies stop at the end of either range, so a source index near 255 copies
                    // fewer entries than requested.
                    for (int c = (e & 0x3F) + 1; c-- > 0 && col < 256 && s < 256; col++, s++)
                    { Palette[col * 3] = old[s * 3]; Palette[col * 3 + 1] = old[s * 3 + 1]; Palette[col * 3 + 2] = old[s * 3 + 2]; }
                }
                else
                {
                    if (end - p < 2) break;
                    Palette[col * 3] = Pal6[e & 0x3F];
                    Palette[col * 3 + 1] = Pal6[_d[p++] & 0x3F];
                    Palette[col * 3 + 2] = Pal6[_d[p++] & 0x3F];
                    col++;
                }
            }
        }

        /// <summary>
        /// Maps the 6-bit run field of a type value to a block count: indices 0 to 58 give 1 to 59,
        /// and 59 to 63 give 128, 256, 512, 1024 and 2048.
        /// </summary>
        static readonly int[] BlockRuns = BuildRuns();
        static int[] BuildRuns()
        {
            var r = new int[64];
            for (int i = 0; i < 59; i++) r[i] = i + 1;
            r[59] = 128; r[60] = 256; r[61] = 512; r[62] = 1024; r[63] = 2048;
            return r;
        }

        /// <summary>
        /// Fills Pixels in 4x4 blocks, left to right and top to bottom, driven by values from
        /// _type. The low two bits choose the block kind and bits 2 to 7 index BlockRuns for how
        /// many consecutive blocks it covers. For solid blocks, bits 8 to 15 give the colour, so
        /// 0x1207 fills 2 blocks with colour 0x12.
        /// </summary>
        void DecodeVideo(BitReader bits)
        {
            // The recent-value caches of all four trees restart at zero for every frame.
            _mmap.ResetLast(); _mclr.ResetLast(); _full.ResetLast(); _type.ResetLast();
            // Only whole 4x4 blocks are counted in blocks.
            int bw = Width / 4, blocks = bw * (Height / 4);
            int b = 0, row = Width;
            // The fourth signature byte decides whether full blocks carry the extra sub-mode bits.
            bool twoColour = _d[3] == '4';

            while (b < blocks)
            {
                int t = _type.Get(bits);
                int run = BlockRuns[(t >> 2) & 0x3F];
                switch (t & 3)
                {
                    case 2: // skip
                        // Skipped blocks keep the previous frame's pixels. A run that reaches the
                        // last block simply ends the loop.
                        b += run;
                        break;

                    case 1: // full
                        {
                            int m = 0;
                            // A first bit of 1 gives m=1; 0 then 1 gives m=2; 0 then 0 keeps m=0.
                            if (twoColour) { if (bits.Bit() != 0) m = 1; else if (bits.Bit() != 0) m = 2; }
                            for (; run > 0; run--)
                            {
                                if (b >= blocks) break;
                                // Byte offset of the block's top-left pixel. With Width 320, bw is
                                // 80 and block 85 is in block row 1, column 5, so o = 1*4*320 +
                                // 5*4 = 1300.
                                int o = (b / bw) * 4 * row + (b % bw) * 4;
                                if (m == 0)
                                    for (int r = 0; r < 4; r++)
                                    {
                                        // Each 16-bit value holds two pixels, low byte first. The
                                        // first value read fills the right half of the row and the
                                        // second fills the left half.
                                        int lo = _full.Get(bits), hi = _full.Get(bits);
                                        Pixels[o + 2] = (byte)lo; Pixels[o + 3] = (byte)(lo >> 8);
                                        Pixels[o + 0] = (byte)hi; Pixels[o + 1] = (byte)(hi >> 8);
                                        o += row;
                                    }
                                else if (m == 1)
                                    for (int h = 0; h < 2; h++)
                                    {
                                        // With m=1, each value gives a 2x2 area its colours, low
                                        // byte on the left and high byte on the right, over two
                                        // rows, so two values cover the block.
                                        int sc = _full.Get(bits); byte c = (byte)sc, c2 = (byte)(sc >> 8);
                                        for (int r = 0; r < 2; r++) { Pixels[o + 1] = Pixels[o] = c; Pixels[o + 2] = Pixels[o + 3] = c2; o += row; }
                                    }
                                else
                                    for (int e = 0; e < 2; e++)
                                    {
                                        // With m=2, each pair of values fills one row as in m=0,
                                        // and that row is repeated directly below.
                                        int c0 = _full.Get(bits), c1 = _full.Get(bits);
                                        for (int r = 0; r < 2; r++)
                                        {
                                            Pixels[o + 2] = (byte)c0; Pixels[o + 3] = (byte)(c0 >> 8);
                                            Pixels[o + 0] = (byte)c1; Pixels[o + 1] = (byte)(c1 >> 8);
                                            o += row;
                                        }
                                    }
                                b++;
                            }
                            break;
                        }

                    case 0: // mono
                        for (; run > 0; run--)
                        {
                            if (b >= blocks) break;
                            // _mclr gives two colours: the high byte for set mask bits and the low
                            // byte for clear ones. _mmap gives a 16-bit mask used 4 bits per row
                            // from the low end, with bit 0 the leftmost pixel.
                            int c = _mclr.Get(bits), h = _mmap.Get(bits);
                            byte c0 = (byte)(c >> 8), c1 = (byte)c;
                            int o = (b / bw) * 4 * row + (b % bw) * 4;
                            for (int i = 0; i < 4; i++, h >>= 4)
                            {
                                Pixels[o] = (h & 1) != 0 ? c0 : c1;
                                Pixels[o + 1] = (h & 2) != 0 ? c0 : c1;
                                Pixels[o + 2] = (h & 4) != 0 ? c0 : c1;
                                Pixels[o + 3] = (h & 8) != 0 ? c0 : c1;
                                o += row;
                            }
                            b++;
                        }
                        break;

                    case 3: // solid, colour from the type value's high byte
                        {
                            // The colour comes from the type value itself, so solid runs read no
                            // further bits.
                            byte c = (byte)(t >> 8);
                            while (run-- > 0 && b < blocks)
                            {
                                int o = (b / bw) * 4 * row + (b % bw) * 4;
                                for (int i = 0; i < 4; i++, o += row)
                                    Pixels[o] = Pixels[o + 1] = Pixels[o + 2] = Pixels[o + 3] = c;
                                b++;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The first 4 bytes give the output length in bytes. The bit stream then holds a present
        /// bit, a channel bit (1 for stereo) and a bit choosing 16-bit samples. These are followed
        /// by one small tree per channel, or two per channel for 16-bit data, one for the low byte
        /// and one for the high byte.
        /// </summary>
        void DecodeAudio(int p, int length)
        {
            if (length < 4) return;
            int flags = I(p);
            var bits = new BitReader(_d, p + 4, length - 4);
            if (bits.Bit() == 0) return;            // track unused
            int channels = bits.Bit();
            int interleaved = bits.Bit();

            // 1 tree for mono 8-bit, 2 for stereo 8-bit or mono 16-bit, and 4 for stereo 16-bit.
            var trees = new SmallTree[1 << (channels + interleaved)];
            for (int i = 0; i < trees.Length; i++) trees[i] = SmallTree.Read(bits);

            var last = new int[2];
            if (interleaved != 0)
            {
                // Starting values are read for channel 1 before channel 0 and byte-swapped, so a
                // raw 0x3412 becomes 0x1234. They are emitted as the first samples.
                for (int c = channels; c >= 0; c--) { int w = bits.Bits(16); last[c] = (short)(((w & 0xFF) << 8) | (w >> 8)); }
                for (int c = 0; c <= channels; c++) Audio.Add((short)last[c]);
                // Samples left after the starting values. For example, 8 bytes of stereo 16-bit
                // output is 4 samples, 2 of them starting values, so n is 2.
                int n = flags / 2 - (channels + 1);
                for (int i = 0; i < n; i++)
                {
                    int ch = channels != 0 ? i & 1 : 0;
                    int lo = trees[ch * 2].Get(bits), hi = trees[ch * 2 + 1].Get(bits);
                    // Each delta is built from a low-byte tree and a high-byte tree and added to
                    // the channel's running value. Stereo samples alternate between channel 0 and
                    // channel 1, and each value is cut to 16 bits as it is emitted.
                    last[ch] += (short)(lo | (hi << 8));
                    Audio.Add((short)last[ch]);
                }
            }
            else
            {
                for (int c = channels; c >= 0; c--) last[c] = bits.Bits(8);
                for (int c = 0; c <= channels; c++) Audio.Add((short)((last[c] - 128) << 8));
                int n = flags - (channels + 1);
                for (int i = 0; i < n; i++)
                {
                    int ch = channels != 0 ? i & 1 : 0;
                    // 8-bit deltas are signed bytes, and the running value wraps modulo 256 before
                    // being centred and widened. For example, 200 plus 0xF0 (-16) gives 184,
                    // emitted as 56<<8 = 14336.
                    last[ch] = (last[ch] + (sbyte)trees[ch].Get(bits)) & 0xFF;
                    Audio.Add((short)((last[ch] - 128) << 8));
                }
            }
        }

        /// <summary>
        /// Reads bits least significant first within each byte, from a byte range clamped to the
        /// array. Reads past the end return 0 rather than failing.
        /// </summary>
        private sealed class BitReader
        {
            readonly byte[] _d;
            readonly int _end;
            int _bit;

            public BitReader(byte[] d, int start, int length)
            {
                _d = d;
                _bit = start * 8;
                // The end is clamped to the array length and a negative length counts as zero, so
                // _end never lies beyond the data.
                _end = Math.Min(d.Length, start + Math.Max(0, length)) * 8;
            }
            public int Remaining { get { return _end - _bit; } }
            public int Bit()
            {
                if (_bit >= _end) return 0;
                int r = (_d[_bit >> 3] >> (_bit & 7)) & 1;
                _bit++;
                return r;
            }
            /// <summary>
            /// The first bit read becomes bit 0, so reading 1, 0, 1 gives 5.
            /// </summary>
            public int Bits(int n)
            {
                int v = 0;
                for (int i = 0; i < n; i++) v |= Bit() << i;
                return v;
            }
        }

        /// <summary>
        /// Leaves are stored as their byte value (below 0x100). Inner nodes are stored as 0x100
        /// plus the index of their right child, with the left child directly after the node. A tree
        /// whose leading bit is 0 is empty and decodes every symbol as 0 without reading bits.
        /// </summary>
        private sealed class SmallTree
        {
            readonly List<int> _nodes = new List<int>();
            bool _empty = true;

            public static SmallTree Read(BitReader bits)
            {
                var t = new SmallTree();
                if (bits.Bit() == 0) return t;
                t._empty = false;
                t.ReadNode(bits, 0);
                // The bit after the tree is consumed and ignored.
                bits.Bit();
                return t;
            }

            void ReadNode(BitReader bits, int depth)
            {
                // Bounds the recursion, so very deep input raises FormatException instead of
                // recursing further.
                if (depth > 32) throw new FormatException("Smacker tree too deep");
                if (bits.Bit() == 0)
                    _nodes.Add(bits.Bits(8));
                else
                {
                    int me = _nodes.Count;
                    _nodes.Add(0);
                    ReadNode(bits, depth + 1);
                    // The right child begins where the left subtree ended, so the node is patched
                    // only after the left side has been read.
                    _nodes[me] = 0x100 + _nodes.Count;
                    ReadNode(bits, depth + 1);
                }
            }

            public int Get(BitReader bits)
            {
                if (_empty) return 0;
                // Walks from the root: bit 0 goes to the next entry, the left child, and bit 1
                // jumps to the stored right-child index.
                int p = 0;
                while (_nodes[p] >= 0x100) p = bits.Bit() != 0 ? _nodes[p] - 0x100 : p + 1;
                return _nodes[p];
            }
        }

        /// <summary>
        /// A 16-bit value tree built from a low-byte and a high-byte tree, with
        /// three escape entries that hold the most recently decoded values.
        /// </summary>
        private sealed class Tree
        {
            /// <summary>
            /// Marks an inner node; its low 31 bits hold the number of entries in its left subtree.
            /// </summary>
            const int Node = unchecked((int)0x80000000);
            int[] _values;
            /// <summary>
            /// Indices of the three cache entries in _values; they stay -1 until ReadHeaderTree
            /// assigns them.
            /// </summary>
            readonly int[] _last = { -1, -1, -1 };

            public static Tree ReadHeaderTree(BitReader bits, int size)
            {
                var t = new Tree();
                // A tree with leading bit 0 becomes two zero entries with every cache index on
                // entry 1. Get then always returns 0, and ResetLast still has valid indices.
                if (bits.Bit() == 0)
                {
                    t._values = new[] { 0, 0 };
                    t._last[0] = t._last[1] = t._last[2] = 1;
                    return t;
                }
                var lo = SmallTree.Read(bits);
                var hi = SmallTree.Read(bits);
                // Leaves equal to these three escape values become cache slots, which Get keeps
                // refilled with recent results.
                int e0 = bits.Bits(16), e1 = bits.Bits(16), e2 = bits.Bits(16);
                // Only a preallocation hint, bounded by the bits still available so that a large
                // declared size cannot force a large allocation; size 100 gives 25.
                int capacity = (int)Math.Max(0L, Math.Min((size + 3L) >> 2, bits.Remaining));
                var values = new List<int>(capacity + 4);
                t.ReadBig(bits, lo, hi, e0, e1, e2, values, 0);
                // Consumes the bit that ends the tree.
                bits.Bit();
                // An escape value that never appeared as a leaf still gets an unreachable zero
                // entry, so ResetLast and Get can index all three slots.
                for (int i = 0; i < 3; i++)
                    if (t._last[i] < 0) { t._last[i] = values.Count; values.Add(0); }
                t._values = values.ToArray();
                return t;
            }

            /// <summary>
            /// Appends the subtree in preorder and returns how many entries it used. A leaf takes
            /// one entry. An inner node stores Node | left-subtree size and uses 1 + left + right
            /// entries, so a root with two leaves is [Node|1, a, b] and returns 3.
            /// </summary>
            int ReadBig(BitReader bits, SmallTree lo, SmallTree hi, int e0, int e1, int e2, List<int> values, int depth)
            {
                if (depth > 64) throw new FormatException("Smacker big tree too deep");
                if (bits.Bit() == 0)
                {
                    int v = lo.Get(bits) | (hi.Get(bits) << 8);
                    // Escape leaves record their index and start at 0; their value is filled in
                    // during decoding.
                    if (v == e0) { _last[0] = values.Count; v = 0; }
                    else if (v == e1) { _last[1] = values.Count; v = 0; }
                    else if (v == e2) { _last[2] = values.Count; v = 0; }
                    values.Add(v);
                    return 1;
                }
                int me = values.Count;
                values.Add(0);
                int left = ReadBig(bits, lo, hi, e0, e1, e2, values, depth + 1);
                values[me] = Node | left;
                left++;
                return left + ReadBig(bits, lo, hi, e0, e1, e2, values, depth + 1);
            }

            /// <summary>
            /// Zeroes the three cache slots; DecodeVideo calls this at the start of each frame.
            /// </summary>
            public void ResetLast() { _values[_last[0]] = _values[_last[1]] = _values[_last[2]] = 0; }

            /// <summary>
            /// Bit 1 first skips the left subtree, whose size is stored in the node, then steps
            /// forward; bit 0 steps straight to the left child. With [Node|1, a, b], bit 0 returns
            /// a and bit 1 returns b.
            /// </summary>
            public int Get(BitReader bits)
            {
                int i = 0;
                while ((_values[i] & Node) != 0)
                {
                    if (bits.Bit() != 0) i += (_values[i] & 0x7FFFFFFF);
                    i++;
                }
                int v = _values[i];
                // A result different from the newest cached value shifts the cache: slot 1 moves
                // to slot 2, slot 0 to slot 1, and the result goes into slot 0. Reaching an escape
                // leaf returns that slot's current value.
                if (v != _values[_last[0]])
                {
                    _values[_last[2]] = _values[_last[1]];
                    _values[_last[1]] = _values[_last[0]];
                    _values[_last[0]] = v;
                }
                return v;
            }
        }
    }
}
