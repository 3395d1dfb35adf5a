// Stand-in for Unity: Bounds, an axis-aligned box given by its centre and half-size (extents).
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned bounding box; == compares centre and extents as Vector3 == does.</summary>
    public struct Bounds : IEquatable<Bounds>
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        /// <summary>The full size: twice the extents.</summary>
        public Vector3 size
        {
            get { return m_Extents * 2f; }
            set { m_Extents = value * 0.5f; }
        }

        public Vector3 extents
        {
            get { return m_Extents; }
            set { m_Extents = value; }
        }

        /// <summary>The lowest corner; setting it keeps max.</summary>
        public Vector3 min
        {
            get { return m_Center - m_Extents; }
            set { SetMinMax(value, max); }
        }

        /// <summary>The highest corner; setting it keeps min.</summary>
        public Vector3 max
        {
            get { return m_Center + m_Extents; }
            set { SetMinMax(min, value); }
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        /// <summary>Grows the box to hold point.</summary>
        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        /// <summary>Grows the box to hold bounds.</summary>
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.m_Center - bounds.m_Extents);
            Encapsulate(bounds.m_Center + bounds.m_Extents);
        }

        /// <summary>Grows the size by amount on every axis (the extents by half of it).</summary>
        public void Expand(float amount)
        {
            amount *= 0.5f;
            m_Extents += new Vector3(amount, amount, amount);
        }

        public void Expand(Vector3 amount)
        {
            m_Extents += amount * 0.5f;
        }

        /// <summary>True when point is inside or on the box.</summary>
        public bool Contains(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y
                && point.z >= lo.z && point.z <= hi.z;
        }

        /// <summary>True when the boxes overlap or touch.</summary>
        public bool Intersects(Bounds bounds)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            Vector3 olo = bounds.min;
            Vector3 ohi = bounds.max;
            return lo.x <= ohi.x && hi.x >= olo.x && lo.y <= ohi.y && hi.y >= olo.y && lo.z <= ohi.z && hi.z >= olo.z;
        }

        /// <summary>The point of the box nearest to point (point itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            return new Vector3(
                Mathf.Clamp(point.x, lo.x, hi.x),
                Mathf.Clamp(point.y, lo.y, hi.y),
                Mathf.Clamp(point.z, lo.z, hi.z));
        }

        /// <summary>The squared distance from point to the box (0 inside).</summary>
        public float SqrDistance(Vector3 point)
        {
            return (ClosestPoint(point) - point).sqrMagnitude;
        }

        /// <summary>True when the ray meets the box.</summary>
        public bool IntersectRay(Ray ray)
        {
            return IntersectRay(ray, out float _);
        }

        /// <summary>True when the ray meets the box; distance is where it enters (negative when it starts inside).</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            Vector3 o = ray.origin;
            Vector3 d = ray.direction;
            Vector3 lo = min;
            Vector3 hi = max;
            float tNear = float.NegativeInfinity;
            float tFar = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (d[axis] == 0f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis];
                float t2 = (hi[axis] - o[axis]) / d[axis];
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                }
                tNear = Math.Max(tNear, t1);
                tFar = Math.Min(tFar, t2);
            }
            if (tNear > tFar || tFar < 0f)
            {
                distance = 0f;
                return false;
            }
            distance = tNear;
            return true;
        }

        public static bool operator ==(Bounds lhs, Bounds rhs)
        {
            return lhs.m_Center == rhs.m_Center && lhs.m_Extents == rhs.m_Extents;
        }

        public static bool operator !=(Bounds lhs, Bounds rhs)
        {
            return !(lhs == rhs);
        }

        public bool Equals(Bounds other)
        {
            return m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
        }

        public override bool Equals(object other)
        {
            return other is Bounds b && Equals(b);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_Center, m_Extents);
        }

        public override string ToString()
        {
            return "Center: " + m_Center + ", Extents: " + m_Extents;
        }

        /// <summary>The world box that holds this local box after transforming it by matrix.</summary>
        internal static Bounds Transform(Bounds local, Matrix4x4 matrix)
        {
            Vector3 c = matrix.MultiplyPoint3x4(local.m_Center);
            Vector3 e = local.m_Extents;
            Vector3 extents = new Vector3(
                Math.Abs(matrix.m00) * e.x + Math.Abs(matrix.m01) * e.y + Math.Abs(matrix.m02) * e.z,
                Math.Abs(matrix.m10) * e.x + Math.Abs(matrix.m11) * e.y + Math.Abs(matrix.m12) * e.z,
                Math.Abs(matrix.m20) * e.x + Math.Abs(matrix.m21) * e.y + Math.Abs(matrix.m22) * e.z);
            Bounds b = new Bounds();
            b.m_Center = c;
            b.m_Extents = extents;
            return b;
        }
    }
}
