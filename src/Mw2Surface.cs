using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Marks a map piece for the mech walk model (see <see cref="Mw2Walkway"/>):
    /// CollisionType 0 is walkable ground, 1 is a wall/building, anything
    /// else is a visual mesh.
    /// </summary>
    public class Mw2Surface : MonoBehaviour
    {
        /// <summary>
        /// Newest enabled first, as OnEnable inserts at the front.
        /// </summary>
        internal static readonly List<Mw2Surface> All = new();

        public int CollisionType;

        [HideInInspector]
        public BoxCollider AxisBox;

        [HideInInspector]
        public Renderer[] BoxSources;

        /// <summary>Higher wins when overlapping surfaces disagree; see
        /// <see cref="SceneCollisionOrder"/>.</summary>
        internal long CollisionOrder { get; private set; }

        private void OnEnable()
        {
            // Taken anew on every enable, so a re-enabled surface gets a fresh order.
            CollisionOrder = SceneCollisionOrder.Activate();
            // Installation order, newest first.
            All.Insert(0, this);
        }

        private void OnDisable() => All.Remove(this);

        /// <summary>
        /// Axis-aligned walk box (type 0) or wall box (1) with its child
        /// collider (see <see cref="Mw2Walkway"/>).
        /// </summary>
        internal bool UsesNativeBox =>
            (CollisionType == 0 || CollisionType == 1) && AxisBox != null;

        /// <summary>
        /// Fits the child box to the mesh renderers' actual world bounds.
        /// </summary>
        public bool RefreshWorldBox()
        {
            // A missing or disabled box, or no source list, leaves the collider untouched and
            // reports false.
            if (AxisBox == null || BoxSources == null || !AxisBox.enabled)
            {
                return false;
            }

            // The default bounds are only a placeholder; the first non-null renderer replaces
            // them, so the world origin is not pulled into the box.
            var bounds = default(Bounds);
            var found = false;
            foreach (var renderer in BoxSources)
            {
                if (renderer == null) { continue; }
                if (found) { bounds.Encapsulate(renderer.bounds); }
                else { bounds = renderer.bounds; found = true; }
            }

            // All sources null: the collider keeps its old size.
            if (!found) { return false; }
            // Identity rotation keeps the box axis-aligned in world space whatever the parents'
            // rotation.
            AxisBox.transform.SetPositionAndRotation(bounds.center, Quaternion.identity);
            // World extent through the transform's own lossy scale, so the
            // collider stays box-sized even under an imperfect parent chain.
            var scale = AxisBox.transform.lossyScale;
            // The transform already sits on the bounds centre.
            AxisBox.center = Vector3.zero;
            // Example: bounds 4 wide under a lossy scale of 2 give size 2, which is 4 in the
            // world. A zero scale axis gets size 0 instead of a division by zero.
            AxisBox.size = new Vector3(
                scale.x != 0 ? bounds.size.x / Mathf.Abs(scale.x) : 0,
                scale.y != 0 ? bounds.size.y / Mathf.Abs(scale.y) : 0,
                scale.z != 0 ? bounds.size.z / Mathf.Abs(scale.z) : 0);
            return true;
        }

        /// <summary>Types 0 and 5 carry the mech.</summary>
        public bool Walkable => CollisionType == 0 || CollisionType == 5;
    }
}
