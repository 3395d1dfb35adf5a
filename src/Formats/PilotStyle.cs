namespace MW2.Formats;

/// <summary>A pilot's combat style: attack range, group fire mode, heat
/// limit, taunt percent, low aim offset and lead targeting.</summary>
public readonly struct PilotStyle
{
/// <summary>
/// The constructor stores the values as given and checks no ranges.
/// </summary>
public readonly int AttackRange, GroupFire, HeatLimit, TauntPercent, AimLow, LeadTarget;

public PilotStyle(int range, int group, int heat, int taunt, int low, int lead)
{
AttackRange = range;
GroupFire = group;
HeatLimit = heat;
TauntPercent = taunt;
AimLow = low;
LeadTarget = lead;
}
}
