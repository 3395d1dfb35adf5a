// Stand-in for Unity: Shader, a named shader and the global shader values (kept, never used to draw).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader known by its name; global values set here are kept in dictionaries.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, Color> GlobalColors = new Dictionary<int, Color>();
        internal static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();
        internal static readonly Dictionary<int, Texture> GlobalTextures = new Dictionary<int, Texture>();
        internal static readonly Dictionary<int, Vector4> GlobalVectors = new Dictionary<int, Vector4>();
        internal static readonly Dictionary<int, Vector4[]> GlobalVectorArrays = new Dictionary<int, Vector4[]>();

        /// <summary>The shader of that name; every name is found, and the same object is given each time.</summary>
        public static Shader Find(string name)
        {
            if (!Shaders.TryGetValue(name ?? "", out Shader shader))
            {
                shader = new Shader();
                shader.name = name;
                Shaders[name ?? ""] = shader;
            }
            return shader;
        }

        /// <summary>A number for a property name: the same name always gives the same number.</summary>
        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
            }
            return id;
        }

        /// <summary>Sets a colour seen by every shader.</summary>
        public static void SetGlobalColor(int nameID, Color value)
        {
            GlobalColors[nameID] = value;
        }

        /// <summary>Sets a colour seen by every shader.</summary>
        public static void SetGlobalColor(string name, Color value)
        {
            GlobalColors[PropertyToID(name)] = value;
        }

        /// <summary>Sets a number seen by every shader.</summary>
        public static void SetGlobalFloat(int nameID, float value)
        {
            GlobalFloats[nameID] = value;
        }

        /// <summary>Sets a number seen by every shader.</summary>
        public static void SetGlobalFloat(string name, float value)
        {
            GlobalFloats[PropertyToID(name)] = value;
        }

        /// <summary>Sets a texture seen by every shader.</summary>
        public static void SetGlobalTexture(int nameID, Texture value)
        {
            GlobalTextures[nameID] = value;
        }

        /// <summary>Sets a vector seen by every shader.</summary>
        public static void SetGlobalVector(int nameID, Vector4 value)
        {
            GlobalVectors[nameID] = value;
        }

        /// <summary>Sets an array of vectors seen by every shader (a copy is kept).</summary>
        public static void SetGlobalVectorArray(string name, Vector4[] values)
        {
            GlobalVectorArrays[PropertyToID(name)] = (Vector4[])values.Clone();
        }
    }
}
