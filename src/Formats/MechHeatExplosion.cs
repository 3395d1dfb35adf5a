using System;
using System.Collections.Generic;

namespace MW2.Formats
{
    /// <summary>
    /// Picks the ammo bin a heat explosion detonates: the first slot, in section order, whose id is an ammo
    /// bin that still holds ammo.
    /// </summary>
    public static class MechHeatExplosion
    {
        /// <summary>Returns the 1-based section and the slot index, or (0, -1) when there is none. The
        /// hasAmmo callback supplies the ammo state of a bin id.</summary>
        public static (int SectionIndex, int SlotIndex) FirstLiveAmmo(
            IList<int>[] sections, bool[] sectionGone, Func<int, bool> hasAmmo)
        {
            if (sections == null || hasAmmo == null) { return (0, -1); }
            // Fixed eight-section linear walk, skipping destroyed sections.
            for (int s = 0; s < Math.Min(8, sections.Length); s++)
            {
                // A null or short sectionGone array counts the uncovered sections as intact; only
                // the first eight sections are ever searched.
                if (sectionGone != null && s < sectionGone.Length && sectionGone[s]) { continue; }
                var slots = sections[s];
                if (slots == null) { continue; }
                for (int j = 0; j < slots.Count; j++)
                {
                    // Ids above 10000 are taken as ammo bins. The section is returned 1-based but
                    // the slot 0-based.
                    if (slots[j] > 10000 && hasAmmo(slots[j])) { return (s + 1, j); }
                }
            }
            return (0, -1);
        }
    }
}
