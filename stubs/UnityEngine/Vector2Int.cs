// Stand-in for Unity: Vector2Int, a 2D integer point.
using System;

namespace UnityEngine
{
    /// <summary>A 2D integer vector; == is exact.</summary>
    public struct Vector2Int : IEquatable<Vector2Int>
    {
        private int m_X;
        private int m_Y;

        public Vector2Int(int x, int y)
        {
            m_X = x;
            m_Y = y;
        }

        public int x
        {
            get { return m_X; }
            set { m_X = value; }
        }

        public int y
        {
            get { return m_Y; }
            set { m_Y = value; }
        }

        public static Vector2Int zero => new Vector2Int(0, 0);
        public static Vector2Int one => new Vector2Int(1, 1);

        public static Vector2Int operator +(Vector2Int a, Vector2Int b)
        {
            return new Vector2Int(a.m_X + b.m_X, a.m_Y + b.m_Y);
        }

        public static Vector2Int operator -(Vector2Int a, Vector2Int b)
        {
            return new Vector2Int(a.m_X - b.m_X, a.m_Y - b.m_Y);
        }

        public static bool operator ==(Vector2Int lhs, Vector2Int rhs)
        {
            return lhs.m_X == rhs.m_X && lhs.m_Y == rhs.m_Y;
        }

        public static bool operator !=(Vector2Int lhs, Vector2Int rhs)
        {
            return !(lhs == rhs);
        }

        public static implicit operator Vector2(Vector2Int v)
        {
            return new Vector2(v.m_X, v.m_Y);
        }

        public bool Equals(Vector2Int other)
        {
            return this == other;
        }

        public override bool Equals(object other)
        {
            return other is Vector2Int v && this == v;
        }

        public override int GetHashCode()
        {
            // HashCode.Combine is seeded per process, so these hashes vary between runs and differ
            // from Unity's shift-and-XOR hash of x and y.
            return HashCode.Combine(m_X, m_Y);
        }

        public override string ToString()
        {
            return "(" + m_X + ", " + m_Y + ")";
        }
    }
}
