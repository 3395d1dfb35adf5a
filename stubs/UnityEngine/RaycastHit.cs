// Stand-in for Unity: RaycastHit, what a ray query found.
namespace UnityEngine
{
    /// <summary>One ray hit: the world point and surface normal, the distance along the ray and the collider.</summary>
    public struct RaycastHit
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;
        private Collider m_Collider;
        private int m_TriangleIndex;
        private Vector3 m_Barycentric;

        internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider, int triangleIndex, Vector3 barycentric)
        {
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
            m_Collider = collider;
            m_TriangleIndex = triangleIndex;
            m_Barycentric = barycentric;
        }

        public Vector3 point
        {
            get { return m_Point; }
            set { m_Point = value; }
        }

        public Vector3 normal
        {
            get { return m_Normal; }
            set { m_Normal = value; }
        }

        /// <summary>How far along the ray the hit lies.</summary>
        public float distance
        {
            get { return m_Distance; }
            set { m_Distance = value; }
        }

        public Collider collider => m_Collider;

        /// <summary>The Transform of the collider that was hit, or null.</summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;

        /// <summary>The index of the hit triangle (in the mesh's triangles / 3) for a MeshCollider; -1 otherwise.</summary>
        public int triangleIndex => m_TriangleIndex;

        /// <summary>Where in the hit triangle the point lies, as weights of its three corners (MeshCollider only).</summary>
        public Vector3 barycentricCoordinate
        {
            get { return m_Barycentric; }
            set { m_Barycentric = value; }
        }
    }
}
