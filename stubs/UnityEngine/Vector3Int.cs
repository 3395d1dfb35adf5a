// Stand-in for Unity: Vector3Int, a 3D integer point.
using System;

namespace UnityEngine
{
    /// <summary>A 3D integer vector; == is exact.</summary>
    public struct Vector3Int : IEquatable<Vector3Int>
    {
        private int m_X;
        private int m_Y;
        private int m_Z;

        public Vector3Int(int x, int y, int z)
        {
            m_X = x;
            m_Y = y;
            m_Z = z;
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

        public int z
        {
            get { return m_Z; }
            set { m_Z = value; }
        }

        public static Vector3Int zero => new Vector3Int(0, 0, 0);

        public static bool operator ==(Vector3Int lhs, Vector3Int rhs)
        {
            return lhs.m_X == rhs.m_X && lhs.m_Y == rhs.m_Y && lhs.m_Z == rhs.m_Z;
        }

        public static bool operator !=(Vector3Int lhs, Vector3Int rhs)
        {
            return !(lhs == rhs);
        }

        public static implicit operator Vector3(Vector3Int v)
        {
            return new Vector3(v.m_X, v.m_Y, v.m_Z);
        }

        public bool Equals(Vector3Int other)
        {
            return this == other;
        }

        public override bool Equals(object other)
        {
            return other is Vector3Int v && this == v;
        }

        public override int GetHashCode()
        {
            // HashCode.Combine is seeded per process, so these hashes vary between runs and differ
            // from Unity's shift-and-XOR mix of the components.
            return HashCode.Combine(m_X, m_Y, m_Z);
        }

        public override string ToString()
        {
            return "(" + m_X + ", " + m_Y + ", " + m_Z + ")";
        }
    }
}
