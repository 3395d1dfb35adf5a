using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;
using UnityEngine.Rendering;
using UnityMesh = UnityEngine.Mesh;

namespace MW2
{
    /// <summary>Plain LOD switching: only the renderers of one level are enabled.</summary>
    [ExecuteAlways]
    public class Mw2LodGroup : MonoBehaviour
    {
        /// <summary>The renderers shown at one LOD level.</summary>
        [System.Serializable]
        public class Level
        {
            public int Lod;
            public Renderer[] Renderers;
        }
        public List<Level> Levels = new();
        /// <summary>
        /// Level numbers start at 1, because Show clamps to at least 1.
        /// </summary>
        public int Current = 1;

        /// <summary>The shell renderers, made hideable as a whole by <see cref="ShellHidden"/>.</summary>
        public List<Renderer> Shell = new();
        private bool _shellHidden;
        private readonly HashSet<Renderer> _hidden = new();

        /// <summary>Hides the shell renderers of the current level; clearing it shows them again
        /// unless they were hidden outright.</summary>
        public bool ShellHidden
        {
            get => _shellHidden;
            set
            {
                // Assigning the value it already has does nothing.
                if (_shellHidden == value) return;
                _shellHidden = value;
                // Only the current level is touched; the other levels are already disabled, and
                // Show reapplies Visible when it switches to them.
                foreach (var lvl in Levels)
                    if (lvl.Lod == Current)
                        foreach (var r in lvl.Renderers)
                            if (r != null) r.enabled = Visible(r);
            }
        }

        /// <summary>
        /// An outright hide always wins; membership in Shell only matters while ShellHidden is set.
        /// </summary>
        private bool Visible(Renderer r) => !_hidden.Contains(r)
            && !(_shellHidden && Shell != null && Shell.Contains(r));

        /// <summary>Hide a renderer outright — the global hide list survives LOD switches.</summary>
        public void Hide(Renderer r)
        {
            if (r == null) return;
            _hidden.Add(r);
            // Visible checks _hidden, so later LOD switches keep this renderer off until
            // ShowAgain.
            r.enabled = false;
        }

        /// <summary>Show everything again.</summary>
        public void ShowAgain()
        {
            _hidden.Clear();
            int lod = Current;
            // Show returns early when the chosen level equals Current, so Current must differ for
            // visibility to be recomputed.
            Current = -1;       // force the switch to redo visibility
            Show(lod);
        }
        /// <summary>Switch to the highest level at or below <paramref name="lod"/>.</summary>
        public void Show(int lod)
        {
            // Levels must be sorted ascending by Lod, since MaxLod reads the last entry. With
            // levels 1, 2 and 4, Show(3) picks level 2.
            lod = Mathf.Clamp(lod, 1, MaxLod);
            Level chosen = null;
            foreach (var l in Levels)
                if (l.Lod <= lod) chosen = l;   // highest match wins (sorted ascending)
            // chosen is null when there are no levels or every Lod is above the request; nothing
            // changes then.
            if (chosen == null || chosen.Lod == Current) return;
            foreach (var l in Levels)
                foreach (var r in l.Renderers)
                    if (r != null) r.enabled = l == chosen && Visible(r);
            Current = chosen.Lod;
            // Notify the hit parts of the chosen level that belong to this group.
            foreach (var r in chosen.Renderers)
                if (r != null && r.transform.IsChildOf(transform) && r.TryGetComponent(out Mw2HitPart hboxP) &&
                    hboxP.HitCollider != null && hboxP.HitCollider.enabled) hboxP.ModelActivated();
        }

        /// <summary>The highest level number present.</summary>
        public int MaxLod => Levels.Count == 0 ? 1 : Levels[^1].Lod;

        /// <summary>
        /// Keyed by mesh and never cleared, so vertex edits after the first Radius call are not
        /// reflected.
        /// </summary>
        private static readonly Dictionary<UnityMesh, float> s_radius = new();

        /// <summary>Whether <paramref name="t"/> is a child named like "LODn ...".</summary>
        public static bool IsLodChild(Transform t) => t.name.Length > 4 && t.name.StartsWith("LOD") &&
            char.IsDigit(t.name[3]) && t.name[4] == ' ' && t.parent != null;

        /// <summary>A non-LOD node's one mesh, or an LOD parent's child for its visible LOD.</summary>
        public static MeshFilter NodeMesh(Transform node, Mw2LodGroup lods)
        {
            MeshFilter mfv = null;
            // With at most one level there is nothing to pick, so the node's own filter is used.
            if (lods != null && lods.Levels.Count > 1)
            {
                // The node may itself be a renderer of the current level; otherwise look for its LOD child.
                var current = lods.Levels.Find(l => l.Lod == lods.Current);
                if (current != null && node.TryGetComponent(out MeshRenderer laneMeshRenderer) && System.Array.IndexOf(current.Renderers, laneMeshRenderer) >= 0)
                    node.TryGetComponent(out mfv);
                else foreach (Transform child in node)
                {
                    // The trailing space keeps "LOD1 " from matching a "LOD12 ..." child.
                    if (!child.name.StartsWith($"LOD{lods.Current} ")) continue;
                    if (child.TryGetComponent(out mfv)) break;
                }
            }
            else node.TryGetComponent(out mfv);
            // Returns null rather than a filter with no mesh.
            return mfv != null && mfv.sharedMesh != null ? mfv : null;
        }

        public static float Radius(UnityMesh mesh)
        {
            if (mesh == null) return 0;
            if (s_radius.TryGetValue(mesh, out float cached)) return cached;
            // Measured from the bounds centre, not the pivot; an empty mesh gives 0.
            var center = mesh.bounds.center;
            float radius = 0;
            foreach (var v in mesh.vertices) radius = Mathf.Max(radius, (v - center).magnitude);
            s_radius[mesh] = radius;
            return radius;
        }

        private void OnEnable()
        {
            // Reset the shell renderers to full shade.
            var block = new MaterialPropertyBlock();
            int _ShadeFull = Shader.PropertyToID("_ShadeFull");
            foreach (var r in Shell)
            {
                if (r == null) continue;
                // Reading the block first keeps the renderer's other per-renderer properties.
                r.GetPropertyBlock(block);
                block.SetFloat(_ShadeFull, 1f);
                r.SetPropertyBlock(block);
                // Clearing keeps one renderer's values from leaking into the next.
                block.Clear();
            }
        }

    }
}
