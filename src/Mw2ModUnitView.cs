/*
 * Each unit event looks up the unit's look and passes the matching part to Draw, which flashes it
 * facing the unit's level heading. The result tells the game whether to draw the original effect
 * too.
 */
using UnityEngine;

namespace MW2
{
    /// <summary>Draws the mods' looks for a unit's death, its final burst, a lost section
    /// and its being blown apart.</summary>
    public sealed class Mw2ModUnitView : IUnitView
    {
        public bool Died(Mw2MechCombat unit, Vector3 origin)
        {
            return Draw(unit, Mw2WeaponLooks.Get(unit)?.Death, origin, "death");
        }

        public bool Burst(Mw2MechCombat unit, Vector3 point)
        {
            return Draw(unit, Mw2WeaponLooks.Get(unit)?.Burst, point, "burst");
        }

        public void SectionLost(Mw2MechCombat unit, int location, Vector3 point)
        {
            Draw(unit, Mw2WeaponLooks.Get(unit)?.Section, point, "section");
        }

        public void BlownApart(Mw2MechCombat unit, Vector3 origin)
        {
            Draw(unit, Mw2WeaponLooks.Get(unit)?.BlowApart, origin, "blow apart");
        }

        private static bool Draw(Mw2MechCombat unit, Formats.WeaponLook.FlashLook part, Vector3 point, string name)
        {
            // With no look for this event, only the original is drawn.
            if (part == null)
                return true;
            Vector3 forward = unit != null ? unit.transform.forward : Vector3.forward;
            // Only the heading is kept; a unit facing straight up or down falls back to world
            // forward.
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-6f)
                forward = Vector3.forward;
            Mw2WeaponLooks.Flash(part, point, Vector3.up, Quaternion.LookRotation(forward.normalized, Vector3.up), "unit " + name);
            return !part.HideOriginal;
        }
    }
}
