using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// A mission's line of SKYGND.PAR: ground, fog, sky and light settings.
    /// <para>
    /// The layout is the project's own reading, as nothing in the code fixes the file's form: a
    /// text file, one mission a line. A line starts with the mission prefix (compared ignoring
    /// case); the first line for a prefix is the one used, and lines for other prefixes are
    /// passed over. After the prefix come words of the form name=value, value lists separated by
    /// commas, numbers written with a full stop:
    /// </para>
    /// <code>
    /// TRA1 ground=1 groundrepeat=5000 fog=200,200,200 sky=64,64,255 amb=40,40,40 density=1000,0.2,200 skyanim=0.01,0 globalintensity=128 wa=255,255,255,0,-1,0,1 wb=0,0,0,0,0,0,1
    /// </code>
    /// <list type="bullet">
    /// <item>ground: 1 lays the ground plane, 0 leaves it out.</item>
    /// <item>groundrepeat: the ground texture's repeat length, game units.</item>
    /// <item>fog, sky, amb: fog, sky and ambient colours, red, green, blue, 0 to 255.</item>
    /// <item>density=a,b,c: a is the altitude scale of the fog strength (game units), b its
    /// lower limit, c half the fog distance in game units.</item>
    /// <item>skyanim: the cloud layer's scroll per second, x and y, in texture lengths.</item>
    /// <item>globalintensity: the light intensity, 0 to 128.</item>
    /// <item>wa, wb: the two lights: red, green, blue, then x, y, z in game units, then 1 when
    /// x, y, z is a direction and 0 when it is a point.</item>
    /// </list>
    /// A name that is left out keeps the value of a new SkyGround (zero, false, black); other
    /// names, and words without '=', are passed over.
    /// </summary>
    public sealed class SkyGround
    {
        /// <summary>One of the file's two lights (wa, wb).</summary>
        [Serializable]
        public struct Light
        {
            public Color32 Color;
            /// <summary>A direction, or a point in game units.</summary>
            public Vector3 Vector;
            public bool IsDirection;
        }

        public bool HasGround;
        public float GroundRepeatUnits;
        public Color32 Fog;
        public Color32 Sky;
        public Color32 Ambient;
        /// <summary>x: altitude scale of the fog strength (a); y: its lower limit (b).</summary>
        public Vector2 Density;
        /// <summary>Twice the third density value (c).</summary>
        public float FogDistanceUnits;
        public Vector2 SkyAnim;
        public int GlobalIntensity;
        public Light LightA;
        public Light LightB;

        /// <summary>
        /// The line for <paramref name="prefix"/>; null when the file has none, or there is no
        /// file.
        /// </summary>
        public static SkyGround Load(string path, string prefix)
        {
            if (!File.Exists(path)) return null;
            foreach (string line in File.ReadLines(path))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && string.Equals(words[0], prefix, StringComparison.OrdinalIgnoreCase))
                    return Parse(words);
            }
            return null;
        }

        private static SkyGround Parse(string[] words)
        {
            var s = new SkyGround();
            for (int i = 1; i < words.Length; i++)
            {
                int equals = words[i].IndexOf('=');
                if (equals < 0) continue;
                string[] v = words[i].Substring(equals + 1).Split(',');
                switch (words[i].Substring(0, equals).ToLowerInvariant())
                {
                    case "ground": s.HasGround = Number(v[0]) != 0f; break;
                    case "groundrepeat": s.GroundRepeatUnits = Number(v[0]); break;
                    case "fog": s.Fog = Colour(v); break;
                    case "sky": s.Sky = Colour(v); break;
                    case "amb": s.Ambient = Colour(v); break;
                    case "density":
                        s.Density = new Vector2(Number(v[0]), Number(v[1]));
                        s.FogDistanceUnits = Number(v[2]) * 2f;
                        break;
                    case "skyanim": s.SkyAnim = new Vector2(Number(v[0]), Number(v[1])); break;
                    case "globalintensity": s.GlobalIntensity = int.Parse(v[0], CultureInfo.InvariantCulture); break;
                    case "wa": s.LightA = ReadLight(v); break;
                    case "wb": s.LightB = ReadLight(v); break;
                }
            }
            return s;
        }

        private static Light ReadLight(string[] v)
        {
            return new Light
            {
                Color = Colour(v),
                Vector = new Vector3(Number(v[3]), Number(v[4]), Number(v[5])),
                IsDirection = Number(v[6]) != 0f,
            };
        }

        private static Color32 Colour(string[] v)
        {
            return new Color32(byte.Parse(v[0], CultureInfo.InvariantCulture),
                byte.Parse(v[1], CultureInfo.InvariantCulture),
                byte.Parse(v[2], CultureInfo.InvariantCulture), 255);
        }

        private static float Number(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
