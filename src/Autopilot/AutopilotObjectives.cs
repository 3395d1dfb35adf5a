/*
 * Chooses where an autopilot-driven mech should head each tick from the mission state of team 0,
 * and holds the small rules used for fighting, firing, aiming and stuck detection.
 * AutopilotObjectives.Update works through an explicit NAV route first, then the first active
 * vital order that names a NAV or a unit to protect, then unvisited NAVs, and last an endless ring
 * patrol around the NAVs. The patrol counters and the set of searched NAVs persist across calls,
 * while the destination and defence flags are rebuilt on every call. AutopilotPolicy and
 * StuckDetector are used alongside it.
 */
using System;
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
    public sealed class AutopilotObjectives
    {
        /// <summary>
        /// HasDestination, PreferDestination, Defending and DefenseAssets are cleared at the start
        /// of every Update, so they describe only the latest call.
        /// </summary>
        public Vector3 Destination; public bool HasDestination; public bool PreferDestination; public bool Defending; public Vector3 DefensePoint;
        public bool CloseNav; public string Description = "Search public route"; public string LastNav = ""; public float ArrivalRadius = 30f;
        public readonly List<Vector3> DefenseAssets = new List<Vector3>();
        public string SearchNav = "";
        public string[] RouteNavs = Array.Empty<string>();
        int _routeIndex;
        /// <summary>
        /// Holds NAV files already reached during the search phase, compared without case, so each
        /// one is searched at most once.
        /// </summary>
        readonly HashSet<string> _searchedNavs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Patrol state: _patrol is the step counter fed to the waypoint functions, _patrolUntil is
        /// the time after which the current leg is abandoned (0 means not started), and
        /// _patrolDistance is the best distance recorded on this leg.
        /// </summary>
        int _patrol; float _patrolUntil; float _patrolDistance;

        /// <summary>
        /// True when an active vital order of team 0 has a mask of exactly 8 or 32 that shares a
        /// bit with targetMask and names this file; with mandatoryOnly set, only mandatory orders
        /// count.
        /// </summary>
        public bool IsInspectTarget(Mw2MissionDirector director, string file, int targetMask, bool mandatoryOnly = false)
        {
            var player = director.Teams.Find(t => t.Team == 0);
            for (int i = 0; player != null && i < player.Orders.Count; i++)
            {
                MissionOrder o = player.Orders[i];
                if (o.Vital && (!mandatoryOnly || o.Mandatory)
                             && director.StateOf(0, i) == Mw2MissionDirector.State.Active && (o.Mask == 8 || o.Mask == 32)
                             && (o.Mask & targetMask) != 0 && string.Equals(o.Target, file, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        /// <summary>
        /// Same search as IsInspectTarget, but the order's mask only has to share a bit with 3 and
        /// with targetMask.
        /// </summary>
        public bool IsDestroyTarget(Mw2MissionDirector director, string file, int targetMask, bool mandatoryOnly = false)
        {
            var player = director.Teams.Find(t => t.Team == 0);
            for (int i = 0; player != null && i < player.Orders.Count; i++)
            {
                MissionOrder o = player.Orders[i];
                if (o.Vital && (!mandatoryOnly || o.Mandatory) && director.StateOf(0, i) == Mw2MissionDirector.State.Active
                    && (o.Mask & 3) != 0 && (o.Mask & targetMask) != 0 && string.Equals(o.Target, file, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public void Update(Mw2MissionDirector director, Mw2MechCombat self, float now, PilotTactic tactic = PilotTactic.Balanced)
        {
            Vector3 p = self.transform.position; DefenseAssets.Clear(); Defending = false; HasDestination = false; PreferDestination = false;
            // Route entries that match no player NAV by file or name, or that are already within
            // their arrival radius, are skipped for good by advancing _routeIndex. The first
            // remaining entry wins and ends the call.
            while (_routeIndex < RouteNavs.Length)
            {
                int route = director.PlayerNavs.FindIndex(n => string.Equals(n.File, RouteNavs[_routeIndex], StringComparison.OrdinalIgnoreCase) || string.Equals(n.Name, RouteNavs[_routeIndex], StringComparison.OrdinalIgnoreCase));
                if (route < 0) { _routeIndex++; continue; }
                // Set runs before the distance test, so the test uses this NAV's own arrival
                // radius.
                Mw2MissionDirector.NavInfo navi = director.PlayerNavs[route]; Set(navi);
                if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(navi.Position.x, navi.Position.z)) <= ArrivalRadius) { _routeIndex++; continue; }
                Description = "Explicit public NAV route: " + navi.Name; PreferDestination = true; return;
            }
            TeamOrders player = director.Teams.Find(t => t.Team == 0);
            for (int i = 0; player != null && i < player.Orders.Count; i++)
            {
                MissionOrder o = player.Orders[i];
                if (!o.Vital || director.StateOf(0, i) != Mw2MissionDirector.State.Active) continue;
                Description = o.Text;
                if ((o.Mask & 1796) != 0)
                    foreach (Mw2MissionDirector.NavInfo n in director.PlayerNavs)
                        if (string.Equals(n.File, o.Target, StringComparison.OrdinalIgnoreCase)) { Set(n); PreferDestination = AutopilotPolicy.PreferMandatoryNav(player.Orders, i, index => director.StateOf(0, index) == Mw2MissionDirector.State.Succeeded, tactic); return; }
                if ((o.Mask & 516) != 0)
                {
                    // Enemy mechs are looked for first, then destructibles that pass
                    // VisibleProtection; either one fixes a 100-unit arrival radius and starts
                    // defence around its position.
                    foreach (Mw2MechCombat m in Mw2MechCombat.All) if (m != null && !m.IsPlayer && self.PilotCanSelect(m) && string.Equals(o.Target, m.SourceFile, StringComparison.OrdinalIgnoreCase)) { Destination = m.transform.position; ArrivalRadius = 100f; HasDestination = true; SetDefense(self, Destination); return; }
                    foreach (Mw2Destructible t in Mw2Destructible.All) if (t != null && VisibleProtection(self, t) && string.Equals(o.Target, t.File, StringComparison.OrdinalIgnoreCase)) { Destination = t.transform.position; ArrivalRadius = 100f; HasDestination = true; SetDefense(self,Mw2MechCombat.StructureCentre(t)); return; }
                }
            }
            List<Mw2MissionDirector.NavInfo> navs = director.PlayerNavs;
            int anchor = navs.FindIndex(n => string.Equals(n.File, SearchNav, StringComparison.OrdinalIgnoreCase) || string.Equals(n.Name, SearchNav, StringComparison.OrdinalIgnoreCase));
            // A SearchNav found among the player NAVs narrows both the search and the patrol to
            // that single NAV.
            if (!string.IsNullOrEmpty(SearchNav) && anchor >= 0) navs = new List<Mw2MissionDirector.NavInfo> { navs[anchor] };
            foreach (Mw2MissionDirector.NavInfo n in navs)
            {
                int index = director.Navs.FindIndex(x => x.File == n.File);
                if (director.NavVisited(index) || _searchedNavs.Contains(n.File)) continue;
                // A NAV that is still far away becomes the destination and ends the call. Once the
                // mech is inside its radius, the NAV is marked as searched and the loop goes on to
                // the next one.
                Set(n); if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(n.Position.x, n.Position.z)) > ArrivalRadius) return; _searchedNavs.Add(n.File);
            }
            // With no NAVs there is nothing to patrol, and HasDestination stays false.
            if (navs.Count == 0) return;
            const int subStepsPerNav = 8;
            const float patrolRadius = 220f;
            const float farLegTimeoutSeconds = 45f;
            const float farLegProgressMeters = 5f;
            // Each NAV gets 8 consecutive steps. With 3 NAVs, step 10 gives 10 / 8 = 1, so
            // navs[1].
            Mw2MissionDirector.NavInfo At(int step) => navs[step / subStepsPerNav % navs.Count];
            Vector3 Waypoint(int step)
            {
                // Waypoints lie 45 degrees apart around the NAV. Step 10 gives 10 % 8 = 2, so 90
                // degrees, and with radius 220 the offset is (220, 0, 0).
                float angle = step % subStepsPerNav * 45f * Mathf.Deg2Rad;
                // An anchored patrol widens after each full lap, with the multiplier capped at 4.
                // With one NAV, step 17 gives 17 / 8 = 2, so 220 * 3 = 660.
                float radius = anchor >= 0 && !string.IsNullOrEmpty(SearchNav)
                    ? patrolRadius * (1 + Math.Min(3, step / (subStepsPerNav * navs.Count)))
                    : patrolRadius;
                return At(step).Position + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * radius;
            }
            float distanceToWaypoint = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(Waypoint(_patrol).x, Waypoint(_patrol).z));
            // The 45-second leg timer starts on the first call and restarts whenever the mech gets
            // more than 5 m closer than its best distance so far, so only a lack of progress times
            // a leg out.
            if (_patrolUntil == 0f || distanceToWaypoint < _patrolDistance - farLegProgressMeters) { _patrolDistance = distanceToWaypoint; _patrolUntil = now + farLegTimeoutSeconds; }
            // Reaching within 40 units, or running out the timer, moves on to the next waypoint
            // and starts its timer and best distance from the current position.
            if (distanceToWaypoint < 40f || (_patrolUntil > 0 && now >= _patrolUntil)) { _patrol++; _patrolUntil = now + farLegTimeoutSeconds; _patrolDistance = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(Waypoint(_patrol).x, Waypoint(_patrol).z)); }
            Mw2MissionDirector.NavInfo sub = At(_patrol); Destination = Waypoint(_patrol); LastNav = sub.Name + " (" + sub.File + ")"; Description = "Search public route near " + sub.Name; ArrivalRadius = 30f; HasDestination = true;
        }
        void SetDefense(Mw2MechCombat self, Vector3 anchor)
        {
            // The anchor always comes first in DefenseAssets. Nearby visible structures that are
            // not on side 1 and lie within 1750 units of it are added after it.
            Defending = true; DefensePoint = anchor; DefenseAssets.Add(anchor);
            foreach (Mw2Destructible target in Mw2Destructible.All)
            {
                if (target == null || target.Side == 1 || !VisibleProtection(self, target)) continue;
                Vector3 point = Mw2MechCombat.StructureCentre(target);
                if (Vector3.Distance(point, anchor) < 1750f) DefenseAssets.Add(point);
            }
        }

        static bool VisibleProtection(Mw2MechCombat self, Mw2Destructible target)
        {
            // Flag 0x800 or a destroyed target rules it out, as does a centre more than 1750 units
            // from self.Origin.
            if ((target.Flags & 0x800) != 0 || target.Destroyed) return false;
            Vector3 span = Mw2MechCombat.StructureCentre(target) - self.Origin; if (span.magnitude > 1750f) return false;
            // Otherwise the target counts if the pilot can select it, if it sits at the origin, or
            // if a ray toward its centre hits nothing or hits this same destructible.
            return self.PilotCanSelect(target) || span.sqrMagnitude < .01f || !self.FirstHit(self.Origin, span.normalized, span.magnitude + .5f, out Mw2ShotHit hit) || hit.collider.GetComponentInParent<Mw2Destructible>() == target;
        }
        /// <summary>
        /// The arrival radius is 65% of the NAV radius, or 100 when none is set, and CloseNav caps
        /// it at 60. A radius of 200 gives 130, or 60 with CloseNav.
        /// </summary>
        void Set(Mw2MissionDirector.NavInfo n) { Destination = n.Position; ArrivalRadius = n.Radius > 0 ? n.Radius * .65f : 100f; if (CloseNav) ArrivalRadius = Mathf.Min(ArrivalRadius, 60f); HasDestination = true; LastNav = n.Name + " (" + n.File + ")"; }
    }
    public static class AutopilotPolicy
    {
        public static bool MobileTactic(PilotTactic tactic) { return tactic == PilotTactic.Mobile || tactic == PilotTactic.Guard || tactic == PilotTactic.MobileNav; }

        /// <summary>
        /// Only a vital order with a mask of exactly 256 can be preferred. NavFirst and MobileNav
        /// always prefer it. Otherwise it must be mandatory, every other vital mandatory order
        /// whose mask is not 256 must have succeeded, and at least one such order must exist.
        /// </summary>
        public static bool PreferMandatoryNav(IReadOnlyList<MissionOrder> orders, int navOrder, Func<int, bool> succeeded, PilotTactic tactic = PilotTactic.Balanced)
        {
            MissionOrder navigate=orders[navOrder];
            if(!navigate.Vital||navigate.Mask!=256) return false;
            if(tactic==PilotTactic.NavFirst||tactic==PilotTactic.MobileNav) return true;
            if(!navigate.Mandatory) return false;
            bool requiredPredecessor=false;
            for(int i=0;i<orders.Count;i++)
            {
                MissionOrder other=orders[i];
                if(!other.Vital||!other.Mandatory||other.Mask==256) continue;
                if(!succeeded(i)) return false;
                requiredPredecessor=true;
            }
            return requiredPredecessor;
        }

        /// <summary>
        /// The checks run in priority order. An enemy at 0.2 structure gives Retreat even at heat
        /// 70, while 0.5 structure at heat 70 gives Evade.
        /// </summary>
        public static PilotState Decide(bool finished, bool enemy, bool line, bool stalled, bool goal, float heat, float structureFraction, float distance, float preferredRange)
        {
            if (finished) return PilotState.MissionFinished;
            if (stalled) return PilotState.Reposition;
            if (enemy && structureFraction < .3f) return PilotState.Retreat;
            if (enemy && heat >= 65f) return PilotState.Evade;
            if (enemy && !line) return PilotState.Reposition;
            if (enemy && distance < preferredRange * .35f) return PilotState.Evade;
            if (enemy) return PilotState.Engage;
            if (!goal) return PilotState.Search;
            return PilotState.Navigation;
        }
        public static bool FireAllowed(float heat, float weaponHeat, int burst, bool ready, bool inRange, bool clear, float errorDegrees, bool lockRequired, bool locked)
        { return ready && inRange && clear && System.Math.Abs(errorDegrees) < 3f && heat + System.Math.Max(0f, weaponHeat) * System.Math.Max(1, burst) < 65f && (!lockRequired || locked); }
        /// <summary>
        /// A visible target at distance 500 scores 300 - 50 = 250, while a hidden objective at
        /// distance 100 scores 200 - 10 = 190.
        /// </summary>
        public static float TargetScore(float distance, bool visible, bool objective, bool current) { return (visible ? 300f : 0f) + (objective ? 200f : 0f) + (current ? 80f : 0f) - distance * .1f; }
        /// <summary>
        /// Solves |r + v t| = speed * t as a t² + b t + c = 0. With r = (10, 0, 0), v = 0 and speed
        /// 20: a = -400, b = 0, c = 100, the roots are ±0.5, and the result is 0.5.
        /// </summary>
        public static float InterceptSeconds(float rx, float ry, float rz, float vx, float vy, float vz, float speed, float maxSeconds = 1.5f)
        {
            if (speed <= 0f) return 0f;
            double a=vx*vx+vy*vy+vz*vz-speed*speed;
            double b=2*(rx*vx+ry*vy+rz*vz);
            double c=rx*rx+ry*ry+rz*rz;
            double time;
            // When a is near zero the equation is linear, giving -c / b, or the distance divided
            // by speed when b also vanishes.
            if(Math.Abs(a)<1e-6)
                time = Math.Abs(b)<1e-6 ? Math.Sqrt(c)/speed : -c/b;
            else
            {
                double disc = b*b-4*a*c;
                if(disc<0) return 0f;
                double t0=(-b-Math.Sqrt(disc))/(2*a), t1=(-b+Math.Sqrt(disc))/(2*a);
                // Takes the smaller root when both are positive and the larger one otherwise. A
                // negative result is then clamped to 0, as is the case of no real root.
                time = t0>0&&t1>0 ? Math.Min(t0,t1) : Math.Max(t0,t1);
            }
            return (float)Math.Max(0.0, Math.Min(maxSeconds, time));
        }
    }
    public sealed class StuckDetector
    {
        float _time,_x,_z;bool _started;
        public void Reset(){_started=false;}
        /// <summary>
        /// Re-anchors on the first call, whenever the mech is not moving, and after any move of
        /// more than 4 units (16 squared). It reports stuck once the anchor is more than 7 seconds
        /// old, and Reset forces a re-anchor on the next call.
        /// </summary>
        public bool Update(float now,float x,float z,bool moving)
        {
            if(!_started||!moving){_started=true;_time=now;_x=x;_z=z;return false;}
            float dx=x-_x,dz=z-_z; if(dx*dx+dz*dz>16f){_time=now;_x=x;_z=z;return false;}
            return now-_time>7f;
        }
    }
}
