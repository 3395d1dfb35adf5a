// Stand-in for Unity: RectInt, an integer rectangle.
using System;

namespace UnityEngine
{
    /// <summary>A rectangle of whole numbers given by its lowest corner and size.</summary>
    public struct RectInt : IEquatable<RectInt>
    {
        private int m_XMin;
        private int m_YMin;
        private int m_Width;
        private int m_Height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            m_XMin = xMin;
            m_YMin = yMin;
            m_Width = width;
            m_Height = height;
        }

        public int x
        {
            get { return m_XMin; }
            set { m_XMin = value; }
        }

        public int y
        {
            get { return m_YMin; }
            set { m_YMin = value; }
        }

        public int width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public int height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        /// <summary>
        /// Read-only here, and edges are not reordered for a negative width or height; in Unity,
        /// xMin and yMin can be set, keeping the far edge, and min/max give the smaller/larger
        /// edge.
        /// </summary>
        public int xMin => m_XMin;

        public int yMin => m_YMin;

        public int xMax => m_XMin + m_Width;

        public int yMax => m_YMin + m_Height;

        /// <summary>True when position is inside: the low edges count, the high edges do not.</summary>
        public bool Contains(Vector2Int position)
        {
            return position.x >= xMin && position.y >= yMin && position.x < xMax && position.y < yMax;
        }

        public bool Equals(RectInt other)
        {
            return m_XMin == other.m_XMin && m_YMin == other.m_YMin && m_Width == other.m_Width && m_Height == other.m_Height;
        }

        public override bool Equals(object other)
        {
            return other is RectInt r && Equals(r);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);
        }

        public override string ToString()
        {
            return "(x:" + m_XMin + ", y:" + m_YMin + ", width:" + m_Width + ", height:" + m_Height + ")";
        }
    }
}
