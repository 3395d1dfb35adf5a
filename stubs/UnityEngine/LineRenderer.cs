// Stand-in for Unity: LineRenderer, a line through points (its values are kept; nothing is drawn).
using System;

namespace UnityEngine
{
    /// <summary>Which way a line's width faces.</summary>
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1,
    }

    /// <summary>How a texture is laid along a line.</summary>
    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
    }

    /// <summary>A line through a list of points; the points and settings are kept, nothing is drawn.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f) };

        /// <summary>Whether the points are in world space (else in the transform's space).</summary>
        public bool useWorldSpace { get; set; } = true;

        /// <summary>The colour at the start of the line.</summary>
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>The colour at the end of the line.</summary>
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>A factor on the line's width.</summary>
        public float widthMultiplier { get; set; } = 1f;

        /// <summary>The colour along the line.</summary>
        public Gradient colorGradient { get; set; } = new Gradient();

        /// <summary>Vertices rounding each end of the line.</summary>
        public int numCapVertices { get; set; }

        /// <summary>Which way the line's width faces.</summary>
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        /// <summary>How a texture is laid along the line.</summary>
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        /// <summary>How many points the line has; a new count keeps the first points and adds zeros.</summary>
        public int positionCount
        {
            get { return _positions.Length; }
            set { Array.Resize(ref _positions, Math.Max(0, value)); }
        }

        /// <summary>Sets a point of the line; an index outside the count is ignored.</summary>
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                return;
            }
            _positions[index] = position;
        }

        /// <summary>A point of the line.</summary>
        public Vector3 GetPosition(int index)
        {
            return _positions[index];
        }
    }
}
