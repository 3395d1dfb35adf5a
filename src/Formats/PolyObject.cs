using System;
using System.Collections.Generic;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>Name and geometry of one poly object: vertices with two per-vertex
    /// values, and polygons made of a material word and vertex indices.</summary>
    public sealed class PolyObject
    {
        public string Name;
        public ushort Flags;
        public Vector3[] Vertices;
        public short[] VertexA;                                         // texture U / colour index
        /// <summary>
        /// A negative value on a sprite's end vertex mirrors the sprite.
        /// </summary>
        public short[] VertexB;                                         // texture V
        /// <summary>
        /// Item1 is the material word. One index makes a point, and two draw nothing.
        /// </summary>
        public List<(ushort, int[])> Polygons = new List<(ushort, int[])>();
        public bool ChecksumOk;

        public bool Articulated => (Flags & 0x2000) != 0;

        public bool IsLodSet => (Flags & 0x1000) != 0;

        public Vector3 Pivot;
    }
}
