using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Where the shots of a unit leave it: one node per section of the model, eight in all.
    /// A section without a node fires from the fallback the caller gives.
    /// </summary>
    public class Mw2WeaponMounts : MonoBehaviour
    {
        /// <summary>
        /// Eight by default; an index outside the array, or an empty slot, gives null or the
        /// fallback.
        /// </summary>
        public Transform[] Sections = new Transform[8];

        public Transform MuzzleNode(int section) =>
            section >= 0 && section < Sections.Length ? Sections[section] : null;

        /// <summary>The muzzle of a section - the fallback where it has none.</summary>
        public Vector3 Muzzle(int section, Vector3 fallback) =>
            section >= 0 && section < Sections.Length && Sections[section] != null
                ? Sections[section].position
                : fallback;
    }
}
