// Stand-in for Unity: the meshes of GameObject.CreatePrimitive, all of unit size and centred on the
// origin: a cube with its own vertices per face, a UV sphere of diameter 1, a plane of 10x10 in XZ
// facing up, a quad of 1x1 in XY facing -Z, and capsule and cylinder shaped as a sphere stretched to
// height 2.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        internal static Mesh Build(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Cube:
                    return Cube();
                case PrimitiveType.Plane:
                    return Flat("Plane", new Vector3(-5f, 0f, -5f), new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 10f), Vector3.up);
                case PrimitiveType.Quad:
                    return Flat("Quad", new Vector3(-0.5f, -0.5f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), -Vector3.forward);
                case PrimitiveType.Sphere:
                    return Sphere("Sphere", 1f);
                default:
                    return Sphere(type.ToString(), 2f);
            }
        }

        /// <summary>Six faces of two triangles each, wound clockwise as seen from outside (Unity's front faces).</summary>
        private static Mesh Cube()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            Vector3[] dirs = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
            foreach (Vector3 n in dirs)
            {
                // Two axes across the face, chosen so that (u x v) points along n.
                Vector3 u = MathF.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n);
                Vector3 v = Vector3.Cross(n, u);
                AddQuad(vertices, normals, uvs, triangles, n * 0.5f - u * 0.5f - v * 0.5f, u, v, n);
            }
            return Make("Cube", vertices, normals, uvs, triangles);
        }

        private static Mesh Flat(string name, Vector3 corner, Vector3 u, Vector3 v, Vector3 normal)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            AddQuad(vertices, normals, uvs, triangles, corner, u, v, normal);
            return Make(name, vertices, normals, uvs, triangles);
        }

        /// <summary>A quad from corner along u and v; its triangles face the side the normal points to.</summary>
        private static void AddQuad(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles,
            Vector3 corner, Vector3 u, Vector3 v, Vector3 normal)
        {
            int b = vertices.Count;
            vertices.Add(corner);
            vertices.Add(corner + u);
            vertices.Add(corner + u + v);
            vertices.Add(corner + v);
            for (int i = 0; i < 4; i++)
            {
                normals.Add(normal);
            }
            uvs.Add(new Vector2(0f, 0f));
            uvs.Add(new Vector2(1f, 0f));
            uvs.Add(new Vector2(1f, 1f));
            uvs.Add(new Vector2(0f, 1f));
            // A triangle (a, b, c) faces the side of Cross(b - a, c - a), which is clockwise seen from
            // there in Unity's left-handed space; the order is picked so that this is the normal's side.
            bool along = Vector3.Dot(Vector3.Cross(u, v), normal) > 0f;
            if (along)
            {
                triangles.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            else
            {
                triangles.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
        }

        /// <summary>A UV sphere of radius 0.5, stretched along Y to the given height.</summary>
        private static Mesh Sphere(string name, float height)
        {
            const int rings = 12;
            const int segments = 24;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float theta = MathF.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float phi = 2f * MathF.PI * s / segments;
                    Vector3 n = new Vector3(MathF.Sin(theta) * MathF.Cos(phi), MathF.Cos(theta), MathF.Sin(theta) * MathF.Sin(phi));
                    vertices.Add(new Vector3(n.x * 0.5f, n.y * 0.5f * height, n.z * 0.5f));
                    normals.Add(n);
                    uvs.Add(new Vector2((float)s / segments, 1f - (float)r / rings));
                }
            }
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s;
                    int b = a + segments + 1;
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            return Make(name, vertices, normals, uvs, triangles);
        }

        private static Mesh Make(string name, List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
