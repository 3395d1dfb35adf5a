// Stand-in for Unity: MeshCollider, a collider made of a mesh's triangles.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The triangles of sharedMesh, placed by the Transform's world matrix. Rays are tested against
    /// every triangle of the triangle sub-meshes, from either side. convex is kept as a setting only.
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

        /// <summary>Brings the world-space vertex cache up to date; false when there is no mesh.</summary>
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

        /// <summary>The nearest triangle hit within maxDistance (Möller–Trumbore, both faces); the normal faces the ray.</summary>
        internal override bool RaycastWorld(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (!UpdateCache())
            {
                return false;
            }
            Bounds box = _worldBounds;
            box.Expand(0.001f + 1e-5f * box.extents.magnitude);
            if (!box.Contains(origin) && (!box.IntersectRay(new Ray(origin, direction), out float boxDistance) || boxDistance > maxDistance))
            {
                return false;
            }
            Vector3[] v = _worldVertices;
            double ox = origin.x, oy = origin.y, oz = origin.z;
            double dx = direction.x, dy = direction.y, dz = direction.z;
            double best = maxDistance;
            int bestTriangle = -1;
            double bestU = 0.0, bestV = 0.0;
            int bestA = 0, bestB = 0, bestC = 0;
            int[] tris = m_SharedMesh.FlatTriangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i];
                int b = tris[i + 1];
                int c = tris[i + 2];
                if ((uint)a >= (uint)v.Length || (uint)b >= (uint)v.Length || (uint)c >= (uint)v.Length)
                {
                    continue;
                }
                Vector3 p0 = v[a];
                double e1x = v[b].x - p0.x, e1y = v[b].y - p0.y, e1z = v[b].z - p0.z;
                double e2x = v[c].x - p0.x, e2y = v[c].y - p0.y, e2z = v[c].z - p0.z;
                // p = d x e2
                double px = dy * e2z - dz * e2y;
                double py = dz * e2x - dx * e2z;
                double pz = dx * e2y - dy * e2x;
                double det = e1x * px + e1y * py + e1z * pz;
                if (Math.Abs(det) < 1e-18)
                {
                    continue;
                }
                double inv = 1.0 / det;
                double sx = ox - p0.x, sy = oy - p0.y, sz = oz - p0.z;
                double u = (sx * px + sy * py + sz * pz) * inv;
                if (u < -1e-9 || u > 1.0 + 1e-9)
                {
                    continue;
                }
                // q = s x e1
                double qx = sy * e1z - sz * e1y;
                double qy = sz * e1x - sx * e1z;
                double qz = sx * e1y - sy * e1x;
                double w = (dx * qx + dy * qy + dz * qz) * inv;
                if (w < -1e-9 || u + w > 1.0 + 1e-9)
                {
                    continue;
                }
                double t = (e2x * qx + e2y * qy + e2z * qz) * inv;
                if (t < 0.0 || t > best)
                {
                    continue;
                }
                if (bestTriangle >= 0 && t == best)
                {
                    continue;
                }
                best = t;
                bestTriangle = i / 3;
                bestU = u;
                bestV = w;
                bestA = a;
                bestB = b;
                bestC = c;
            }
            if (bestTriangle < 0)
            {
                return false;
            }
            Vector3 normal = Vector3.Cross(v[bestB] - v[bestA], v[bestC] - v[bestA]).normalized;
            if (Vector3.Dot(normal, direction) > 0f)
            {
                normal = -normal;
            }
            float distance = (float)best;
            Vector3 barycentric = new Vector3((float)(1.0 - bestU - bestV), (float)bestU, (float)bestV);
            hit = new RaycastHit(origin + direction * distance, normal, distance, this, bestTriangle, barycentric);
            return true;
        }
    }
}
