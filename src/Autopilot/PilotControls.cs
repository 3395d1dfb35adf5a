/*
 * Defines one set of mech control inputs and the enum of pilot behavior states.
 */
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
	public struct PilotControls
	{
		public float throttle;
		public float turn;
		public float pan;
		public float pitch;
		public bool reverse;
		public bool jump;
		public bool fire;
		public int weapon;
	}

	public enum PilotState { Navigation, Search, Engage, Evade, Reposition, Retreat, CompleteObjective, MissionFinished }
}
