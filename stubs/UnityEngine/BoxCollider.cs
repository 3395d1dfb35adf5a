// Stand-in for Unity: BoxCollider, a box in the GameObject's local space.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A box of the given size around center, in local space: rays are tested against it as placed
    /// by the Transform's full world matrix (position, rotation and scale).
    /// </summary>
    public class BoxCollider : Collider
    {
        /// <summary>How far outside a face a ray running along it still counts as touching.</summary>
        private const double GrazeTolerance = 1e-5;

        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        // The world-to-local matrix for ray tests, kept while the Transform does not move.
        private Matrix4x4 _inverse;
        private Matrix4x4 _inverseOf;
        private bool _inverseValid;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        internal override Bounds ComputeWorldBounds()
        {
            return Bounds.Transform(new Bounds(m_Center, m_Size), transform.localToWorldMatrix);
        }

        /// <summary>
        /// Slab test in the box's local space. The local ray direction is the world direction mapped
        /// by the inverse matrix, so the ray parameter is the world distance.
        /// </summary>
        internal override bool RaycastWorld(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Matrix4x4 matrix = transform.localToWorldMatrix;
            if (!_inverseValid || !matrix.Equals(_inverseOf))
            {
                _inverse = matrix.inverse;
                _inverseOf = matrix;
                _inverseValid = true;
            }
            Matrix4x4 toLocal = _inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin);
            Vector3 d = toLocal.MultiplyVector(direction);
            Vector3 half = m_Size * 0.5f;
            double tNear = double.NegativeInfinity;
            double tFar = double.PositiveInfinity;
            int nearAxis = -1;
            double nearSign = 0.0;
            for (int axis = 0; axis < 3; axis++)
            {
                double lo = (double)m_Center[axis] - Math.Abs(half[axis]);
                double hi = (double)m_Center[axis] + Math.Abs(half[axis]);
                double oa = o[axis];
                double da = d[axis];
                if (Math.Abs(da) < 1e-12)
                {
                    double tolerance = GrazeTolerance * (1.0 + Math.Abs(lo) + Math.Abs(hi));
                    if (oa < lo - tolerance || oa > hi + tolerance)
                    {
                        return false;
                    }
                    continue;
                }
                double t1 = (lo - oa) / da;
                double t2 = (hi - oa) / da;
                double sign = -1.0;
                if (t1 > t2)
                {
                    double swap = t1;
                    t1 = t2;
                    t2 = swap;
                    sign = 1.0;
                }
                if (t1 > tNear)
                {
                    tNear = t1;
                    nearAxis = axis;
                    nearSign = sign;
                }
                if (t2 < tFar)
                {
                    tFar = t2;
                }
            }
            // A ray that starts inside (tNear < 0) does not hit the box.
            if (nearAxis < 0 || tNear < 0.0 || tNear > tFar + 1e-9 || tNear > maxDistance)
            {
                return false;
            }
            // The face normal in world space: the matching row of the inverse matrix.
            Vector3 row = new Vector3(toLocal[nearAxis, 0], toLocal[nearAxis, 1], toLocal[nearAxis, 2]);
            Vector3 normal = (row * (float)nearSign).normalized;
            float distance = (float)tNear;
            hit = new RaycastHit(origin + direction * distance, normal, distance, this, -1, Vector3.zero);
            return true;
        }
    }
}
