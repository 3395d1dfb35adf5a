using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// Reads a POLY model: an int object count, then the objects one after another. An object is
    /// a 16-byte name (NUL padded), u16 flags, u16 vertex count, u16 polygon count, a u16
    /// checksum, the pivot as three ints, the vertices (three ints x, y, z, then the shorts A and
    /// B; 16 bytes each) and the polygons (u16 material word, u16 index count, that many u16
    /// vertex indices). Positions are in cm. The checksum is the sum of every byte after it up to
    /// the object's end, kept to 16 bits. An object flagged as a LOD set holds the model's
    /// level-of-detail chain instead of geometry: each of its polygons is one step, its material
    /// word the distance in cm at which the step begins and its indices the objects shown in it.
    /// This layout is the project's own reading.
    /// </summary>
    public static class PolyModel
    {
        const int ObjectHeader = 36;
        const int VertexSize = 16;

        /// <summary>The objects of a POLY model, in file order, with positions in metres.
        /// Throws ArgumentException when the data is shorter than its counts say.</summary>
        public static List<PolyObject> Decode(byte[] d)
        {
            if (d.Length < 4) throw new ArgumentException("not a POLY model");
            int count = BitConverter.ToInt32(d, 0);
            var objects = new List<PolyObject>();
            int p = 4;
            for (int i = 0; i < count; i++)
            {
                if (p + ObjectHeader > d.Length) throw new ArgumentException("POLY model ends inside an object");
                int vertexCount = BitConverter.ToUInt16(d, p + 18);
                int polygonCount = BitConverter.ToUInt16(d, p + 20);
                ushort stored = BitConverter.ToUInt16(d, p + 22);
                var obj = new PolyObject
                {
                    Name = Encoding.ASCII.GetString(d, p, 16).TrimEnd('\0'),
                    Flags = BitConverter.ToUInt16(d, p + 16),
                    Pivot = Position(d, p + 24),
                    Vertices = new Vector3[vertexCount],
                    VertexA = new short[vertexCount],
                    VertexB = new short[vertexCount],
                };
                int sumFrom = p + 24;
                int q = p + ObjectHeader;
                if (q + vertexCount * VertexSize > d.Length) throw new ArgumentException("POLY model ends inside an object");
                for (int v = 0; v < vertexCount; v++, q += VertexSize)
                {
                    obj.Vertices[v] = Position(d, q);
                    obj.VertexA[v] = BitConverter.ToInt16(d, q + 12);
                    obj.VertexB[v] = BitConverter.ToInt16(d, q + 14);
                }
                for (int k = 0; k < polygonCount; k++)
                {
                    if (q + 4 > d.Length) throw new ArgumentException("POLY model ends inside an object");
                    ushort material = BitConverter.ToUInt16(d, q);
                    int n = BitConverter.ToUInt16(d, q + 2);
                    q += 4;
                    if (q + n * 2 > d.Length) throw new ArgumentException("POLY model ends inside an object");
                    // Indices are not checked against the vertex count; the mesh builder skips
                    // polygons that name a missing vertex.
                    var indices = new int[n];
                    for (int j = 0; j < n; j++, q += 2) indices[j] = BitConverter.ToUInt16(d, q);
                    obj.Polygons.Add((material, indices));
                }
                int sum = 0;
                for (int b = sumFrom; b < q; b++) sum += d[b];
                // A wrong checksum is recorded, not rejected.
                obj.ChecksumOk = (ushort)sum == stored;
                objects.Add(obj);
                p = q;
            }
            return objects;
        }

        // Three ints in cm as metres: 150 gives 1.5.
        static Vector3 Position(byte[] d, int at)
            => new Vector3(BitConverter.ToInt32(d, at) * 0.01f, BitConverter.ToInt32(d, at + 4) * 0.01f,
                           BitConverter.ToInt32(d, at + 8) * 0.01f);

        /// <summary>
        /// Sphere around an object's vertices: the centre of their bounding box and the distance
        /// from it to the farthest vertex. An object without vertices gives the origin and 0.
        /// </summary>
        public static (Vector3 Centre, float Radius) SphereBounds(PolyObject obj)
        {
            if (obj.Vertices == null || obj.Vertices.Length == 0) return (Vector3.zero, 0f);
            Vector3 min = obj.Vertices[0], max = obj.Vertices[0];
            foreach (var v in obj.Vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            Vector3 centre = (min + max) * 0.5f;
            float radius = 0f;
            foreach (var v in obj.Vertices) radius = Math.Max(radius, (v - centre).magnitude);
            return (centre, radius);
        }

        /// <summary>
        /// The level-of-detail chain of the first object flagged as a LOD set: per step, the
        /// distance in cm at which it begins and the indices of the objects it shows. Null when
        /// no object is a LOD set.
        /// </summary>
        public static List<(float range, List<int> polygons)> LodChain(List<PolyObject> objects)
        {
            foreach (var obj in objects)
            {
                if (!obj.IsLodSet) continue;
                var chain = new List<(float range, List<int> polygons)>();
                foreach (var (material, indices) in obj.Polygons)
                    chain.Add((material, new List<int>(indices)));
                return chain;
            }
            return null;
        }

        /// <summary>
        /// The step for a depth in cm: the last step whose start distance, times focalScale, the
        /// depth has reached. Step 0 is shown from any depth, so a narrower view (a larger
        /// focalScale) keeps near steps out to greater depths.
        /// </summary>
        public static int SelectLod(float[] thresholds, float depth, float focalScale)
        {
            int step = 0;
            // Starts of 0, 1000 and 5000 with a focalScale of 2 give step 1 at a depth of 2000 cm.
            while (step + 1 < thresholds.Length && depth >= thresholds[step + 1] * focalScale) step++;
            return step;
        }
    }
}
