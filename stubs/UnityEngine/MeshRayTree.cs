// Stand-in for Unity: the triangle search tree behind MeshCollider ray tests (engine-internal).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A bounding-box tree over a mesh's triangles in the mesh's own space, so a ray visits only the
    /// triangles whose boxes it crosses. Built once per mesh data version and shared by every
    /// MeshCollider that uses the mesh.
    /// </summary>
    internal sealed class MeshRayTree
    {
        private const int LeafSize = 8;

        private readonly Vector3[] _vertices;
        private readonly int[] _triangles;
        private readonly int[] _order;
        private readonly List<float> _boxes = new List<float>();
        private readonly List<int> _first = new List<int>();
        private readonly List<int> _count = new List<int>();
        private readonly float[] _centroids;

        /// <summary>The mesh data version the tree was built from.</summary>
        internal readonly int Version;

        /// <summary>The tree of a mesh for its current data, built on first use.</summary>
        internal static MeshRayTree Of(Mesh mesh)
        {
            MeshRayTree tree = mesh._rayTree;
            if (tree == null || tree.Version != mesh._version)
            {
                tree = new MeshRayTree(mesh.VerticesNoCopy, mesh.FlatTriangles, mesh._version);
                mesh._rayTree = tree;
            }
            return tree;
        }

        private MeshRayTree(Vector3[] vertices, int[] triangles, int version)
        {
            _vertices = vertices;
            Version = version;
            // Triangles that point outside the vertex array are left out.
            List<int> valid = new List<int>();
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                if ((uint)triangles[t] < (uint)vertices.Length && (uint)triangles[t + 1] < (uint)vertices.Length
                    && (uint)triangles[t + 2] < (uint)vertices.Length)
                {
                    valid.Add(t / 3);
                }
            }
            _triangles = triangles;
            _order = valid.ToArray();
            _centroids = new float[triangles.Length];
            foreach (int t in _order)
            {
                Vector3 c = (vertices[triangles[t * 3]] + vertices[triangles[t * 3 + 1]] + vertices[triangles[t * 3 + 2]]) / 3f;
                _centroids[t * 3] = c.x;
                _centroids[t * 3 + 1] = c.y;
                _centroids[t * 3 + 2] = c.z;
            }
            if (_order.Length > 0)
            {
                Build(0, _order.Length);
            }
        }

        /// <summary>Adds the node for _order[start..start+count) and its subtree; returns its index.</summary>
        private int Build(int start, int count)
        {
            int node = _count.Count;
            _first.Add(start);
            _count.Add(count);
            float[] box = { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
            float[] cbox = { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
            for (int i = start; i < start + count; i++)
            {
                int t = _order[i];
                for (int k = 0; k < 3; k++)
                {
                    Vector3 v = _vertices[_triangles[t * 3 + k]];
                    for (int axis = 0; axis < 3; axis++)
                    {
                        box[axis] = Math.Min(box[axis], v[axis]);
                        box[axis + 3] = Math.Max(box[axis + 3], v[axis]);
                    }
                }
                for (int axis = 0; axis < 3; axis++)
                {
                    cbox[axis] = Math.Min(cbox[axis], _centroids[t * 3 + axis]);
                    cbox[axis + 3] = Math.Max(cbox[axis + 3], _centroids[t * 3 + axis]);
                }
            }
            _boxes.AddRange(box);
            if (count <= LeafSize)
            {
                return node;
            }
            int split = 0;
            for (int axis = 1; axis < 3; axis++)
            {
                if (cbox[axis + 3] - cbox[axis] > cbox[split + 3] - cbox[split])
                {
                    split = axis;
                }
            }
            float[] keys = new float[count];
            int[] part = new int[count];
            for (int i = 0; i < count; i++)
            {
                part[i] = _order[start + i];
                keys[i] = _centroids[part[i] * 3 + split];
            }
            Array.Sort(keys, part);
            Array.Copy(part, 0, _order, start, count);
            int half = count / 2;
            // Inner node: count 0, first = the left child; the right child follows the left subtree.
            _count[node] = 0;
            int left = Build(start, half);
            _first[node] = left;
            int right = Build(start + half, count - half);
            _count[node] = -right;
            return node;
        }

        /// <summary>
        /// The nearest triangle that the ray o + t d (0 &lt;= t &lt;= maxT) crosses, from either side,
        /// in the mesh's space; d need not be unit length. Returns the triangle number or -1.
        /// </summary>
        internal int Raycast(Vector3 o, Vector3 d, double maxT, out double hitT, out double hitU, out double hitV)
        {
            hitT = maxT;
            hitU = 0.0;
            hitV = 0.0;
            int best = -1;
            if (_order.Length == 0)
            {
                return -1;
            }
            double ox = o.x, oy = o.y, oz = o.z;
            double dx = d.x, dy = d.y, dz = d.z;
            double ix = 1.0 / dx, iy = 1.0 / dy, iz = 1.0 / dz;
            Stack<int> stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int node = stack.Pop();
                int b = node * 6;
                if (!CrossesBox(b, ox, oy, oz, ix, iy, iz, hitT))
                {
                    continue;
                }
                int count = _count[node];
                if (count < 0)
                {
                    stack.Push(-count);
                    stack.Push(_first[node]);
                    continue;
                }
                int first = _first[node];
                for (int i = first; i < first + count; i++)
                {
                    int t = _order[i];
                    Vector3 p0 = _vertices[_triangles[t * 3]];
                    Vector3 p1 = _vertices[_triangles[t * 3 + 1]];
                    Vector3 p2 = _vertices[_triangles[t * 3 + 2]];
                    double e1x = p1.x - p0.x, e1y = p1.y - p0.y, e1z = p1.z - p0.z;
                    double e2x = p2.x - p0.x, e2y = p2.y - p0.y, e2z = p2.z - p0.z;
                    double px = dy * e2z - dz * e2y;
                    double py = dz * e2x - dx * e2z;
                    double pz = dx * e2y - dy * e2x;
                    double det = e1x * px + e1y * py + e1z * pz;
                    // A negative det (the ray meeting the triangle's back face) passes this test
                    // as well as a positive one, so back faces are hit; Unity's own mesh raycasts
                    // skip back faces unless Physics.queriesHitBackfaces is turned on.
                    if (Math.Abs(det) < 1e-24)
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
                    double qx = sy * e1z - sz * e1y;
                    double qy = sz * e1x - sx * e1z;
                    double qz = sx * e1y - sy * e1x;
                    double v = (dx * qx + dy * qy + dz * qz) * inv;
                    if (v < -1e-9 || u + v > 1.0 + 1e-9)
                    {
                        continue;
                    }
                    double dist = (e2x * qx + e2y * qy + e2z * qz) * inv;
                    if (dist < 0.0 || dist > hitT || (best >= 0 && dist == hitT && t > best))
                    {
                        continue;
                    }
                    hitT = dist;
                    hitU = u;
                    hitV = v;
                    best = t;
                }
            }
            return best;
        }

        /// <summary>The corners of triangle t in the mesh's space.</summary>
        internal void Corners(int t, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            a = _vertices[_triangles[t * 3]];
            b = _vertices[_triangles[t * 3 + 1]];
            c = _vertices[_triangles[t * 3 + 2]];
        }

        /// <summary>Whether the ray crosses the node's box (slightly widened) before maxT.</summary>
        private bool CrossesBox(int b, double ox, double oy, double oz, double ix, double iy, double iz, double maxT)
        {
            double tNear = 0.0;
            double tFar = maxT;
            if (!Slab(_boxes[b], _boxes[b + 3], ox, ix, ref tNear, ref tFar)
                || !Slab(_boxes[b + 1], _boxes[b + 4], oy, iy, ref tNear, ref tFar)
                || !Slab(_boxes[b + 2], _boxes[b + 5], oz, iz, ref tNear, ref tFar))
            {
                return false;
            }
            return true;
        }

        private static bool Slab(float lo, float hi, double o, double inv, ref double tNear, ref double tFar)
        {
            double pad = 1e-6 * (1.0 + Math.Abs(lo) + Math.Abs(hi));
            double l = lo - pad;
            double h = hi + pad;
            if (double.IsInfinity(inv))
            {
                return o >= l && o <= h;
            }
            double t1 = (l - o) * inv;
            double t2 = (h - o) * inv;
            if (t1 > t2)
            {
                double swap = t1;
                t1 = t2;
                t2 = swap;
            }
            if (t1 > tNear)
            {
                tNear = t1;
            }
            if (t2 < tFar)
            {
                tFar = t2;
            }
            return tNear <= tFar;
        }
    }
}
