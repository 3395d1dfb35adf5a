// Stand-in for Unity: SphereCollider, a sphere in the GameObject's local space.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A sphere around center. In the world its centre follows the Transform and its radius is
    /// scaled by the largest absolute component of the lossy scale, so it stays a sphere.
    /// </summary>
    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; }
        }

        private void WorldSphere(out Vector3 worldCenter, out float worldRadius)
        {
            Transform t = transform;
            worldCenter = t.localToWorldMatrix.MultiplyPoint3x4(m_Center);
            Vector3 s = t.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            worldRadius = Math.Abs(m_Radius) * scale;
        }

        internal override Bounds ComputeWorldBounds()
        {
            WorldSphere(out Vector3 c, out float r);
            return new Bounds(c, new Vector3(r, r, r) * 2f);
        }

        /// <summary>Ray against the world sphere; a ray that starts inside does not hit it.</summary>
        internal override bool RaycastWorld(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            WorldSphere(out Vector3 c, out float r);
            double ox = origin.x - c.x, oy = origin.y - c.y, oz = origin.z - c.z;
            double b = ox * direction.x + oy * direction.y + oz * direction.z;
            double cc = ox * ox + oy * oy + oz * oz - (double)r * r;
            if (cc < 0.0)
            {
                return false;
            }
            double disc = b * b - cc;
            if (disc < 0.0)
            {
                return false;
            }
            double t = -b - Math.Sqrt(disc);
            if (t < 0.0 || t > maxDistance)
            {
                return false;
            }
            float distance = (float)t;
            Vector3 point = origin + direction * distance;
            Vector3 normal = r > 0f ? (point - c) / r : -direction;
            hit = new RaycastHit(point, normal.normalized, distance, this, -1, Vector3.zero);
            return true;
        }
    }
}
