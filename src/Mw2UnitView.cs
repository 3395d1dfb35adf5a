using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Extension point for mech presentation. A visual backend supplies the
    /// dying animations; gameplay code only talks to this facade. A backend
    /// that plays a clip returns false and the gameplay-side removal waits
    /// for it to finish; a backend that does nothing lets gameplay remove
    /// immediately.
    /// </summary>
    public interface IUnitView
    {
        /// <summary>
        /// Unit destroyed by damage. True: the caller removes the unit now.
        /// </summary>
        bool Died(Mw2MechCombat unit, Vector3 origin);

        /// <summary>
        /// Unit destroyed by a blast point. Same removal contract as
        /// <see cref="Died"/>.
        /// </summary>
        bool Burst(Mw2MechCombat unit, Vector3 point);

        /// <summary>
        /// A section separated from the mech which keeps running.
        /// No removal contract: the mech is still on its feet.
        /// </summary>
        void SectionLost(Mw2MechCombat unit, int location, Vector3 point);

        /// <summary>
        /// Unit blown apart by an explosion.
        /// </summary>
        void BlownApart(Mw2MechCombat unit, Vector3 origin);
    }

    /// <summary>
    /// Slot for <see cref="IUnitView"/> backends. Exceptions thrown by a
    /// backend are logged and treated as immediate removal.
    /// </summary>
    public static class Mw2UnitView
    {
        /// <summary>
        /// Null means no backend: deaths remove at once and section and blast events do nothing.
        /// </summary>
        public static IUnitView Current;

        /// <summary>No backend supplies a corpse: removal is immediate.</summary>
        public static bool Died(Mw2MechCombat unit, Vector3 origin)
        {
            if (Current == null)
            {
                // No backend supplies a clip, so the caller removes the unit now.
                return true;
            }

            try
            {
                return Current.Died(unit, origin);
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                // A failing backend counts as immediate removal, so the unit never waits on a clip
                // that was not started.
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
                // Same rule as Died: a failure means immediate removal.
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
