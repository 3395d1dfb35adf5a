using System;
using System.IO;

namespace MW2.Formats
{
    /// <summary>
    /// MW2SND.CFG: 21 little-endian DWORDs, starting with four sound levels
    /// and a flags word.
    /// </summary>
    public sealed class SoundConfig
    {
        public readonly int[] Word = new int[21];

        public int Betty { get { return Word[0]; } set { Word[0] = value; } }
        public int Effects { get { return Word[1]; } set { Word[1] = value; } }
        public int Voice { get { return Word[2]; } set { Word[2] = value; } }
        public int Music { get { return Word[3]; } set { Word[3] = value; } }
        public int Flags { get { return Word[4]; } set { Word[4] = value; } }

        public const int Words = 21;

        /// <summary>
        /// A per-user folder.  The copy there takes precedence over the game
        /// folder's when it exists.
        /// </summary>
        public static string UserFolder;

        /// <summary>
        /// Absent configuration: 65536 levels all round, flags 11, words 5..9
        /// set to 1 and word 13 set to 8.
        /// </summary>
        public static SoundConfig Defaults()
        {
            var c = new SoundConfig();
            // 0x10000 is 65536.
            c.Word[0] = c.Word[1] = c.Word[2] = c.Word[3] = 0x10000;
            c.Word[4] = 11;
            for (int i = 5; i <= 9; i++) c.Word[i] = 1;
            c.Word[13] = 8;
            return c;
        }

        public static SoundConfig Parse(byte[] data)
        {
            var c = new SoundConfig();
            // Words beyond the data stay 0, and extra bytes are ignored.
            for (int i = 0; i < Words && i * 4 + 4 <= data.Length; i++)
                c.Word[i] = BitConverter.ToInt32(data, i * 4);
            return c;
        }

        /// <summary>Exactly 84 bytes.</summary>
        public byte[] ToBytes()
        {
            var d = new byte[Words * 4];
            for (int i = 0; i < Words; i++)
                BitConverter.GetBytes(Word[i]).CopyTo(d, i * 4);
            return d;
        }

        /// <summary>Writes MW2SND.CFG.  Returns false only on an I/O failure.</summary>
        public bool Save(string folder)
        {
            // An empty folder also returns false. Exceptions other than I/O and access failures
            // propagate.
            if (string.IsNullOrEmpty(folder)) return false;
            try { Directory.CreateDirectory(folder); File.WriteAllBytes(Path.Combine(folder, "MW2SND.CFG"), ToBytes()); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// The user folder's copy takes precedence over the game folder's copy
        /// when one exists.
        /// </summary>
        public static SoundConfig Load(string gameFolder)
        {
            string path = string.IsNullOrEmpty(gameFolder) ? null : Path.Combine(gameFolder, "MW2SND.CFG");
            // The user copy wins whenever it exists, even with no game folder.
            if (!string.IsNullOrEmpty(UserFolder) && File.Exists(Path.Combine(UserFolder, "MW2SND.CFG")))
                path = Path.Combine(UserFolder, "MW2SND.CFG");
            if (path == null || !File.Exists(path)) return Defaults();
            var bytes = File.ReadAllBytes(path);
            // A file shorter than 84 bytes is treated as absent instead of giving zeroed levels.
            return bytes.Length >= 84 ? Parse(bytes) : Defaults();
        }
    }
}
