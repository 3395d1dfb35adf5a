// Stand-in for Unity: Material, a shader with its property values (kept in dictionaries, draws nothing).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader and the values of its properties; the values are kept, nothing is drawn.</summary>
    public class Material : Object
    {
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int MainColor = Shader.PropertyToID("_Color");

        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> _scales = new Dictionary<int, Vector2>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        /// <summary>Makes a material that uses the shader.</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
            renderQueue = -1;
        }

        /// <summary>Makes a copy of a material: its shader, name and every value.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._vectors) _vectors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._offsets) _offsets[kv.Key] = kv.Value;
            foreach (var kv in source._scales) _scales[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        /// <summary>The shader the material uses.</summary>
        public Shader shader { get; set; }

        /// <summary>The draw order queue (-1: the shader's own).</summary>
        public int renderQueue { get; set; }

        /// <summary>The main colour, property "_Color" (white until set).</summary>
        public Color color
        {
            get { return GetColor(MainColor); }
            set { SetColor(MainColor, value); }
        }

        /// <summary>The main texture, property "_MainTex".</summary>
        public Texture mainTexture
        {
            get { return GetTexture(MainTex); }
            set { SetTexture(MainTex, value); }
        }

        /// <summary>The offset of the main texture's coordinates.</summary>
        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset(MainTex); }
            set { SetTextureOffset(MainTex, value); }
        }

        /// <summary>The scale of the main texture's coordinates.</summary>
        public Vector2 mainTextureScale
        {
            get { return GetTextureScale(MainTex); }
            set { SetTextureScale(MainTex, value); }
        }

        /// <summary>True when a value was set for the property on this material.</summary>
        public bool HasProperty(int nameID)
        {
            return _floats.ContainsKey(nameID) || _colors.ContainsKey(nameID) || _vectors.ContainsKey(nameID)
                || _textures.ContainsKey(nameID) || _offsets.ContainsKey(nameID) || _scales.ContainsKey(nameID);
        }

        /// <summary>True when a value was set for the property on this material.</summary>
        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        /// <summary>Activates a shader pass for GL drawing; there is no device, so it always succeeds.</summary>
        public bool SetPass(int pass)
        {
            return true;
        }

        /// <summary>Sets a number property.</summary>
        public void SetFloat(string name, float value)
        {
            _floats[Shader.PropertyToID(name)] = value;
        }

        /// <summary>Sets a number property.</summary>
        public void SetFloat(int nameID, float value)
        {
            _floats[nameID] = value;
        }

        /// <summary>Sets an integer property (kept as a number, as Unity does).</summary>
        public void SetInt(string name, int value)
        {
            _floats[Shader.PropertyToID(name)] = value;
        }

        /// <summary>A number property (0 when never set).</summary>
        public float GetFloat(string name)
        {
            return GetFloat(Shader.PropertyToID(name));
        }

        /// <summary>A number property (0 when never set).</summary>
        public float GetFloat(int nameID)
        {
            return _floats.TryGetValue(nameID, out float v) ? v : 0f;
        }

        /// <summary>Sets a colour property.</summary>
        public void SetColor(string name, Color value)
        {
            _colors[Shader.PropertyToID(name)] = value;
        }

        /// <summary>Sets a colour property.</summary>
        public void SetColor(int nameID, Color value)
        {
            _colors[nameID] = value;
        }

        /// <summary>A colour property (white when never set).</summary>
        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        /// <summary>A colour property (white when never set).</summary>
        public Color GetColor(int nameID)
        {
            return _colors.TryGetValue(nameID, out Color c) ? c : new Color(1f, 1f, 1f, 1f);
        }

        /// <summary>Sets a vector property.</summary>
        public void SetVector(string name, Vector4 value)
        {
            _vectors[Shader.PropertyToID(name)] = value;
        }

        /// <summary>A vector property (zero when never set).</summary>
        public Vector4 GetVector(string name)
        {
            return _vectors.TryGetValue(Shader.PropertyToID(name), out Vector4 v) ? v : new Vector4(0f, 0f, 0f, 0f);
        }

        /// <summary>Sets a texture property.</summary>
        public void SetTexture(int nameID, Texture value)
        {
            _textures[nameID] = value;
        }

        /// <summary>Sets a texture property.</summary>
        public void SetTexture(string name, Texture value)
        {
            _textures[Shader.PropertyToID(name)] = value;
        }

        /// <summary>A texture property (null when never set).</summary>
        public Texture GetTexture(int nameID)
        {
            return _textures.TryGetValue(nameID, out Texture t) ? t : null;
        }

        /// <summary>A texture property (null when never set).</summary>
        public Texture GetTexture(string name)
        {
            return GetTexture(Shader.PropertyToID(name));
        }

        /// <summary>Sets the offset of a texture property's coordinates.</summary>
        public void SetTextureOffset(int nameID, Vector2 value)
        {
            _offsets[nameID] = value;
        }

        /// <summary>The offset of a texture property's coordinates (zero when never set).</summary>
        public Vector2 GetTextureOffset(int nameID)
        {
            return _offsets.TryGetValue(nameID, out Vector2 v) ? v : new Vector2(0f, 0f);
        }

        /// <summary>Sets the scale of a texture property's coordinates.</summary>
        public void SetTextureScale(int nameID, Vector2 value)
        {
            _scales[nameID] = value;
        }

        /// <summary>The scale of a texture property's coordinates (one when never set).</summary>
        public Vector2 GetTextureScale(int nameID)
        {
            return _scales.TryGetValue(nameID, out Vector2 v) ? v : new Vector2(1f, 1f);
        }

        /// <summary>Turns a shader keyword on.</summary>
        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }

        /// <summary>Turns a shader keyword off.</summary>
        public void DisableKeyword(string keyword)
        {
            _keywords.Remove(keyword);
        }
    }
}
