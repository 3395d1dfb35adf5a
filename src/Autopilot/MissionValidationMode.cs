/*
 * Counts coverage events for validation runs by comparing director and mech state against the
 * snapshot from the previous Sample. NAV visits, objective state changes and unit flag transitions
 * raise counters only when something changes, so repeated samples of the same state count once.
 * Finish takes a last sample and adds review notes for any kind of coverage that was never
 * observed.
 */
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
	// Coverage observations for non-gating validation.
	public sealed class MissionValidationMode
	{
		readonly Mw2MissionDirector _director;
		readonly HashSet<int> _navs = new HashSet<int>();
		/// <summary>
		/// Keyed by team and order index; the first time an order is seen, it counts if it is
		/// already Active or Succeeded.
		/// </summary>
		readonly Dictionary<(int team, int order), Mw2MissionDirector.State> _orders = new Dictionary<(int, int), Mw2MissionDirector.State>();
		readonly Dictionary<Mw2MechCombat, int> _units = new Dictionary<Mw2MechCombat, int>();
		public readonly ValidationCoverage Coverage = new ValidationCoverage();

		public MissionValidationMode(Mw2MissionDirector director, bool invulnerabilityRequested) { _director = director; Coverage.invulnerabilityRequested = invulnerabilityRequested; Coverage.effectiveInvulnerability = Mw2Options.GameOptions.Invulnerable; }

		public void Sample()
		{
			for (int i = 0; i < _director.Navs.Count; i++) if (_director.NavVisited(i) && _navs.Add(i)) { Coverage.navTriggers++; MissionTelemetry.Note("validation_nav", _director.Navs[i].File); }
			foreach (var team in _director.Teams) for (int i = 0; i < team.Orders.Count; i++)
			{
				var key = (team.Team, i); var state = _director.StateOf(team.Team, i);
				if (!_orders.TryGetValue(key, out var old) || old != state)
				{
					if (state == Mw2MissionDirector.State.Active) Coverage.objectiveActivations++;
					if (state == Mw2MissionDirector.State.Succeeded) Coverage.objectiveCompletions++;
				}
				_orders[key] = state;
			}
			foreach (var mech in Mw2MechCombat.All) if (mech != null)
			{
				var f = mech.GamepieceFlags;
				// The first time a mech is seen, it counts only as a registration; reveals and
				// deaths need an earlier snapshot to compare against.
				if (!_units.TryGetValue(mech, out var old)) Coverage.unitRegistrations++;
				else
				{
					// A reveal is bit 0x800 going from set to clear; a death is a mask-6 bit
					// appearing where none was set before.
					if ((old & 0x800) != 0 && (f & 0x800) == 0) Coverage.unitReveals++;
					if ((old & 6) == 0 && (f & 6) != 0) Coverage.unitDeaths++;
				}
				_units[mech] = f;
			}
			// Overwritten on every sample, so it shows the latest state rather than whether a
			// finish was ever seen.
			Coverage.originalFinishObserved = _director.MissionResult != 0;
		}

		public void Finish()
		{
			Sample();
			var notes = new List<string>();
			if (Coverage.navTriggers == 0) notes.Add("No NAV arrival observed; NAV-trigger coverage remains unverified");
			if (Coverage.unitReveals == 0) notes.Add("No hidden-to-visible unit transition observed; reinforcement coverage remains unverified");
			// Surface the fact as neutral coverage instead of guessing whether that ending is wrong.
			if (!Coverage.originalFinishObserved) notes.Add("No original mission finish observed before test deadline");
			notes.Add("Coverage counts are observations, not proof that every scenario branch is correct");
			Coverage.reviewNotes = notes.ToArray();
		}
	}
}
