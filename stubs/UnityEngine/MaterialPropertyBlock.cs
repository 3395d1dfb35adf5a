// Stand-in for Unity: MaterialPropertyBlock, per-renderer property values (kept in dictionaries).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Property values that a renderer applies over its materials; kept, never drawn.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        /// <summary>Removes every value.</summary>
        public void Clear()
        {
            _floats.Clear();
            _colors.Clear();
            _vectors.Clear();
            _textures.Clear();
        }

        /// <summary>Sets a number value.</summary>
        public void SetFloat(string name, float value)
        {
            _floats[Shader.PropertyToID(name)] = value;
        }

        /// <summary>Sets a number value.</summary>
        public void SetFloat(int nameID, float value)
        {
            _floats[nameID] = value;
        }

        /// <summary>A number value (0 when never set).</summary>
        public float GetFloat(string name)
        {
            return GetFloat(Shader.PropertyToID(name));
        }

        /// <summary>A number value (0 when never set).</summary>
        public float GetFloat(int nameID)
        {
            return _floats.TryGetValue(nameID, out float v) ? v : 0f;
        }

        /// <summary>Sets a colour value.</summary>
        public void SetColor(string name, Color value)
        {
            _colors[Shader.PropertyToID(name)] = value;
        }

        /// <summary>A colour value (transparent black when never set).</summary>
        public Color GetColor(string name)
        {
            return _colors.TryGetValue(Shader.PropertyToID(name), out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        }

        /// <summary>Sets a vector value.</summary>
        public void SetVector(string name, Vector4 value)
        {
            _vectors[Shader.PropertyToID(name)] = value;
        }

        /// <summary>A vector value (zero when never set).</summary>
        public Vector4 GetVector(string name)
        {
            return _vectors.TryGetValue(Shader.PropertyToID(name), out Vector4 v) ? v : new Vector4(0f, 0f, 0f, 0f);
        }

        /// <summary>Sets a texture value.</summary>
        public void SetTexture(string name, Texture value)
        {
            _textures[Shader.PropertyToID(name)] = value;
        }

        /// <summary>
        /// Replaces this block's values with a copy of another's, as Renderer.SetPropertyBlock and
        /// GetPropertyBlock do.
        /// </summary>
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null)
            {
                return;
            }
            foreach (var kv in other._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in other._vectors) _vectors[kv.Key] = kv.Value;
            foreach (var kv in other._textures) _textures[kv.Key] = kv.Value;
        }
    }
}
