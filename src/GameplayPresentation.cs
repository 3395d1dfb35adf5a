using UnityEngine;

namespace MW2
{
	/// <summary>Presentation-only fired weapon data.</summary>
	public interface IShotView
	{
		/// <summary>
		/// Presentation only: nothing here feeds back into combat state.
		/// </summary>
		bool DrawsOriginal { get; }
		void Started(Transform shot);
		bool Hit(Vector3 point, Vector3 back);
		void Gone(Vector3 point);
	}

	/// <summary>
	/// Draws a unit's death, final burst, lost section and being blown apart. Died and Burst
	/// return whether the game's original effect is drawn as well.
	/// </summary>
	public interface IUnitView
	{
		bool Died(Mw2MechCombat unit, Vector3 origin);
		bool Burst(Mw2MechCombat unit, Vector3 point);
		void SectionLost(Mw2MechCombat unit, int location, Vector3 point);
		void BlownApart(Mw2MechCombat unit, Vector3 origin);
	}

	/// <summary>Weapon spawner boundary.</summary>
	public interface IWeaponView
	{
		/// <summary>
		/// Fired gets the same shot data as Shot, minus reach.
		/// </summary>
		bool Fired(MW2.Formats.WeaponDef def, Mw2MechCombat owner, Vector3 muzzle, Vector3 direction);
		IShotView Shot(MW2.Formats.WeaponDef def, Mw2MechCombat owner, Vector3 muzzle, Vector3 direction, float reach);
	}
}
