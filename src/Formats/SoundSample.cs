/*
 * Turns an SNDS resource into floating-point samples in -1..1 with a rate and a channel count.
 * Decode checks the four-byte tag and hands off to one of two decoders. One decodes SFLX blocks
 * into a reused byte row and widens them. The other walks RIFF chunks and converts 8- or 16-bit
 * PCM. Failed checks raise InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// A decoded SNDS sample.  The resource is either an "SFLX" stream
    /// (block-based delta coding, 11 kHz mono) or a RIFF/WAVE.
    /// </summary>
    public sealed class SoundSample
    {
        public int Rate;            // Hertz
        public int Channels;
        public float[] Samples;     // interleaved, -1..1

        public static SoundSample Decode(byte[] data)
        {
            if (data == null || data.Length < 14) throw new InvalidDataException("Short SNDS resource");
            string m = Encoding.ASCII.GetString(data, 0, 4);
            if (m == "SFLX") return DecodeSflx(data);
            if (m == "RIFF") return DecodeWave(data);
            throw new InvalidDataException("Unknown SNDS format: " + m);
        }

        static SoundSample DecodeSflx(byte[] data)
        {
            // The block count is at offset 8, the block size at 12, and block data begins at 14.
            // The 20,000,000-sample cap bounds the output allocation.
            int blocks = BitConverter.ToInt32(data, 8), blockSize = BitConverter.ToUInt16(data, 12);
            if (blocks < 1 || blockSize < 2 || blockSize > 4096 || (long)blocks * blockSize > 20000000L)
                throw new InvalidDataException("Invalid SFLX block dimensions");
            var output = new float[blocks * blockSize];
            var row = new byte[blockSize];
            int position = 14, state = 0;
            for (int block = 0; block < blocks; block++)
            {
                if (position >= data.Length) throw new InvalidDataException("Truncated SFLX block");
                byte header = data[position++];
                // The top two header bits choose 1, 2 or 4 output samples per stored one, and the
                // low four bits choose the mode. A row holds blockSize >> scale stored samples.
                int scale = header >> 6, mode = header & 0xF;
                if (scale > 2) throw new InvalidDataException("Invalid SFLX scale");
                int rowSamples = blockSize >> scale;
                // Mode 0 is silence and resets the delta state. Mode 5 copies raw unsigned bytes
                // and takes the state from the last one. Mode 1 reads nothing and reuses the row
                // buffer as the previous block left it.
                if (mode == 0) { for (int i = 0; i < rowSamples; i++) row[i] = 128; state = 0; }
                else if (mode == 5) { Require(data, position, rowSamples); Buffer.BlockCopy(data, position, row, 0, rowSamples); position += rowSamples; state = row[rowSamples - 1] - 128; }
                else if (mode >= 2 && mode <= 4)
                {
                    // Modes 2 to 4 use 1-, 2- or 4-bit symbols that index a table of 2, 4 or 16
                    // deltas, each stored as a byte b meaning b*2-128.
                    int bits = mode == 2 ? 1 : mode == 3 ? 2 : 4, count = 1 << bits;
                    Require(data, position, count + (rowSamples * bits + 7) / 8);
                    var deltas = new int[count];
                    for (int i = 0; i < count; i++) deltas[i] = data[position++] * 2 - 128;
                    int bitsStart = position;
                    for (int i = 0; i < rowSamples; i++)
                    {
                        // Symbols are packed least significant bit first; since the width divides
                        // 8, no symbol straddles two bytes.
                        int p = i * bits, symbol = (data[bitsStart + (p >> 3)] >> (p & 7)) & (count - 1);
                        // The running state is clamped to -127..127, so state+128 always fits a
                        // byte; state 120 plus delta 32 gives 127.
                        state = Math.Max(-127, Math.Min(127, state + deltas[symbol]));
                        row[i] = (byte)(state + 128);
                    }
                    position += (rowSamples * bits + 7) / 8;
                }
                else if (mode != 1) throw new InvalidDataException("Unknown SFLX block mode " + mode);
                // Scale 1 writes pairs of (sample, average with the next sample) starting from the
                // end, so each source is read before it is overwritten. The last sample pairs with
                // itself, so [100, 120] becomes [100, 110, 120, 120].
                if (scale == 1)
                    // Upsampled in place, from the end of the row.
                    for (int i = rowSamples - 1; i >= 0; i--)
                    {
                        int a = row[i], b = row[Math.Min(i + 1, rowSamples - 1)];
                        row[i * 2] = (byte)a;
                        row[i * 2 + 1] = (byte)((a + b) >> 1);
                    }
                else if (scale == 2)
                    for (int i = rowSamples - 1; i >= 0; i--)
                    {
                        // Scale 2 writes the sample followed by the quarter, half and
                        // three-quarter points toward the next sample.
                        int a = row[i], b = row[Math.Min(i + 1, rowSamples - 1)], middle = (a + b) >> 1;
                        row[i * 4] = (byte)a; row[i * 4 + 1] = (byte)((middle + a) >> 1);
                        row[i * 4 + 2] = (byte)middle; row[i * 4 + 3] = (byte)((middle + b) >> 1);
                    }
                // Unsigned bytes are centred on 128: 0 becomes -1 and 255 becomes 127/128.
                for (int i = 0; i < blockSize; i++) output[block * blockSize + i] = (row[i] - 128) / 128f;
            }
            // SFLX output from this method is always 11025 Hz mono.
            return new SoundSample { Rate = 11025, Channels = 1, Samples = output };
        }

        static SoundSample DecodeWave(byte[] data)
        {
            if (Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new InvalidDataException("Not a WAV resource");

            int rate = 0, channels = 0, bits = 0, dataOffset = -1, dataLength = 0;
            int position = 12;
            // Each chunk is a 4-byte id and a 32-bit length, with a pad byte skipped after odd
            // lengths. When a chunk type repeats, the last fmt or data chunk seen wins.
            while (position + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, position, 4);
                int length = BitConverter.ToInt32(data, position + 4);
                position += 8;
                if (length < 0 || length > data.Length - position) throw new InvalidDataException("Invalid WAV chunk");
                if (id == "fmt " && length >= 16)
                {
                    // Only format tag 1 is accepted; channels, rate and bits per sample come from
                    // fixed offsets in the fmt chunk.
                    if (BitConverter.ToUInt16(data, position) != 1)
                        throw new InvalidDataException("WAV is not PCM");
                    channels = BitConverter.ToUInt16(data, position + 2);
                    rate = BitConverter.ToInt32(data, position + 4);
                    bits = BitConverter.ToUInt16(data, position + 14);
                }
                else if (id == "data")
                {
                    dataOffset = position;
                    dataLength = length;
                }
                position += length + (length & 1);
            }

            if (dataOffset < 0 || rate < 1000 || channels < 1 || channels > 2 || (bits != 8 && bits != 16))
                throw new InvalidDataException("Unsupported WAV sample");

            // Samples stay interleaved as stored, so 10 bytes of 16-bit data give 5 values. 8-bit
            // data is unsigned around 128, while 16-bit data is signed and divided by 32768.
            int count = dataLength / (bits / 8);
            var samples = new float[count];
            for (int i = 0; i < count; i++)
                samples[i] = bits == 8 ? (data[dataOffset + i] - 128) / 128f
                    : BitConverter.ToInt16(data, dataOffset + i * 2) / 32768f;
            return new SoundSample { Rate = rate, Channels = channels, Samples = samples };
        }
        /// <summary>
        /// Written as start &gt; Length - count so the comparison cannot overflow.
        /// </summary>
        static void Require(byte[] data, int start, int count)
        { if (start < 0 || count < 0 || start > data.Length - count) throw new InvalidDataException("Truncated SFLX data"); }
    }
}
