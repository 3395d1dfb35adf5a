using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Hands the shots of the combat core to the installed view, if there is one.
    /// <para>
    /// A view that throws is logged and never stops the shot itself.
    /// </para>
    /// </summary>
    public static class Mw2WeaponView
    {
        /// <summary>The view in charge - null is the pure combat core with no drawing at all.</summary>
        public static IWeaponView Current;

        public static bool Fired(WeaponDef def, Mw2MechCombat owner, Vector3 muzzle,
            Vector3 direction)
        {
            // No view answers true, the same as a view that throws.
            if (Current == null)
                return true;
            try
            {
                return Current.Fired(def, owner, muzzle, direction);
            }
            catch (System.Exception ex)
            {
                // Logged, never rethrown: an error in drawing cannot stop the combat core.
                Debug.LogException(ex);
                return true; // the shot goes on whatever the view does
            }
        }

        /// <summary>The look drawn along this shot - or null where nobody draws one (a weapon
        /// with no look, no view at all). Reach is how far the shot may go.</summary>
        public static IShotView Shot(WeaponDef def, Mw2MechCombat owner, Vector3 muzzle,
            Vector3 direction, float reach)
        {
            // Callers get null both with no view and when the view throws, and must draw nothing
            // then.
            if (Current == null)
                return null;
            try
            {
                return Current.Shot(def, owner, muzzle, direction, reach);
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                return null; // the flash is the one to lose - the gun still fired
            }
        }
    }
}
