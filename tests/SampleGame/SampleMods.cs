using System.IO;

namespace SampleGame
{
    /// <summary>
    /// A sample mod of weapon looks for the sample mission's laser (SMLASER): its shot drawn as a
    /// red streak with a white core and a green light riding on it instead of the original bolt,
    /// a blue laser beam along the shot with lights of its own, a flash at the muzzle in place of
    /// the original one, and a light where the shot strikes.
    /// </summary>
    public static class SampleMods
    {
        /// <summary>The mod's id and its folder's name.</summary>
        public const string Looks = "looks";
        /// <summary>The weapon the look is for: the sample mission's laser, by its table name.</summary>
        public const string Weapon = "SMLASER";
        /// <summary>The shot's streak: its length, width and core (a fraction of the width).</summary>
        public const float BeamLength = 4f, BeamWidth = 0.5f, BeamCore = 0.5f;
        /// <summary>The light riding on the shot.</summary>
        public const float ShotLightRange = 9f, ShotLightIntensity = 2f;
        /// <summary>The laser beam's width and the most lights along it.</summary>
        public const float LaserWidth = 0.2f;
        public const int LaserLights = 2;
        /// <summary>The light where the shot strikes, and for how long.</summary>
        public const float ImpactLightRange = 5f, ImpactLightSeconds = 0.5f;

        /// <summary>The look file: effects/weapons/SMLASER.json.</summary>
        public static string LookJson()
        {
            return "{\n" +
                "  \"comment\": \"the sample laser\",\n" +
                "  \"shot\": { \"hideOriginal\": true,\n" +
                "    \"beam\": { \"length\": 4, \"width\": 0.5, \"color\": \"#ff0000\", \"coreWidth\": 0.5, \"coreColor\": \"#ffffff\" },\n" +
                "    \"light\": { \"color\": \"#00ff00\", \"range\": 9, \"intensity\": 2 } },\n" +
                "  \"laser\": { \"color\": \"#0000ff\", \"width\": 0.2, \"hideShot\": false, \"lights\": { \"max\": 2, \"range\": 10 } },\n" +
                "  \"muzzle\": { \"hideOriginal\": true, \"flash\": { \"size\": 2 } },\n" +
                "  \"impact\": { \"light\": { \"color\": \"#ffff00\", \"range\": 5, \"intensity\": 3, \"time\": 0.5 } }\n" +
                "}\n";
        }

        /// <summary>Writes the mod into its own folder of modsFolder (mod.json and the look);
        /// gives the mod's folder.</summary>
        public static string Write(string modsFolder)
        {
            string dir = Path.Combine(modsFolder, Looks);
            Directory.CreateDirectory(Path.Combine(dir, "effects", "weapons"));
            File.WriteAllText(Path.Combine(dir, "mod.json"), SampleOptions.ModManifest(Looks, "1"));
            File.WriteAllText(Path.Combine(dir, "effects", "weapons", Weapon + ".json"), LookJson());
            return dir;
        }
    }
}
