using System.Collections.Generic;
using UnityEngine;

namespace MW2
{
    // Section of each node of a unit, with a damage level per node.
    public class Mw2HitMap : MonoBehaviour
    {
        /// <summary>
        /// Parallel lists, where Sections[i] is the section of Nodes[i].
        /// </summary>
        public List<Transform> Nodes = new();
        public List<int> Sections = new();
        /// <summary>
        /// Indexed like Nodes. Null means every level is 0.
        /// </summary>
        int[] _levels;

        // Clears all damage levels.
        public void ResetDamage() => _levels = null;

        public int SectionOf(Transform t)
        {
            // Walks up to the nearest listed ancestor, stopping before the unit's own transform.
            for (; t != null && t != transform; t = t.parent)
            {
                var i = Nodes.IndexOf(t);
                if (i >= 0) return Sections[i];
            }
            return -1;  // no section
        }

        // Whether the node has a section of its own.
        public bool HasOwnSection(Transform part) => Nodes.Contains(LodOf(part));

        // Staged LOD children share the section and level of their parent.
        static Transform LodOf(Transform part) =>
            Mw2LodGroup.IsLodChild(part) ? part.parent : part;

        // Damage level of a node; 0 when it has none.
        public int LevelOf(Transform part)
        {
            var index = Nodes.IndexOf(LodOf(part));
            // The length check covers Nodes growing after the levels were sized.
            return index < 0 || _levels == null || index >= _levels.Length
                ? 0
                : _levels[index];
        }

        // Raises nodes of the given section to the level (1 to 15), walking
        // down from the unit's root; a node already at or above the level
        // stops the descent into its children.
        public void RaiseDamage(int level, int section)
        {
            if (level <= 0 || level >= 16) return;
            // A change in the node count discards all existing levels.
            if (_levels == null || _levels.Length != Nodes.Count)
                _levels = new int[Nodes.Count];
            // LOD children are skipped because they read their parent's level through LodOf.
            foreach (Transform root in transform)
                if (!Mw2LodGroup.IsLodChild(root)) Raise(root, level, section);
        }

        void Raise(Transform node, int level, int section)
        {
            var index = Nodes.IndexOf(node);
            // This stop applies whatever the node's section. Nodes of other sections, or unlisted
            // ones, otherwise let the descent continue.
            if (index >= 0 && _levels[index] >= level) return;
            if (index >= 0 && Sections[index] == section) _levels[index] = level;
            foreach (Transform child in node)
                if (!Mw2LodGroup.IsLodChild(child)) Raise(child, level, section);
        }
    }
}
