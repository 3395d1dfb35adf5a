using System.IO;

namespace MW2.Formats
{
    /// <summary>
    /// The optional MW2DIF.CFG switches file: 23 bytes. It is read from the user folder when that
    /// folder holds one, else from the game folder.
    /// </summary>
    public sealed class DifficultyConfig
    {
        /// <summary>A folder checked for MW2DIF.CFG before the game folder.</summary>
        public static string UserFolder;

        /// <summary>The file's size in bytes.</summary>
        public const int Size = 23;

        public readonly byte[] Bytes = new byte[Size];

        public bool UnlimitedAmmo => Bytes[0] != 0;
        public bool Invulnerable => Bytes[1] != 0;
        public bool AreaDamageToUnits => Bytes[2] != 0;
        public bool LandingDamage => Bytes[3] != 0;
        public bool PlayerHeat => Bytes[4] != 0;
        /// <summary>Difficulty is a signed byte.</summary>
        public int Difficulty => unchecked((sbyte)Bytes[5]);
        public bool RadarKeys => Bytes[9] != 0;

        /// <summary>
        /// A missing file leaves every byte 0. Bytes 11..22 are always cleared, and radar keys, area
        /// damage to units and landing damage are always switched on.
        /// </summary>
        public static DifficultyConfig Load(string gameFolder)
        {
            // A missing or unreadable folder name leaves primary null, so only the user folder can
            // supply the file.
            var cfg = new DifficultyConfig();
            string primary = string.IsNullOrEmpty(gameFolder) ? null : Path.Combine(gameFolder, "MW2DIF.CFG");
            string file = primary;
            // A file in the user folder wins even when the game folder also holds one.
            if (!string.IsNullOrEmpty(UserFolder) && File.Exists(Path.Combine(UserFolder, "MW2DIF.CFG")))
                file = Path.Combine(UserFolder, "MW2DIF.CFG");
            if (file != null && File.Exists(file))
            {
                byte[] d = File.ReadAllBytes(file);
                // A short file leaves the remaining bytes 0; bytes past 23 are ignored.
                System.Array.Copy(d, cfg.Bytes, System.Math.Min(d.Length, Size));
            }
            // These run after the copy, so no file can set bytes 11..22.
            for (int i = 11; i < 15 && i < Size; i++) cfg.Bytes[i] = 0;
            for (int i = 15; i < 19 && i < Size; i++) cfg.Bytes[i] = 0;
            for (int i = 19; i < Size && i < Size; i++) cfg.Bytes[i] = 0;
            // These are forced after the copy, so a 0 in the file is overridden.
            cfg.Bytes[9] = 1;   // radar keys
            cfg.Bytes[2] = 1;   // area damage to units
            cfg.Bytes[3] = 1;   // landing damage
            return cfg;
        }
    }
}
