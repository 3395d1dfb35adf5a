// Stand-in for Unity: Mesh, vertex data and indexed sub-meshes kept in memory.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Vertex arrays (positions, normals, colours, eight UV channels) and sub-meshes of indices.
    /// Array properties hand out and take in copies, as Unity does; unset arrays read as empty.
    /// Assigning triangles, or setting indices with calculateBounds, recalculates the bounds.
    /// </summary>
    public sealed class Mesh : Object
    {
        private sealed class SubMesh
        {
            internal int[] Indices = Array.Empty<int>();
            internal MeshTopology Topology = MeshTopology.Triangles;
            internal int BaseVertex;

            internal SubMesh Copy()
            {
                SubMesh s = new SubMesh();
                s.Indices = (int[])Indices.Clone();
                s.Topology = Topology;
                s.BaseVertex = BaseVertex;
                return s;
            }
        }

        private const int UVChannels = 8;

        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Color[] m_Colors = Array.Empty<Color>();
        private Vector4[][] m_UVs = new Vector4[UVChannels][];
        private int[] m_UVDimensions = new int[UVChannels];
        private List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };
        private Bounds m_Bounds;
        private IndexFormat m_IndexFormat = IndexFormat.UInt16;
        private bool m_IsReadable = true;

        private static int s_versions;

        /// <summary>Changes (to a number no mesh had before) whenever positions or indices change, so colliders know to rebuild their caches.</summary>
        internal int _version = NextVersion();

        /// <summary>The ray search tree of this data version, made by the first MeshCollider ray test.</summary>
        internal MeshRayTree _rayTree;

        private static int NextVersion()
        {
            return System.Threading.Interlocked.Increment(ref s_versions);
        }

        public Mesh()
        {
        }

        /// <summary>Whether the data can still be read from scripts (false after UploadMeshData(true)).</summary>
        public bool isReadable => m_IsReadable;

        public IndexFormat indexFormat
        {
            get { return m_IndexFormat; }
            set { m_IndexFormat = value; }
        }

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                m_Vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
                _version = NextVersion();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set { m_Colors = value != null ? (Color[])value.Clone() : Array.Empty<Color>(); }
        }

        /// <summary>The vertex colours as bytes (converted from and to the stored colours).</summary>
        public Color32[] colors32
        {
            get
            {
                Color32[] result = new Color32[m_Colors.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = m_Colors[i];
                }
                return result;
            }
            set
            {
                if (value == null)
                {
                    m_Colors = Array.Empty<Color>();
                    return;
                }
                m_Colors = new Color[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    m_Colors[i] = value[i];
                }
            }
        }

        public Vector2[] uv
        {
            get { return GetUVArray(0); }
            set { SetUVArray(0, value); }
        }

        public Vector2[] uv2
        {
            get { return GetUVArray(1); }
            set { SetUVArray(1, value); }
        }

        /// <summary>
        /// All triangle indices of the triangle sub-meshes, one after another. Setting it makes
        /// one triangle sub-mesh of the array and recalculates the bounds.
        /// </summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (SubMesh s in m_SubMeshes)
                {
                    if (s.Topology != MeshTopology.Triangles)
                    {
                        continue;
                    }
                    foreach (int index in s.Indices)
                    {
                        all.Add(index + s.BaseVertex);
                    }
                }
                return all.ToArray();
            }
            set
            {
                m_SubMeshes.Clear();
                SubMesh s = new SubMesh();
                s.Indices = value != null ? (int[])value.Clone() : Array.Empty<int>();
                m_SubMeshes.Add(s);
                _version = NextVersion();
                RecalculateBounds();
            }
        }

        /// <summary>How many sub-meshes there are; raising it adds empty triangle sub-meshes, lowering it drops the last ones.</summary>
        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new SubMesh());
                }
                if (m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                }
                _version = NextVersion();
            }
        }

        /// <summary>Removes all vertex data and indices, leaving one empty sub-mesh.</summary>
        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Colors = Array.Empty<Color>();
            for (int i = 0; i < UVChannels; i++)
            {
                m_UVs[i] = null;
                m_UVDimensions[i] = 0;
            }
            m_SubMeshes.Clear();
            m_SubMeshes.Add(new SubMesh());
            m_Bounds = new Bounds();
            _version = NextVersion();
        }

        /// <summary>A hint for the renderer; nothing to do here.</summary>
        public void MarkDynamic()
        {
        }

        /// <summary>Sends the data to the graphics card (nothing here); markNoLongerReadable makes isReadable false.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                m_IsReadable = false;
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_Vertices = inVertices != null ? inVertices.ToArray() : Array.Empty<Vector3>();
            _version = NextVersion();
        }

        public void SetVertices(Vector3[] inVertices)
        {
            vertices = inVertices;
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_Vertices);
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            m_Normals = inNormals != null ? inNormals.ToArray() : Array.Empty<Vector3>();
        }

        public void SetColors(List<Color> inColors)
        {
            m_Colors = inColors != null ? inColors.ToArray() : Array.Empty<Color>();
        }

        public void SetColors(List<Color32> inColors)
        {
            colors32 = inColors != null ? inColors.ToArray() : null;
        }

        /// <summary>Stores two-component UVs in a channel (0..7); an empty list clears it.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (uvs == null || uvs.Count == 0)
            {
                ClearUVs(channel);
                return;
            }
            Vector4[] data = new Vector4[uvs.Count];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = new Vector4(uvs[i].x, uvs[i].y, 0f, 0f);
            }
            m_UVs[channel] = data;
            m_UVDimensions[channel] = 2;
        }

        /// <summary>Stores three-component UVs in a channel (0..7); an empty list clears it.</summary>
        public void SetUVs(int channel, List<Vector3> uvs)
        {
            if (uvs == null || uvs.Count == 0)
            {
                ClearUVs(channel);
                return;
            }
            Vector4[] data = new Vector4[uvs.Count];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = new Vector4(uvs[i].x, uvs[i].y, uvs[i].z, 0f);
            }
            m_UVs[channel] = data;
            m_UVDimensions[channel] = 3;
        }

        /// <summary>Stores four-component UVs in a channel (0..7); an empty list clears it.</summary>
        public void SetUVs(int channel, List<Vector4> uvs)
        {
            if (uvs == null || uvs.Count == 0)
            {
                ClearUVs(channel);
                return;
            }
            m_UVs[channel] = uvs.ToArray();
            m_UVDimensions[channel] = 4;
        }

        /// <summary>Fills uvs with the first two components of a channel (empty when the channel is unset).</summary>
        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            Vector4[] data = m_UVs[channel];
            if (data == null)
            {
                return;
            }
            for (int i = 0; i < data.Length; i++)
            {
                uvs.Add(new Vector2(data[i].x, data[i].y));
            }
        }

        /// <summary>Fills uvs with the first three components of a channel (empty when the channel is unset).</summary>
        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear();
            Vector4[] data = m_UVs[channel];
            if (data == null)
            {
                return;
            }
            for (int i = 0; i < data.Length; i++)
            {
                uvs.Add(new Vector3(data[i].x, data[i].y, data[i].z));
            }
        }

        /// <summary>Fills uvs with a channel's four components (empty when the channel is unset).</summary>
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            Vector4[] data = m_UVs[channel];
            if (data != null)
            {
                uvs.AddRange(data);
            }
        }

        private void ClearUVs(int channel)
        {
            m_UVs[channel] = null;
            m_UVDimensions[channel] = 0;
        }

        private Vector2[] GetUVArray(int channel)
        {
            Vector4[] data = m_UVs[channel];
            if (data == null)
            {
                return Array.Empty<Vector2>();
            }
            Vector2[] result = new Vector2[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = new Vector2(data[i].x, data[i].y);
            }
            return result;
        }

        private void SetUVArray(int channel, Vector2[] value)
        {
            if (value == null || value.Length == 0)
            {
                ClearUVs(channel);
                return;
            }
            Vector4[] data = new Vector4[value.Length];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = new Vector4(value[i].x, value[i].y, 0f, 0f);
            }
            m_UVs[channel] = data;
            m_UVDimensions[channel] = 2;
        }

        private SubMesh SubMeshAt(int submesh)
        {
            while (m_SubMeshes.Count <= submesh)
            {
                m_SubMeshes.Add(new SubMesh());
            }
            return m_SubMeshes[submesh];
        }

        /// <summary>Sets the indices and primitive kind of a sub-mesh; recalculates the bounds when asked.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SubMesh s = SubMeshAt(submesh);
            s.Indices = indices != null ? (int[])indices.Clone() : Array.Empty<int>();
            s.Topology = topology;
            s.BaseVertex = baseVertex;
            _version = NextVersion();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(indices != null ? indices.ToArray() : null, topology, submesh, calculateBounds, baseVertex);
        }

        /// <summary>Makes a sub-mesh a list of triangles; recalculates the bounds when asked.</summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        /// <summary>A sub-mesh's indices, with its base vertex added.</summary>
        public int[] GetIndices(int submesh)
        {
            SubMesh s = m_SubMeshes[submesh];
            int[] result = new int[s.Indices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = s.Indices[i] + s.BaseVertex;
            }
            return result;
        }

        public int[] GetTriangles(int submesh)
        {
            return GetIndices(submesh);
        }

        public MeshTopology GetTopology(int submesh)
        {
            return m_SubMeshes[submesh].Topology;
        }

        public uint GetIndexCount(int submesh)
        {
            return (uint)m_SubMeshes[submesh].Indices.Length;
        }

        /// <summary>Sets the bounds to the box around every vertex (an empty box at the origin for no vertices).</summary>
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds();
                return;
            }
            Vector3 lo = m_Vertices[0];
            Vector3 hi = lo;
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                lo = Vector3.Min(lo, m_Vertices[i]);
                hi = Vector3.Max(hi, m_Vertices[i]);
            }
            Bounds b = new Bounds();
            b.SetMinMax(lo, hi);
            m_Bounds = b;
        }

        /// <summary>
        /// Sets each vertex normal to the normalized sum of the face normals of the triangles that
        /// use it, each weighted by the triangle's area. Vertices are not merged by position.
        /// </summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_Vertices.Length];
            foreach (SubMesh s in m_SubMeshes)
            {
                if (s.Topology != MeshTopology.Triangles)
                {
                    continue;
                }
                int[] idx = s.Indices;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i] + s.BaseVertex;
                    int b = idx[i + 1] + s.BaseVertex;
                    int c = idx[i + 2] + s.BaseVertex;
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            m_Normals = sums;
        }

        /// <summary>Tangents are not kept: a no-op.</summary>
        public void RecalculateTangents()
        {
        }

        /// <summary>The vertex positions themselves (no copy), for colliders.</summary>
        internal Vector3[] VerticesNoCopy => m_Vertices;

        private int[] _flatTriangles;
        private int _flatVersion = -1;

        /// <summary>The triangles of the triangle sub-meshes with base vertices added (as triangles gives), cached until the data changes; not a copy.</summary>
        internal int[] FlatTriangles
        {
            get
            {
                if (_flatTriangles == null || _flatVersion != _version)
                {
                    _flatTriangles = triangles;
                    _flatVersion = _version;
                }
                return _flatTriangles;
            }
        }

        /// <summary>A copy with its own arrays, for Instantiate and MeshFilter.mesh.</summary>
        internal override Object CloneObject()
        {
            Mesh copy = (Mesh)base.CloneObject();
            copy.m_Vertices = (Vector3[])m_Vertices.Clone();
            copy.m_Normals = (Vector3[])m_Normals.Clone();
            copy.m_Colors = (Color[])m_Colors.Clone();
            copy.m_UVs = new Vector4[UVChannels][];
            for (int i = 0; i < UVChannels; i++)
            {
                copy.m_UVs[i] = m_UVs[i] != null ? (Vector4[])m_UVs[i].Clone() : null;
            }
            copy.m_UVDimensions = (int[])m_UVDimensions.Clone();
            copy.m_SubMeshes = new List<SubMesh>();
            foreach (SubMesh s in m_SubMeshes)
            {
                copy.m_SubMeshes.Add(s.Copy());
            }
            copy._version = NextVersion();
            copy._flatTriangles = null;
            copy._flatVersion = -1;
            copy._rayTree = null;
            return copy;
        }
    }
}
