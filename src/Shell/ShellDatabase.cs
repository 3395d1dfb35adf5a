using System;
using System.IO;

namespace MW2.Shell
{
    /// <summary>The shell's screen database: an index plus one LZSS blob per screen. Its entries
    /// run back to back, so a size is the next offset minus its own.</summary>
    public sealed class ShellDatabase
    {
        /// <summary>Maps `shell/backgrounds/<database>/<n>.pcx` (the database's basename,
        /// lower-cased) to a loose file that overrides screen <c>n</c>, or returns null to
        /// unpack the screen from the database.</summary>
        public static Func<string, string> ResolvePicture;

        readonly string _pictureFolder;
        readonly byte[] _d;
        readonly int[] _offset, _size;

        public int Count => _offset.Length;

        /// <summary>The entries holding the 7- and 11-point shell fonts (Mw2Shell's Font7 and Font11).</summary>
        public const int SlotFont7 = 7, SlotFont11 = 11;

        public ShellDatabase(string path)
        {
            _pictureFolder = "shell/backgrounds/" + Path.GetFileNameWithoutExtension(path).ToLowerInvariant() + "/";
            _d = File.ReadAllBytes(path);
            // The header is a 32-bit count followed by that many 32-bit offsets.
            int n = BitConverter.ToInt32(_d, 0);
            _offset = new int[n];
            _size = new int[n];
            for (int i = 0; i < n; i++)
                _offset[i] = BitConverter.ToInt32(_d, 4 + i * 4);
            for (int i = 0; i < n; i++)
                _size[i] = (i + 1 < n ? _offset[i + 1] : _d.Length) - _offset[i];
        }

        /// <summary>The packed blob of screen <paramref name="n"/> (1-based).</summary>
        public byte[] Raw(int n)
        {
            if (n < 1 || n > Count) return null;
            byte[] r = new byte[_size[n - 1]];
            Buffer.BlockCopy(_d, _offset[n - 1], r, 0, r.Length);
            return r;
        }

        /// <summary>Screen N (1-based) unpacked — a loose file overriding the database when the
        /// resolver gives one, else the LZSS blob decompressed.</summary>
        public byte[] Unpack(int n)
        {
            if (n < 1 || n > Count) return null;
            // The key uses the lower-cased database basename and the 1-based screen number.
            string alt = ResolvePicture?.Invoke(_pictureFolder + n + ".pcx");
            if (alt != null) return File.ReadAllBytes(alt);

            int p = _offset[n - 1];
            int end = p + _size[n - 1];

            // The first 32-bit word is the unpacked size; decoding stops there.
            int outSize = BitConverter.ToInt32(_d, p);
            p += 4;

            const int Win = 4096;
            var win = new byte[Win];
            int wp = 0, o = 0;
            int cmd = 0;
            var outp = new byte[outSize];

            // Decoding stops at outSize or at the blob's end. A short blob leaves the rest zero.
            while (o < outSize && p < end)
            {
                // Flags are read LSB first. The 0xFF00 ones act as a counter: after eight shifts
                // bit 8 is clear, and a new flag byte is read.
                cmd >>= 1;
                if ((cmd & 0x100) == 0) cmd = _d[p++] | 0xFF00;
                if ((cmd & 1) != 0)                       // literal
                {
                    byte b = _d[p++];
                    win[wp] = b; outp[o++] = b;
                    // The window starts zero-filled at position 0 and wraps at 4096.
                    wp = (wp + 1) & 4095;
                }
                else                                      // window reference
                {
                    // Little-endian: the low 12 bits give the window position, the top 4 give
                    // length - 3, so copies run 3..18 bytes.
                    int code = _d[p] | (_d[p + 1] << 8); p += 2;
                    int rp = code & 4095;
                    int n2 = ((code >> 12) & 15) + 3;
                    // The copy may overlap what it is writing, which repeats bytes, and it never
                    // passes outSize.
                    for (int i = 0; i < n2 && o < outSize; i++)
                    {
                        byte b = win[rp];
                        win[wp] = b; outp[o++] = b;
                        wp = (wp + 1) & 4095;
                        rp = (rp + 1) & 4095;
                    }
                }
            }

            return outp;
        }
    }
}
