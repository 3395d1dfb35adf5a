/*
 * Turns the child renderers into a backdrop that follows the main camera across X and Z while
 * keeping its own height. In Awake, quad-only meshes are first split into one submesh per quad.
 * PolyOrder then ranks each renderer's submeshes by their lowest vertex index, and Backdrop gives
 * each material copy its own render queue from 1001 upward, counted across all renderers. A
 * sibling named Ground gets queue 1000. Copies are recorded so that LateUpdate can keep their
 * textures in step with the source materials and OnDestroy can destroy them.
 */
using UnityEngine;

namespace MW2
{
    public class Mw2FollowCameraXZ : MonoBehaviour
    {
        /// <summary>
        /// One entry per material copy made by Backdrop, with the material it came from and whether
        /// both carry _MainTex; only textured entries are synced in LateUpdate.
        /// </summary>
        private readonly System.Collections.Generic.List<(Material copy, Material source, bool textured)> _copies = new();
        private readonly System.Collections.Generic.List<Mesh> _meshCopies = new();
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private const int GroundQueue = 1000;
        private const int SkyQueue = 1001;

        void Awake()
        {
            // Shared by all renderers, so queues keep rising from one renderer to the next: a
            // first renderer with three submeshes takes 1001 to 1003, and the next starts at 1004.
            int next = SkyQueue;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                RestorePolygonSubmeshes(r);
                var order = PolyOrder(r);
                var queues = new int[order.Length];
                // The rank in order picks the queue: with lowest indices {8, 0, 4}, order is {1,
                // 2, 0}, so slot 1 gets 1001, slot 2 gets 1002 and slot 0 gets 1003.
                foreach (var slot in order) queues[slot] = next++;
                Backdrop(r, true, i => queues[i]);
            }
            // Without a parent, a child named Ground or a Renderer on it, no ground copies are
            // made.
            var ground = transform.parent != null ? transform.parent.Find("Ground") : null;
            if (ground != null && ground.TryGetComponent<Renderer>(out var gr))
                Backdrop(gr, false, _ => GroundQueue);
        }

        static int[] PolyOrder(Renderer r)
        {
            var count = r.sharedMaterials.Length;
            var first = new int[count];
            // Original per-submesh order is the safe default; only a readable
            // mesh yields vertex indices.
            Mesh mesh = null;
            if (r.TryGetComponent<MeshFilter>(out var mf)) mesh = mf.sharedMesh;
            for (var i = 0; i < count; i++)
            {
                // Distinct defaults near int.MaxValue put submeshes without readable indices after
                // indexed ones. They also keep those submeshes in their original relative order,
                // although Array.Sort is not stable. For count 3 the defaults are MaxValue-3,
                // MaxValue-2 and MaxValue-1.
                first[i] = int.MaxValue - count + i;
                if (mesh == null || !mesh.isReadable || i >= mesh.subMeshCount) continue;
                foreach (var index in mesh.GetIndices(i))
                    if (index < first[i]) first[i] = index;
            }
            var order = new int[count];
            for (var i = 0; i < count; i++) order[i] = i;
            // Submeshes in order of their lowest vertex index.
            System.Array.Sort(order, (a, b) => first[a].CompareTo(first[b]));
            return order;
        }

