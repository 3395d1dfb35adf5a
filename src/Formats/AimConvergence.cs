namespace MW2.Formats;

/// <summary>The per-AI weapon convergence distance, in world units, eased
/// toward its target over time. Both distances start at 50000.</summary>
public sealed class AimConvergence
{
private int _fastStamp;
private int _slowStamp;

public int Distance { get; private set; } = 50000;
public int LongDistance { get; private set; } = 50000;

/// <summary>now is the current tick; a target hit sets the long distance
/// to the hit distance, at least 2000.</summary>
public int Update(int now, bool targetHit, float hitDistance)
{
// The long distance drifts back toward 50000. A hit in the same call overrides that drift.
LongDistance = Advance(LongDistance, 50000, 3620, now, ref _slowStamp);
if (targetHit)
LongDistance = hitDistance <= 2000.0f ? 2000 : (int)hitDistance;
// Distance chases LongDistance with period 36, far faster than the 3620 drift.
Distance = Advance(Distance, LongDistance, 36, now, ref _fastStamp);
return Distance;
}

/// <summary>Moves current toward target by delta * elapsed / period in
/// integer arithmetic, snapping to the target when the step reaches it.
/// The stamp is always refreshed.</summary>
private static int Advance(int current, int target, int period, int now, ref int stamp)
{
int delta = target - current;
if (delta != 0)
{
// Delta 1000 over 18 ticks with period 36 gives a step of 500. Integer division truncates toward
// zero, and zero elapsed ticks means no move.
int step = delta * (now - stamp) / period;
current = delta < 0 && step <= delta || delta > 0 && delta <= step
? target
: current + step;
}
stamp = now;
return current;
}
}
