/*
 * Spins the object about its local Z axis by ZDegrees every PeriodTicks ticks, at 181 ticks per
 * second.
 */
using UnityEngine;
namespace MW2 { public sealed class Mw2RotationTask : MonoBehaviour {
	public float ZDegrees;
	public int PeriodTicks = 181;
	private float _fractionalTicks;
	void Update()
	{
		if (PeriodTicks == 0) return;
		_fractionalTicks += Time.deltaTime * 181f;
		var ticks = Mathf.FloorToInt(_fractionalTicks);
		if (ticks <= 0) return;
		// The leftover fraction is kept, so no time is lost between frames.
		_fractionalTicks -= ticks;
		transform.localRotation *= Quaternion.AngleAxis(ZDegrees * ticks / PeriodTicks, Vector3.forward);
	}
} }
