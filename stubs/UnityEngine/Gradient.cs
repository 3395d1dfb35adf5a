// Stand-in for Unity: Gradient and its keys, a colour ramp over 0..1.
using System;

namespace UnityEngine
{
    /// <summary>How a gradient goes between its keys.</summary>
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
    }

    /// <summary>An alpha value at a time of a gradient.</summary>
    public struct GradientAlphaKey
    {
        /// <summary>The alpha.</summary>
        public float alpha;

        /// <summary>The time, 0..1.</summary>
        public float time;

        /// <summary>An alpha key.</summary>
        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>A colour at a time of a gradient.</summary>
    public struct GradientColorKey
    {
        /// <summary>The colour.</summary>
        public Color color;

        /// <summary>The time, 0..1.</summary>
        public float time;

        /// <summary>A colour key.</summary>
        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    /// <summary>A colour ramp made of colour keys and alpha keys.</summary>
    public sealed class Gradient
    {
        private GradientColorKey[] _colorKeys =
        {
            new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f),
            new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f),
        };

        private GradientAlphaKey[] _alphaKeys =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f),
        };

        /// <summary>How the gradient goes between its keys.</summary>
        public GradientMode mode { get; set; } = GradientMode.Blend;

        /// <summary>A copy of the colour keys.</summary>
        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])_colorKeys.Clone(); }
            set { _colorKeys = Sorted(value); }
        }

        /// <summary>A copy of the alpha keys.</summary>
        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])_alphaKeys.Clone(); }
            set { _alphaKeys = Sorted(value); }
        }

        /// <summary>Replaces both sets of keys.</summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = Sorted(colorKeys);
            _alphaKeys = Sorted(alphaKeys);
        }

        private static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            var copy = (GradientColorKey[])keys.Clone();
            Array.Sort(copy, (x, y) => x.time.CompareTo(y.time));
            return copy;
        }

        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            var copy = (GradientAlphaKey[])keys.Clone();
            Array.Sort(copy, (x, y) => x.time.CompareTo(y.time));
            return copy;
        }
    }
}
