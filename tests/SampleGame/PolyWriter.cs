using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// Writes POLY models in the layout the project's PolyModel reader reads: an int object
    /// count, then per object a 16-byte name, u16 flags, vertex count, polygon count and
    /// checksum, the pivot (three ints), the vertices (x, y, z as ints in cm, then the shorts A
    /// and B) and the polygons (u16 material, u16 index count, u16 indices).
    /// </summary>
    public static class PolyWriter
    {
        /// <summary>Flag of the object that holds the level-of-detail chain.</summary>
        public const ushort LodSetFlag = 0x1000;

        /// <summary>An axis-aligned box: centre and size in cm, one flat material word for all six
        /// faces.</summary>
        public sealed class Box
        {
            public string Name = "BOX";
            public int X, Y, Z;
            public int SizeX = 100, SizeY = 100, SizeZ = 100;
            public ushort Material = 0x2000;
        }

        /// <summary>A model with one object per box.</summary>
        public static byte[] Write(params Box[] boxes) => Write(boxes, null);

        /// <summary>
        /// A model with one object per box and, when steps are given, a last object flagged as
        /// the LOD set: one polygon per step, its material word the step's start distance in cm
        /// and its indices the object indices shown in that step.
        /// </summary>
        public static byte[] Write(IList<Box> boxes, IList<(ushort startCm, int[] objects)> lodSteps)
        {
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            w.Write(boxes.Count + (lodSteps == null ? 0 : 1));
            foreach (var box in boxes) w.Write(BoxObject(box));
            if (lodSteps != null)
            {
                var polygons = new List<(ushort, int[])>();
                foreach (var (startCm, objects) in lodSteps) polygons.Add((startCm, objects));
                w.Write(ObjectBytes("LODSET", LodSetFlag, new (int, int, int)[0], polygons));
            }
            w.Flush();
            return stream.ToArray();
        }

        /// <summary>A model of one object holding a single vertex at the origin and one
        /// single-index polygon of the given material: a point with no surface.</summary>
        public static byte[] Point(string name, ushort material)
        {
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            w.Write(1);
            w.Write(ObjectBytes(name, 0, new[] { (0, 0, 0) }, new List<(ushort, int[])> { (material, new[] { 0 }) }));
            w.Flush();
            return stream.ToArray();
        }

        // Corner i has the high x, y and z side where bits 0, 1 and 2 are set.
        static byte[] BoxObject(Box box)
        {
            var corners = new (int, int, int)[8];
            for (int i = 0; i < 8; i++)
                corners[i] = (box.X + ((i & 1) != 0 ? box.SizeX - box.SizeX / 2 : -(box.SizeX / 2)),
                              box.Y + ((i & 2) != 0 ? box.SizeY - box.SizeY / 2 : -(box.SizeY / 2)),
                              box.Z + ((i & 4) != 0 ? box.SizeZ - box.SizeZ / 2 : -(box.SizeZ / 2)));
            // Each face lists its corners so that the mesh builder's triangles face outwards:
            // top, bottom, +x, -x, +z, -z.
            int[][] faces =
            {
                new[] { 2, 3, 7, 6 }, new[] { 0, 4, 5, 1 }, new[] { 1, 5, 7, 3 },
                new[] { 0, 2, 6, 4 }, new[] { 4, 6, 7, 5 }, new[] { 0, 1, 3, 2 },
            };
            var polygons = new List<(ushort, int[])>();
            foreach (var face in faces) polygons.Add((box.Material, face));
            return ObjectBytes(box.Name, 0, corners, polygons);
        }

        static byte[] ObjectBytes(string name, ushort flags, (int x, int y, int z)[] vertices, List<(ushort material, int[] indices)> polygons)
        {
            using var body = new MemoryStream();
            using (var b = new BinaryWriter(body, Encoding.ASCII, true))
            {
                // The pivot is the origin.
                b.Write(0); b.Write(0); b.Write(0);
                foreach (var (x, y, z) in vertices)
                {
                    b.Write(x); b.Write(y); b.Write(z);
                    b.Write((short)0); b.Write((short)0);
                }
                foreach (var (material, indices) in polygons)
                {
                    b.Write(material);
                    b.Write((ushort)indices.Length);
                    foreach (int index in indices) b.Write((ushort)index);
                }
            }
            byte[] bytes = body.ToArray();
            int sum = 0;
            foreach (byte x in bytes) sum += x;

            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            var nameBytes = new byte[16];
            Encoding.ASCII.GetBytes(name, 0, Math.Min(16, name.Length), nameBytes, 0);
            w.Write(nameBytes);
            w.Write(flags);
            w.Write((ushort)vertices.Length);
            w.Write((ushort)polygons.Count);
            w.Write((ushort)sum);
            w.Write(bytes);
            w.Flush();
            return stream.ToArray();
        }
    }
}