        // Pieces drawn in the background queues with material copies: no
        // depth write, unlit for the sky, ground flag for the ground. The
        // shared materials stay unchanged.
        void Backdrop(Renderer r, bool sky, System.Func<int, int> queue)
        {
            var shared = r.sharedMaterials;
            var copies = new Material[shared.Length];
            for (var i = 0; i < shared.Length; i++)
            {
                // Empty material slots stay null in the new array and get no entry in _copies.
                if (shared[i] == null) continue;
                var copy = new Material(shared[i]) { name = shared[i].name };
                if (copy.HasProperty("_ZWrite")) copy.SetFloat("_ZWrite", 0f);
                if (sky && copy.HasProperty("_Unlit")) copy.SetFloat("_Unlit", 1f);
                if (!sky && copy.HasProperty("_Ground")) copy.SetFloat("_Ground", 1f);
                copy.renderQueue = queue(i);
                copies[i] = copy;
                var textured = copy.HasProperty(MainTexId) && shared[i].HasProperty(MainTexId);
                _copies.Add((copy, shared[i], textured));
                if (textured) SyncTexture(copy, shared[i]);
            }
            r.sharedMaterials = copies;
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            // Without a main camera the backdrop stays where it is, but texture syncing below
            // still runs.
            if (cam != null)
            {
                var p = cam.transform.position;
                transform.position = new Vector3(p.x, transform.position.y, p.z);
            }
            // Material animation writes to the shared material; mirror its
            // texture onto the copies.
            foreach (var (copy, source, texturedFrames) in _copies)
                if (copy != null && source != null && texturedFrames) SyncTexture(copy, source);
        }

        static void SyncTexture(Material copy, Material source)
        {
            // Texture, scale and offset are copied together, so a swapped frame or scrolled offset
            // on the source shows on the copy.
            copy.SetTexture(MainTexId, source.GetTexture(MainTexId));
            copy.SetTextureScale(MainTexId, source.GetTextureScale(MainTexId));
            copy.SetTextureOffset(MainTexId, source.GetTextureOffset(MainTexId));
        }

        // A mesh whose submeshes consist only of quads (six indices over four
        // vertices) is split on a copy into one submesh per quad, each with
        // its submesh's material, in order of the quad's lowest vertex index.
        void RestorePolygonSubmeshes(Renderer r)
        {
            if (!r.TryGetComponent<MeshFilter>(out var mf) || mf.sharedMesh == null) return;
            var mesh = mf.sharedMesh;
            var shared = r.sharedMaterials;
            var quads = new System.Collections.Generic.List<(int first, int[] indices, Material mat)>();
            for (var s = 0; s < mesh.subMeshCount; s++)
            {
                var tris = mesh.GetIndices(s);
                // An empty submesh, one that is not whole six-index blocks, or one without a
                // material slot aborts the split and leaves the renderer unchanged.
                if (tris.Length == 0 || tris.Length % 6 != 0 || s >= shared.Length) return;
                for (var b = 0; b < tris.Length; b += 6)
                {
                    var block = new int[6];
                    System.Array.Copy(tris, b, block, 0, 6);
                    // Two triangles sharing an edge use exactly four distinct vertices.
                    var distinct = new System.Collections.Generic.HashSet<int>(block).Count;
                    if (distinct != 4) return;  // not a quad
                    var first = int.MaxValue;
                    foreach (var i in block) if (i < first) first = i;
                    quads.Add((first, block, shared[s]));
                }
            }
            // Splits only when some submesh holds more than one quad: two submeshes of twelve
            // indices give four quads and four submeshes, while one quad per submesh changes
            // nothing.
            if (quads.Count <= mesh.subMeshCount) return;
            quads.Sort((a, b) => a.first.CompareTo(b.first));
            var copy = Object.Instantiate(mesh);
            copy.name = mesh.name;
            copy.subMeshCount = quads.Count;
            var mats = new Material[quads.Count];
            for (var i = 0; i < quads.Count; i++)
            {
                copy.SetTriangles(quads[i].indices, i, false);
                mats[i] = quads[i].mat;
            }
            copy.RecalculateBounds();
            // The shared mesh stays untouched.
            mf.sharedMesh = copy;
            r.sharedMaterials = mats;
            _meshCopies.Add(copy);
        }

        void OnDestroy()
        {
            // Only copies made here are destroyed; the source materials and meshes stay alive.
            foreach (var (copy, _, _) in _copies) if (copy != null) Destroy(copy);
            foreach (var mesh in _meshCopies) if (mesh != null) Destroy(mesh);
        }
    }
}
