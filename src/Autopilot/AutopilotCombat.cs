using UnityEngine;
using MW2.Formats;

namespace MW2.Autopilot
{
    /// <summary>Sensor-limited weapon choice and torso aim.</summary>
    public sealed class AutopilotCombat
    {
        private int _lastFireFrame = -100;
        private float _lastHeading;
        private float _lastBearing;
        private float _aimTime = -1f;
        private float _panRate;
        public bool AvoidAutocannons;

        public float PreferredRange = 180f;
        public float LastAimError = float.NaN;
        public float AimTolerance = 3f; // degrees
        public string WeaponName = "none";

        /// <summary>
        /// Tolerance is clamped to 0.05..3 degrees. An AimTolerance of 10 still needs an error
        /// under 3, and 0 needs an error under 0.05.
        /// </summary>
        internal static bool SteadyAim(float error, float tolerance) =>
            Mathf.Abs(error) < Mathf.Clamp(tolerance, 0.05f, 3f);

        // Autocannons are recognised by their name tokens (AC, UAC, LBAC, each with an optional
        // clan "c" and a calibre, as in "cAC20") or by LBX.
        internal static bool IsAutocannon(WeaponDef def) =>
            System.Text.RegularExpressions.Regex.IsMatch(def?.Name ?? "", "(?<![A-Za-z])c?(U|LB)?AC(?![A-Za-z])",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
            (def?.Name ?? "").IndexOf("LBX", System.StringComparison.OrdinalIgnoreCase) >= 0;

        public void Aim(Mw2MechCombat self, Mw2TorsoTwist twist, AutopilotSensors sensor, PilotTactic tactic,
                        ref PilotControls c, bool groupFire = false)
        {
            // Stays -1 when no weapon qualifies. The standoff range below is still updated before
            // the early return.
            c.weapon = -1;
            // One weapon is chosen: working, loaded, preferably in range, ready and cool enough.
            float best = float.NegativeInfinity;
            float maxSearchRange = 0f;
            for (int i = 0; i < self.Weapons.Count; i++)
            {
                var w = self.Weapons[i];
                // AMS is never selected.
                if (w.Def == null || w.Def.IsAms || !self.PilotWeaponWorks(i) || w.Ammo == 0) continue;
                // With group fire, a weapon is skipped if any weapon sharing its group is an
                // autocannon, whether or not that weapon works.
                if (AvoidAutocannons && (IsAutocannon(w.Def)
                    || (groupFire && self.Weapons.Exists(member => member.Group == w.Group && IsAutocannon(member.Def))))) continue;
                if (sensor.ManualVisual && w.Def.LockOn) continue;
                // This is taken before the range and heat checks, so out-of-range and hot weapons
                // still widen the standoff zone.
                maxSearchRange = Mathf.Max(maxSearchRange, w.Def.RangeMeters);
                bool inRange = sensor.Distance >= w.Def.MinRangeMeters &&
                               sensor.Distance <= ShotRange(w.Def, tactic == PilotTactic.Guard && sensor.Structure != null);
                float oneFrameHeat = w.Def.Heat * Mathf.Max(1, w.Def.Burst);
                // Example: Damage 10, Burst 1 and RecycleTicks 181 give 10. Burst and RecycleTicks
                // below 1 count as 1.
                float rateValue = w.Def.Damage * Mathf.Max(1, w.Def.Burst) * 181f / Mathf.Max(1, w.Def.RecycleTicks);
                // Being in range (+1000) outweighs every other term except the heat penalty. Ready
                // state 1 adds 80.
                float s = (inRange ? 1000f : 0f) + (w.State == 1 ? 80f : 0f)
                    + rateValue
                    - oneFrameHeat * 2f;
                // A selected lock-on weapon in range is kept.
                if (i == self.SelectedWeapon && w.Def.LockOn && inRange && (tactic != PilotTactic.Guard || w.State != 3)) s += 150f;
                // A shot that would bring heat to 65 or more costs 2000, which drops even an
                // in-range weapon below any cooler candidate.
                if (self.Heat + oneFrameHeat >= 65f) s -= 2000f;
                if (s > best) { best = s; c.weapon = i; }
            }

            // Standoff zone comes from loaded weapon range.
            PreferredRange = Mathf.Clamp(maxSearchRange * (tactic == PilotTactic.KeepRange ? 0.8f : 0.6f), 60f, 650f);
            // Example: a longest range of 500 gives 400 for KeepRange and 300 otherwise, and Guard
            // caps it at 200. With no candidate the result is 60.
            if (tactic == PilotTactic.Guard) PreferredRange = Mathf.Min(PreferredRange, 200f);
            if (c.weapon < 0 || twist == null || !sensor.HasTarget) return;

            var mounted = self.Weapons[c.weapon];
            var def = mounted.Def;
            WeaponName = def.Name;
            self.WeaponAimRay(twist, out Vector3 origin, out Vector3 dir);
            Vector3 p = sensor.Point;
            // Lead the target by its observed velocity, except for lock-on weapons.
            if (sensor.Clear && !def.LockOn)
            {
                Vector3 rel = p - origin;
                Vector3 enemyV = sensor.ObservedVelocity;
                // Mobile tactics allow the whole projectile lifetime (LifetimeTicks / 181) for the
                // intercept. Other tactics use 1.5.
                float flight = AutopilotPolicy.MobileTactic(tactic) ? def.LifetimeTicks / 181f : 1.5f;
                // Speed takes the same 0.01 scale as the range fields and the same 181 factor as
                // the lifetime conversion.
                float leadSeconds = AutopilotPolicy.InterceptSeconds(rel.x, rel.y, rel.z, enemyV.x, enemyV.y, enemyV.z, def.Speed * 181f * 0.01f, flight);
                p += enemyV * leadSeconds;
            }
            Vector3 toPoint = p - origin;
            float bodyYaw = self.transform.eulerAngles.y;
            float bearing = Mathf.Atan2(toPoint.x, toPoint.z) * Mathf.Rad2Deg;
            float bearingRate = 0f;
            // _aimTime starts at -1, so the first call takes no rate sample.
            float elapsed = Time.time - _aimTime;
            // The bearing rate is only sampled across short gaps, so a stale sample is never reused.
            if (_aimTime >= 0f && elapsed > 0f && elapsed < 0.2f)
            {
                // Subtracting the body's own heading change leaves only the target's motion
                // relative to the body.
                float turnRate = (Mathf.DeltaAngle(_lastBearing, bearing) - Mathf.DeltaAngle(_lastHeading, bodyYaw)) / elapsed;
                // Smoothed with weight 0.15 per call and limited to ±180 degrees per second.
                _panRate = Mathf.Lerp(_panRate, Mathf.Clamp(turnRate, -180f, 180f), 0.15f);
                bearingRate = _panRate;
            }
            else _panRate = 0f;
            _lastHeading = bodyYaw;
            _lastBearing = bearing;
            _aimTime = Time.time;
            // Pan is the yaw the torso must add so the muzzle, not the body, faces the target.
            float torsoAim = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            float appliedYaw = Mathf.DeltaAngle(bodyYaw + twist.Current, torsoAim);
            // The bearing rate leads the pan by 0.2 s, so a target drifting 30 degrees per second
            // adds 6 degrees. The result stays within the twist limit.
            c.pan = Mathf.Clamp(Mathf.DeltaAngle(bodyYaw, bearing) - appliedYaw + bearingRate * 0.2f, -twist.Limit, twist.Limit);
            float muzzlePitch = Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
            // The muzzle's pitch offset from the torso is removed the same way as for yaw, limited
            // to ±60 degrees.
            c.pitch = Mathf.Clamp(Mathf.Atan2(toPoint.y,
                new Vector2(toPoint.x, toPoint.z).magnitude) * Mathf.Rad2Deg - (muzzlePitch - twist.Pitch), -60f, 60f);
            LastAimError = Vector3.Angle(dir, toPoint);
            bool targetInRange = sensor.Distance >= def.MinRangeMeters &&
                                 sensor.Distance <= ShotRange(def, tactic == PilotTactic.Guard && sensor.Structure != null);
            // Shots are at least 3 frames apart. _lastFireFrame starts at -100, so the first frame
            // may fire.
            c.fire = sensor.Attackable &&
                     SteadyAim(LastAimError, AimTolerance) &&
                     Time.frameCount - _lastFireFrame >= 3 &&
                     AutopilotPolicy.FireAllowed(self.Heat, def.Heat, def.Burst, mounted.State == 1, targetInRange,
                                                 sensor.Clear, LastAimError, def.LockOn, self.Locked);
            // Group readiness can only withdraw a shot already allowed for the selected weapon.
            if (c.fire && groupFire)
                c.fire = GroupReady(self, c.weapon, sensor.Distance, tactic == PilotTactic.Guard && sensor.Structure != null);
            if (c.fire) _lastFireFrame = Time.frameCount;
        }

        // Gravity-free type-6 projectiles fired at a structure reach as far as their flight carries them.
        internal static float ShotRange(WeaponDef def, bool structure)
        {
            // !(Speed > 0) also rejects NaN speeds.
            if (!structure || def.ProjectileType != 6 || Mathf.Abs(def.Gravity) >= 1e-7f || !(def.Speed > 0f)) return def.RangeMeters;
            // Example: Speed 1000 and 58 LifetimeTicks give 1000 * 0.01 * 50 = 500 m. Lifetimes of
            // 8 or less fall back to RangeMeters.
            return Mathf.Max(def.RangeMeters, def.Speed * 0.01f * Mathf.Max(0, def.LifetimeTicks - 8));
        }

        // The selected weapon's group fires only when every working, loaded member is ready,
        // in range and locked if it needs a lock, and the summed heat stays below 65.
        internal static bool GroupReady(Mw2MechCombat self, int selected, float distance, bool structure = false)
        {
            // An out-of-range index, including -1 for no selection, means not ready.
            if (selected < 0 || selected >= self.Weapons.Count) return false;
            int group = self.Weapons[selected].Group;
            float heat = self.Heat;
            bool any = false;
            for (int i = 0; i < self.Weapons.Count; i++)
            {
                var w = self.Weapons[i]; var def = w.Def;
                // AMS members never count.
                if (w.Group != group || def == null || def.IsAms || !self.PilotWeaponWorks(i) || w.Ammo == 0) continue;
                any = true;
                // One member that is not ready, out of range or unlocked vetoes the whole group.
                if (w.State != 1 || distance < def.MinRangeMeters || distance > ShotRange(def, structure)) return false;
                if (def.LockOn && !self.Locked) return false;
                // Starts from current heat. Negative heat counts as 0 and Burst below 1 counts as
                // 1.
                heat += Mathf.Max(0f, def.Heat) * Mathf.Max(1, def.Burst);
            }
            // A group with no eligible member, such as one holding only AMS, never fires.
            return any && heat < 65f;
        }
    }
}
