// Stand-in for Unity: MeshCollider, a collider made of a mesh's triangles.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The triangles of sharedMesh, placed by the Transform's world matrix. Rays are tested against
    /// every triangle of the triangle sub-meshes (Möller–Trumbore), from either side. convex is kept
    /// as a setting only.
    /// </summary>
    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_SharedMesh;
        [SerializeField] private bool m_Convex;

        // The mesh's vertices in world space, rebuilt when the mesh, its data or the matrix changes.
        private Vector3[] _worldVertices;
        private Mesh _cachedMesh;
        private int _cachedVersion = -1;
        private Matrix4x4 _cachedMatrix;
        private Bounds _worldBounds;

        // The world-to-local matrix for ray tests, kept while the Transform does not move.
        private Matrix4x4 _inverse;
        private Matrix4x4 _inverseOf;
        private bool _inverseValid;

        public Mesh sharedMesh
        {
            get { return m_SharedMesh; }
            set { m_SharedMesh = value; }
        }

        public bool convex
        {
            get { return m_Convex; }
            set { m_Convex = value; }
        }

        /// <summary>Brings the world-space vertex cache (for bounds) up to date; false when there is no mesh.</summary>
        private bool UpdateCache()
        {
            Mesh mesh = m_SharedMesh;
            if (mesh == null)
            {
                return false;
            }
            Matrix4x4 matrix = transform.localToWorldMatrix;
            if (ReferenceEquals(mesh, _cachedMesh) && mesh._version == _cachedVersion && matrix.Equals(_cachedMatrix)
                && _worldVertices != null)
            {
                return true;
            }
            Vector3[] local = mesh.VerticesNoCopy;
            Vector3[] world = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                world[i] = matrix.MultiplyPoint3x4(local[i]);
            }
            Bounds b = new Bounds();
            if (world.Length > 0)
            {
                Vector3 lo = world[0];
                Vector3 hi = lo;
                for (int i = 1; i < world.Length; i++)
                {
                    lo = Vector3.Min(lo, world[i]);
                    hi = Vector3.Max(hi, world[i]);
                }
                b.SetMinMax(lo, hi);
            }
            else
            {
                b.center = matrix.MultiplyPoint3x4(Vector3.zero);
            }
            _worldVertices = world;
            _worldBounds = b;
            _cachedMesh = mesh;
            _cachedVersion = mesh._version;
            _cachedMatrix = matrix;
            return true;
        }

        internal override Bounds ComputeWorldBounds()
        {
            if (!UpdateCache())
            {
                return new Bounds(transform.position, Vector3.zero);
            }
            return _worldBounds;
        }

        /// <summary>
        /// The nearest triangle hit within maxDistance, from either side; the normal faces the ray.
        /// The ray is taken into the mesh's space, where the mesh's search tree is tested; the ray
        /// parameter there is still the world distance.
        /// </summary>
        internal override bool RaycastWorld(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Mesh mesh = m_SharedMesh;
            if (mesh == null)
            {
                return false;
            }
            Matrix4x4 matrix = transform.localToWorldMatrix;
            if (!_inverseValid || !matrix.Equals(_inverseOf))
            {
                _inverse = matrix.inverse;
                _inverseOf = matrix;
                _inverseValid = true;
            }
            Vector3 o = _inverse.MultiplyPoint3x4(origin);
            Vector3 d = _inverse.MultiplyVector(direction);
            MeshRayTree tree = MeshRayTree.Of(mesh);
            int triangle = tree.Raycast(o, d, maxDistance, out double t, out double u, out double v);
            if (triangle < 0)
            {
                return false;
            }
            tree.Corners(triangle, out Vector3 a, out Vector3 b, out Vector3 c);
            Vector3 local = Vector3.Cross(b - a, c - a);
            // Normals go to the world by the inverse transpose.
            Vector3 normal = new Vector3(
                _inverse.m00 * local.x + _inverse.m10 * local.y + _inverse.m20 * local.z,
                _inverse.m01 * local.x + _inverse.m11 * local.y + _inverse.m21 * local.z,
                _inverse.m02 * local.x + _inverse.m12 * local.y + _inverse.m22 * local.z).normalized;
            if (Vector3.Dot(normal, direction) > 0f)
            {
                normal = -normal;
            }
            float distance = (float)t;
            Vector3 barycentric = new Vector3((float)(1.0 - u - v), (float)u, (float)v);
            hit = new RaycastHit(origin + direction * distance, normal, distance, this, triangle, barycentric);
            return true;
        }
    }
}
