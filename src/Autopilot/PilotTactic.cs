/*
 * Declares nine autopilot tactic values, numbered zero to eight in declared order.
 */
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
    public enum PilotTactic { Balanced, KeepRange, Flank, NavFirst, CombatFirst, UnitFirst, Mobile, Guard, MobileNav }
}
