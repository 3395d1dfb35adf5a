using System.Collections.Generic;
using System.IO;

namespace SampleGame
{
    /// <summary>
    /// Writes SKYGND.PAR beside MW2.PRJ in the layout the project reads (see
    /// MW2.Formats.SkyGround): one line per mission prefix, the prefix first, then name=value
    /// words. Every mission gets the same plain settings: a textured ground, light haze, a blue
    /// sky, slowly scrolling clouds and one light shining down.
    /// </summary>
    public static class SkyGroundWriter
    {
        public const string FileName = "SKYGND.PAR";

        /// <summary>The settings written after each prefix.</summary>
        public const string Settings =
            "ground=1 groundrepeat=5000 fog=200,200,200 sky=64,64,255 amb=40,40,40 " +
            "density=1000,0.2,20000 skyanim=0.01,0 globalintensity=128 " +
            "wa=255,255,255,0,-1,0,1 wb=0,0,0,0,-1,0,1";

        /// <summary>The line for one mission prefix.</summary>
        public static string Line(string prefix)
        {
            return prefix + " " + Settings;
        }

        /// <summary>Writes <c>folder/SKYGND.PAR</c> with one line for each prefix.</summary>
        public static void Write(string folder, IEnumerable<string> prefixes)
        {
            var lines = new List<string>();
            foreach (string prefix in prefixes) lines.Add(Line(prefix));
            File.WriteAllLines(Path.Combine(folder, FileName), lines);
        }
    }
}
