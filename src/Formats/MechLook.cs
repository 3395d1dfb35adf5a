/*
 * Builds the ordered list of look files to try for a unit and parses one JSON look file into four
 * flash slots. Keys gives the candidate names, Paths turns each into a file under Folder, and
 * Parse reads one file through a WeaponLook.Reader that collects its messages into Warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MW2.Formats
{
    /// <summary>
    /// Per-mech death/destruction look (<c>effects/mechs/&lt;key&gt;.json</c>): the <c>death</c> /
    /// <c>burst</c> / <c>section</c> / <c>blowApart</c> flash slots for one 'Mech. Keys in priority order —
    /// model name, weight class (<c>assault</c>), the generic <c>mech</c>, then <c>unit</c>.
    /// </summary>
    public sealed class MechLook
    {
        public const string Folder = "effects/mechs";

        public readonly List<string> Warnings = new List<string>();
        public string Source;
        public WeaponLook.FlashLook Death, Burst, Section, BlowApart;

        /// <summary>
        /// Returns keys in priority order; only gamepieceType 1 adds the weight class and "mech".
        /// Example: "Atlas", 100 tons, type 1 gives Atlas, assault, mech, unit; any other type
        /// gives Atlas, unit.
        /// </summary>
        public static List<string> Keys(string model, int tons, int gamepieceType)
        {
            var keys = new List<string>();
            void Add(string k)
            {
                // Skips null or empty keys and any key already present ignoring case, so a model
                // named "Unit" is not listed twice.
                if (!string.IsNullOrEmpty(k) && !keys.Exists(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase)))
                { keys.Add(k); }
            }
            Add(model);
            if (gamepieceType == 1)
            {
                // Zero or negative tonnage adds no weight class.
                if (tons > 0) { Add(WeightClass(tons)); }
                Add("mech");
            }
            Add("unit");
            return keys;
        }

        public static string WeightClass(int tons)
        {
            // Bounds are inclusive: 80 is assault, 79 heavy, 40 medium, 39 light.
            return tons >= 80 ? "assault" : tons >= 60 ? "heavy" : tons >= 40 ? "medium" : "light";
        }

        public static List<string> Paths(string model, int tons, int gamepieceType)
        {
            return Keys(model, tons, gamepieceType).ConvertAll(k => Folder + "/" + k + ".json");
        }

        public static MechLook Parse(string text, string source)
        {
            var look = new MechLook { Source = source };
            var o = MiniJson.Parse(text) as Dictionary<string, object>;
            // Any other top-level value, such as an array, throws.
            if (o == null) { throw new MiniJson.Error("the file must hold one { ... } object"); }
            var c = new WeaponLook.Reader(look.Warnings, source != null ? Path.GetDirectoryName(source) : null);
            c.Known(o, "", "death", "burst", "section", "blowApart", "comment");
            look.Death = c.Flash(o, "death");
            look.Burst = c.Flash(o, "burst");
            look.Section = c.Flash(o, "section");
            look.BlowApart = c.Flash(o, "blowApart");
            return look;
        }
    }
}
