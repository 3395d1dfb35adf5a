using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Slot for <see cref="IUnitView"/> backends. Exceptions thrown by a
    /// backend are logged and the game's original effect is drawn.
    /// </summary>
    public static class Mw2UnitView
    {
        /// <summary>
        /// Null means no backend: the original death and burst effects are drawn and section and
        /// blast events do nothing.
        /// </summary>
        public static IUnitView Current;

        /// <summary>True when the game's original death effect is drawn as well.</summary>
        public static bool Died(Mw2MechCombat unit, Vector3 origin)
        {
            if (Current == null)
            {
                // With no backend only the original is drawn.
                return true;
            }

            try
            {
                return Current.Died(unit, origin);
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                // A failing backend leaves the original effect drawn.
                return true;
            }
        }

        public static bool Burst(Mw2MechCombat unit, Vector3 point)
        {
            if (Current == null)
            {
                return true;
            }

            try
            {
                return Current.Burst(unit, point);
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                // Same rule as Died: a failure leaves the original drawn.
                return true;
            }
        }

        /// <summary>A section release: a backend spawns its visual piece;
        /// nothing is removed, the mech keeps running.</summary>
        public static void SectionLost(Mw2MechCombat unit, int location, Vector3 point)
        {
            if (Current == null)
            {
                return;
            }

            try
            {
                Current.SectionLost(unit, location, point);
            }
            catch (System.Exception ex)
            {
                // Failures are only logged; the mech keeps running.
                Debug.LogException(ex);
            }
        }

        public static void BlownApart(Mw2MechCombat unit, Vector3 origin)
        {
            if (Current == null)
            {
                return;
            }

            try
            {
                Current.BlownApart(unit, origin);
            }
            catch (System.Exception ex)
            {
                // Failures are only logged.
                Debug.LogException(ex);
            }
        }
    }
}
