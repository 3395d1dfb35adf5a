/*
 * Turns a PolyObject into a Unity Mesh, giving each polygon its own vertices. Build first sums
 * face normals into per-vertex normals. It then routes each polygon to the point list, to a sprite
 * quad through AddSprite, or to a fan of flat, per-vertex-coloured or textured triangles. Every
 * polygon that adds vertices also appends to each channel list, which keeps their indices aligned.
 * Triangles are grouped by submesh key: -1 untextured, TextureKey for textures, the sprite key
 * with SpriteFlag, and -2 for points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>
    /// Builds Unity meshes from poly objects. Object coordinates are used unchanged.
    /// </summary>
    public static class PolyMeshBuilder
    {
        /// <summary>Submesh key bit marking sprite quads.</summary>
        public const int SpriteFlag = 65536;

        public static Vector3 ToUnity(Vector3 v) => v;

        public static bool HasCollisionTriangles(Mesh mesh)
        {
            // True only when the mesh has at least three vertices and some triangle submesh holds
            // a full triangle. A Points submesh does not count.
            if (mesh == null || mesh.vertexCount < 3) return false;
            for (int i = 0; i < mesh.subMeshCount; i++)
                if (mesh.GetTopology(i) == MeshTopology.Triangles
                    && mesh.GetIndexCount(i) >= 3) return true;
            return false;
        }

        /// <summary>Texture key for materials whose high nibble is 5..7, otherwise -1.</summary>
        public static int TextureKey(ushort material)
        {
            int kind = material >> 12;
            // For example, 0x5012 gives 274; textureFor receives this key for ordinary textured
            // polygons.
            return kind is 5 or 6 or 7 ? 256 + (material & 0xff) : -1;
        }

        public readonly struct TextureInfo
        {
            public readonly int Width, Height, Kind;
            public TextureInfo(int width, int height, int kind) { Width = width; Height = height; Kind = kind; }
        }

        // Base colour index per paint preset for even flat material bytes up to 10.
        static readonly int[] PaintBase = { 0, 1, 86, 102, 118, 134, 243, 249 };

        public static Mesh Build(PolyObject obj, Color32[] palette, byte[] camo = null)
            => Build(obj, palette, camo, null, null, -1, false, 0);

        /// <summary>Adds a quad for a sprite polygon: the vertex with A=0,B=0 gives its
        /// position and the vertex with A=0,B!=0 its end. Each vertex pair and texture key
        /// is added once.</summary>
        static void AddSprite(PolyObject obj, ushort material, int[] idx,
            Func<int, TextureInfo?> textureFor, List<Vector3> verts, List<Vector3> normals, List<Color32> colors, List<Vector2> uvs,
            List<Vector2> materialIds, List<Vector3> ends, List<Vector2> corners,
            Func<int, List<int>> trianglesFor, HashSet<(int, int, int)> done)
        {
            // Any other low nibble adds nothing, and Build then adds nothing for the polygon
            // either.
            if ((material & 0xf) != 0 && (material & 0xf) != 3) return;
            int source = -1, end = -1;
            foreach (int k in idx) { if (obj.VertexA[k] == 0) { if (obj.VertexB[k] == 0) source = k; else end = k; } }
            int key = (material & 0xff0) >> 4;
            // The last vertex with A and B both 0 is the source, and the last with A 0 and B
            // nonzero is the end. Key is bits 4..11 of the material. A missing texture, or a
            // source, end and key triple already seen, adds no quad.
            if (source < 0 || end < 0 || textureFor == null || textureFor(key) == null || !done.Add((source, end, key))) return;
            // A negative B on the end vertex mirrors the texture horizontally.
            bool swap = obj.VertexB[end] < 0;
            Vector3 m = ToUnity(obj.Vertices[source]), e = ToUnity(obj.Vertices[end]);
            int baseVertex = verts.Count;
            (float u, float v, float cu, float cv)[] corners4 = { (1,0,0,0), (1,1,0,1), (-1,1,1,1), (-1,0,1,0) };
            // All four corners sit at the source position. Corner offsets go to channel 3 and the
            // end point to channel 2. Texture coordinates run (0,0), (0,1), (1,1), (1,0) before V
            // is flipped.
            for (int c = 0; c < 4; c++)
            {
                verts.Add(m); normals.Add(Vector3.up); colors.Add(new Color32(255,255,255,255));
                var (u,v,currentU,currentV) = corners4[c];
                uvs.Add(new Vector2(swap ? 1f - currentU : currentU, 1f - currentV));
                materialIds.Add(new Vector2(material & 0xff, material >> 8));
                ends.Add(e); corners.Add(new Vector2(u, v));
            }
            // The SpriteFlag bit keeps sprite quads in their own submesh, apart from ordinary
            // textures with the same key.
            int atlasKey = key | SpriteFlag;
            trianglesFor(atlasKey).AddRange(new[] { baseVertex, baseVertex+1, baseVertex+2,
                                                    baseVertex, baseVertex+2, baseVertex+3 });
        }

        /// <summary>Material high nibble 1.</summary>
        public static bool IsLitRamp(ushort material) => material >> 12 == 1;

        /// <summary>Per-vertex colour index of flat polygons, clamped to 0..255.</summary>
        public static int VertexColorIndex(PolyObject obj, int vertex) => Math.Max(0, Math.Min(255, (int)obj.VertexA[vertex]));

        /// <summary>Palette index of a material's flat colour; even low bytes up to 10
        /// are looked up in the camo table when one is given.</summary>
        public static int FlatColorIndex(ushort material, byte[] camo = null)
        {
            int kind = material >> 12;
            // Kind 0 packs bits 8..11 and bits 4..7 into one index, so 0x0A53 gives 0xA5. Kinds 1
            // and 4 take bits 8..11 with low nibble 15, so 0x1300 gives 0x3F.
            if (kind == 0) return (material & 0xf00) >> 4 | (material & 0xff) >> 4;
            if (kind is 1 or 4) return (material & 0xf00) >> 4 | 0xf;
            int flat = material & 0xff;
            // camo is indexed by values 0..10 here, so it needs at least 11 entries.
            if (camo != null && flat <= 10 && (flat & 1) == 0) flat = camo[flat];
            return flat;
        }

        public static Vector2 MaterialId(ushort material, byte[] camo = null)
        {
            int kind = material >> 12;
            // Kinds 1, 3 and 4 keep the raw low byte. The y component is the whole high byte, kind
            // nibble included.
            if (kind is 1 or 4 or 3)
                return new Vector2(material & 0xff, material >> 8);
            return new Vector2(FlatColorIndex(material, camo), material >> 8);
        }

        /// <summary>Applies a paint preset (0..7) to even flat material bytes up to 10;
        /// byte 63 is shifted by the paint value.</summary>
        public static ushort ApplyPaint(ushort material, int paint)
        {
            int flat = material & 0xff;
            if (flat <= 10 && (flat & 1) == 0)
            {
                int preset = Math.Max(0, Math.Min(7, paint));
                // Presets 0 and 1 add to the byte, so preset 1 turns an even byte odd and
                // FlatColorIndex no longer swaps it through camo. Presets 2..7 replace the byte
                // with PaintBase plus half the byte, e.g. preset 3 on byte 6 gives 102 + 3 = 105.
                if (preset == 0 || preset == 1) return (ushort)(material + preset);
                return (ushort)((material & 0xff00 | PaintBase[preset]) + (flat >> 1));
            }
            if (flat == 63) return (ushort)(material + paint);
            return material;
        }

        public static Mesh Build(PolyObject obj, Color32[] palette, byte[] camo, Func<int, TextureInfo?> textureFor,
            List<int> submeshKeys, int paint = -1, bool preservePolygonOrder = false, int imageFlags = 0)
        {
            var verts = new List<Vector3>(); var colors = new List<Color32>();
            var uvs = new List<Vector2>(); var materialIds = new List<Vector2>(); var diagnosticIds = new List<Vector2>();
            var ends = new List<Vector3>(); var corners = new List<Vector2>();
            var origins = new List<Vector3>();
            var trisByKey = preservePolygonOrder ? null : new Dictionary<int, List<int>>();
            // Polygon order decides which of overlapping polygons wins.
            var orderedTriangles = preservePolygonOrder ? new List<(int key, List<int> tris)>() : null;
            // In ordered mode each call opens a new group, so every polygon gets its own submesh
            // in polygon order. Otherwise all polygons with the same key share one list.
            List<int> Tris(int key)
            {
                if (orderedTriangles != null)
                {
                    var tris = new List<int>(); orderedTriangles.Add((key, tris)); return tris;
                }
                if (!trisByKey.TryGetValue(key, out var t)) trisByKey[key] = t = new List<int>();
                return t;
            }
            var pointIndices = new List<int>();
            var normals = new List<Vector3>();
            var atlasDone = new HashSet<(int, int, int)>();

            // Face normals, and per vertex the normalized sum of the face normals sharing it.
            var faceNormal = new Vector3[obj.Polygons.Count];
            var average = new Vector3[obj.Vertices.Length];
            for (int poly = 0; poly < obj.Polygons.Count; poly++)
            {
                int[] v = obj.Polygons[poly].Item2;
                if (v.Length < 3 || v.Any(i => i >= obj.Vertices.Length)) continue;
                Vector3 n = Vector3.zero, a = ToUnity(obj.Vertices[v[0]]);
                // The fan cross products use the order (k+1, k), the same reversed winding the
                // triangles get below. A zero sum falls back to Vector3.right, and skipped
                // polygons leave a zero face normal.
                for (int k = 1; k + 1 < v.Length; k++)
                    n += Vector3.Cross(ToUnity(obj.Vertices[v[k+1]]) - a, ToUnity(obj.Vertices[v[k]]) - a);
                faceNormal[poly] = n.sqrMagnitude > 0 ? n.normalized : Vector3.right;
                foreach (int vertex in v) average[vertex] += faceNormal[poly];
            }
            for (int i = 0; i < average.Length; i++) if (average[i].sqrMagnitude > 1e-12f) average[i].Normalize();

            for (int poly = 0; poly < obj.Polygons.Count; poly++)
            {
                (ushort material, int[] idx) = obj.Polygons[poly];
                // Paint is applied before any decoding, so colour, texture key and sprite handling
                // all see the painted word.
                if (paint >= 0) material = ApplyPaint(material, paint);
                if (idx.Length == 1 && idx[0] < obj.Vertices.Length)
                {   // single-vertex polygons become points
                    pointIndices.Add(verts.Count);
                    verts.Add(ToUnity(obj.Vertices[idx[0]])); normals.Add(Vector3.forward);
                    colors.Add(palette[FlatColorIndex(material, camo)]); uvs.Add(Vector2.zero);
                    materialIds.Add(MaterialId(material, camo));
                    diagnosticIds.Add(new Vector2(material, imageFlags));
                    origins.Add(ToUnity(obj.Vertices[idx[0]]));
                    ends.Add(Vector3.zero); corners.Add(Vector2.zero);
                    continue;
                }
                // Two-vertex polygons, and any with an index past the vertex array, add nothing.
                if (idx.Length < 3 || idx.Any(i => i >= obj.Vertices.Length)) continue;

                if (material >> 12 == 3)
                {
                    AddSprite(obj, material, idx, textureFor, verts, normals, colors, uvs,
                        materialIds, ends, corners, Tris, atlasDone);
                    int at = diagnosticIds.Count;
                    // Pads channels 4 and 5 to match the vertices AddSprite added, which is none
                    // when it added no quad. Origins take the polygon's vertex for each corner, or
                    // its first vertex when it has fewer than four.
                    while (diagnosticIds.Count < verts.Count)
                    {
                        int corner = diagnosticIds.Count - at;
                        diagnosticIds.Add(new Vector2(material, imageFlags));
                        origins.Add(ToUnity(obj.Vertices[idx[corner < idx.Length ? corner : 0]]));
                    }
                    continue;
                }

                int texKey = TextureKey(material);
                TextureInfo? tex = texKey >= 0 && textureFor != null ? textureFor(texKey) : null;
                // A textured material whose texture is missing is not drawn.
                if (texKey >= 0 && textureFor != null && tex == null) continue;
                // With no textureFor callback, texture materials fall back to their flat colour in
                // submesh -1.
                if (tex == null) texKey = -1;

                Color32 col = tex != null ? new Color32(255,255,255,255)
                             : palette[FlatColorIndex(material, camo)];
                // Kind 4 without a texture takes each vertex's colour from its A value, clamped to
                // 0..255.
                bool flat = tex == null && material >> 12 == 4;   // per-vertex colour index
                float zMin = float.MaxValue;
                // zMin, the polygon's lowest B, is the V origin for textures of Kind 1 or more.
                foreach (int ii in idx) zMin = Math.Min(zMin, obj.VertexB[ii]);
                int firstVertex = verts.Count;
                foreach (int ii in idx)
                {   // polygons have their own vertices (no sharing)
                    ends.Add(Vector3.zero); corners.Add(Vector2.zero);
                    verts.Add(ToUnity(obj.Vertices[ii]));
                    // Textured polygons shade smooth, the rest faceted.
                    normals.Add(tex != null && average[ii].sqrMagnitude > 0 ? average[ii] : faceNormal[poly]);
                    if (flat)
                    {
                        int index = VertexColorIndex(obj, ii);
                        colors.Add(palette[index]);
                        materialIds.Add(new Vector2(index, material >> 8));
                    }
                    else { colors.Add(col); materialIds.Add(MaterialId(material, camo)); }
                    diagnosticIds.Add(new Vector2(material, imageFlags));
                    origins.Add(ToUnity(obj.Vertices[ii]));
                    if (tex != null)
                    {
                        float u, v;
                        // Kind below 1, or key 396, maps 0..size-1 onto 0..1, so A 63 on a 64-wide
                        // texture gives U 1. Otherwise U is A/size and V is measured from zMin, so
                        // 63 gives about 0.984.
                        if (tex.Value.Kind < 1 || texKey == 396)
                        {
                            u = obj.VertexA[ii] / (tex.Value.Width - 1f);
                            v = obj.VertexB[ii] / (tex.Value.Height - 1f);
                        }
                        else
                        {
                            u = (float)obj.VertexA[ii] / tex.Value.Width;
                            v = (obj.VertexB[ii] - zMin) / tex.Value.Height;
                        }
                        uvs.Add(new Vector2(u, 1f - v));
                    }
                    else uvs.Add(Vector2.zero);
                }

                var tris = Tris(tex != null ? texKey : -1);
                // Fan triangulation uses reversed winding (first, k+1, k), so a quad gives 0-2-1
                // and 0-3-2.
                for (int k = 1; k + 1 < idx.Length; k++)
                { tris.Add(firstVertex); tris.Add(firstVertex + k + 1); tris.Add(firstVertex + k); }
            }

            var mesh = new Mesh { name = obj.Name };
            if (verts.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetColors(colors);
            // channels: 0 texture uv, 1 material ids, 2 sprite ends, 3 sprite corners,
            // 4 material word and image flags, 5 source vertex positions.
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, materialIds);
            mesh.SetUVs(4, diagnosticIds);
            mesh.SetUVs(5, origins);
            // Channels 2 and 3 are set only when at least one sprite quad was added.
            if (atlasDone.Count > 0) { mesh.SetUVs(2, ends); mesh.SetUVs(3, corners); }

            var subKeys = orderedTriangles != null ? orderedTriangles.Select(group => group.key).ToList()
                                                   : new List<int>(trisByKey.Keys);
            if (pointIndices.Count > 0) subKeys.Add(-2);   // separate point submesh
            // Sorting puts points (-2) first, then untextured (-1), then texture keys, then sprite
            // keys. In ordered mode the point submesh stays last, so the remaining indices still
            // match orderedTriangles.
            if (orderedTriangles == null) subKeys.Sort();
            // An object with no drawable polygon still gets one empty submesh.
            mesh.subMeshCount = Math.Max(1, subKeys.Count);
            for (int s = 0; s < subKeys.Count; s++)
            {
                if (subKeys[s] == -2)
                    mesh.SetIndices(pointIndices, MeshTopology.Points, s);
                else mesh.SetTriangles(orderedTriangles != null ? orderedTriangles[s].tris : trisByKey[subKeys[s]], s);
            }
            // submeshKeys receives one key per submesh, in order, so callers can choose a material
            // for each.
            submeshKeys?.AddRange(subKeys);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
