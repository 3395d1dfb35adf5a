/*
 * Drives enhanced shading around the main camera's render. Setting Enabled attaches this component
 * to the main camera. OnPreRender then sets the global _Mw2Enhanced flag, gathers every
 * MeshRenderer, lets image nodes write their override flags and stores each renderer's damage
 * level in its property block. OnPostRender reuses that list to draw the boundary edges of
 * readable meshes as GL lines, from geometry built once per mesh. It then clears the global flag,
 * so the flag is set only while the main camera renders.
 */
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;
using UnityEngine.Rendering;

namespace MW2
{
    // Image enhancement: a global shader flag for enhanced shading, and
    // boundary lines drawn over readable meshes after the main camera renders.
    public sealed class Mw2ImageEnhancement : MonoBehaviour
    {
        sealed class Geometry
        {
            public Vector3[] vertices;
            public Edge[] edges;
        }

        struct Edge { public int a, b, material, flags; }

        static bool _enabled;
        public static bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                // Adds the component only if the main camera has none, so repeated sets do not
                // stack components; without a main camera nothing is attached.
                if (value && Camera.main != null &&
                    !Camera.main.TryGetComponent<Mw2ImageEnhancement>(out _))
                    Camera.main.gameObject.AddComponent<Mw2ImageEnhancement>();
                if (!value) Shader.SetGlobalFloat("_Mw2Enhanced", 0f);
            }
        }

        /// <summary>
        /// A null result is cached too, so meshes without a full UV channel 4 are not rebuilt every
        /// frame.
        /// </summary>
        readonly Dictionary<Mesh, Geometry> _geometry = new();
        readonly MaterialPropertyBlock _block = new();
        MeshRenderer[] _renderers;
        Material _lines;

        // Boundary edges are those used by exactly one triangle. Each edge
        // takes material and flags from UV channel 4 of its first vertex;
        // positions come from UV channel 5 when every vertex has one.
        static Geometry Build(Mesh mesh)
        {
            var ledger = new List<Vector2>();
            mesh.GetUVs(4, ledger);
            // Each vertex needs a UV4 entry, since edges read it by vertex index.
            if (ledger.Count != mesh.vertexCount) return null;
            var counts = new Dictionary<(int, int), int>();
            for (var s = 0; s < mesh.subMeshCount; s++)
            {
                // Lines, points and other topologies are skipped.
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                var indices = mesh.GetIndices(s);
                for (var i = 0; i + 2 < indices.Length; i += 3)
                    for (var k = 0; k < 3; k++)
                    {
                        var a = indices[i + k];
                        var b = indices[i + (k + 1) % 3];
                        // The ordered pair counts both windings as one edge: triangles (0,1,2) and
                        // (2,1,3) count edge (1,2) twice, leaving four boundary edges.
                        var key = a < b ? (a, b) : (b, a);
                        counts.TryGetValue(key, out var n);
                        counts[key] = n + 1;
                    }
            }
            var edges = new List<Edge>();
            foreach (var (key, n) in counts)
                if (n == 1)
                    edges.Add(new Edge
                    {
                        a = key.Item1, b = key.Item2,
                        material = (int)ledger[key.Item1].x,
                        flags = (int)ledger[key.Item1].y,
                    });
            var positions = new List<Vector3>();
            mesh.GetUVs(5, positions);
            return new Geometry
            {
                vertices = positions.Count == mesh.vertexCount
                    ? positions.ToArray()
                    : mesh.vertices,
                edges = edges.ToArray(),
            };
        }

        // Sets the global flag and each renderer's damage level before the
        // main camera renders.
        void OnPreRender()
        {
            // Only the main camera.
            if (Camera.current != Camera.main) return;
            Shader.SetGlobalFloat("_Mw2Enhanced", Enabled ? 1f : 0f);
            if (!Enabled) return;
            _renderers = FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            foreach (var r in _renderers)
            {
                if (r.TryGetComponent<Mw2ImageNode>(out var node))
                    node.Apply();
                var unit = r.GetComponentInParent<Mw2HitMap>();
                // Reading the block first keeps values already on the renderer, such as the flags
                // an image node has just written.
                r.GetPropertyBlock(_block);
                _block.SetFloat("_Mw2EnhancedDamage",
                    unit != null ? unit.LevelOf(r.transform) : 0);
                r.SetPropertyBlock(_block);
                // Clearing stops values carrying over to the next renderer.
                _block.Clear();
            }
        }

        void OnPostRender()
        {
            // The finally block clears the flag even on an early return or exception.
            try
            {
                // Only renderers gathered by the last OnPreRender are drawn; destroyed or hidden
                // ones are skipped below.
                if (!Enabled || Camera.current != Camera.main || _renderers == null) return;
                if (_lines == null)
                {
                    var shader = Shader.Find("MW2/EnhancedBoundary");
                    if (shader == null) return;
                    // Created on first need; a missing shader skips drawing for this frame.
                    _lines = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                }
                foreach (var r in _renderers)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (!r.TryGetComponent<MeshFilter>(out var mf)) continue;
                    var mesh = mf.sharedMesh;
                    if (mesh == null || !mesh.isReadable) continue;
                    // Full-shade renderers use fixed flags.
                    r.GetPropertyBlock(_block);
                    var shaded = _block.GetFloat("_ShadeFull") > 0.5f;
                    // An image node's flags override the mesh's own.
                    var overridden = _block.GetFloat("_Mw2EnhancedOverride") > 0.5f;
                    var section = (int)_block.GetFloat("_Mw2EnhancedFlags");
                    _block.Clear();
                    if (!_geometry.TryGetValue(mesh, out var geometry))
                    {
                        geometry = Build(mesh);
                        _geometry[mesh] = geometry;
                    }
                    if (geometry == null) continue;
                    var unit = r.GetComponentInParent<Mw2HitMap>();
                    var level = unit != null ? unit.LevelOf(r.transform) : 0;
                    // Lines use the first palette among the materials.
                    foreach (var mat in r.sharedMaterials)
                        if (mat != null && mat.HasProperty("_Palette"))
                        { _lines.SetTexture("_Palette", mat.GetTexture("_Palette")); break; }
                    _lines.SetPass(0);
                    GL.PushMatrix();
                    GL.MultMatrix(r.localToWorldMatrix);
                    GL.Begin(GL.LINES);
                    foreach (var edge in geometry.edges)
                    {
                        // Full-shade renderers use 1024, overridden ones use the image node's
                        // flags, and all others use the edge's UV4 flags.
                        var octet = ImageEnhancement.Shade(
                            shaded ? 1024 : overridden ? section : edge.flags,
                            level, edge.material);
                        var strength = ImageEnhancement.Boundary(octet);
                        if (strength <= 0) continue;
                        // The strength, scaled to 0 to 1, goes into the red channel for the
                        // boundary shader.
                        GL.Color(new Color(strength / 255f, 0f, 0f, 1f));
                        // Vertices are in mesh space; the pushed renderer matrix places them in
                        // the world.
                        GL.Vertex(geometry.vertices[edge.a]);
                        GL.Vertex(geometry.vertices[edge.b]);
                    }
                    GL.End();
                    GL.PopMatrix();
                }
            }
            finally { Shader.SetGlobalFloat("_Mw2Enhanced", 0f); }
        }

        // The flag must not outlive this component.
        void OnDisable() => Shader.SetGlobalFloat("_Mw2Enhanced", 0f);

        void OnDestroy()
        {
            if (_lines != null) Destroy(_lines);
            _geometry.Clear();
            // Enhancement stays off until enabled again.
            _enabled = false;
            Shader.SetGlobalFloat("_Mw2Enhanced", 0f);
        }
    }
}
