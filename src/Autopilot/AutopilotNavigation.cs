/*
 * Turns a destination into throttle, turn, jump and reverse controls for one unit, and picks
 * reposition, flank and cover points relative to the sensed target. When UseMapRoute is set, Drive
 * swaps the destination for the next waypoint of a cached route. MapWaypoint plans that route with
 * an A* search over a 25 m grid, and MapSegment tests each leg against terrain slope and raycasts.
 * A stuck detector fed on every Drive call starts timed recoveries that alternate sides, may jump,
 * and invalidate the cached route. The route, flank point and timers persist between calls, so one
 * instance serves one unit and Reset returns it to a fresh state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MW2.Autopilot
{
    /// <summary>Shared coarse route and driving using the carrier's current collision shape.</summary>
    public sealed class AutopilotNavigation
    {
        /// <summary>
        /// Fed the unit's ground position on each Drive call, it reports a stall while travel is
        /// commanded; it is reset after each recovery, so one stall triggers one recovery.
        /// </summary>
        private readonly StuckDetector _stuck = new StuckDetector();
        /// <summary>
        /// Absolute times on the same clock as the now argument, ending the current recovery and
        /// its jump phase.
        /// </summary>
        private float _recoverUntil;
        private float _jumpUntil;
        /// <summary>
        /// Always +1 or -1 and flipped at every recovery, so consecutive recoveries swing the unit
        /// in opposite directions.
        /// </summary>
        private int _side = 1;
        /// <summary>
        /// Cached flank point, kept until the target changes, 20 seconds pass, or the unit comes
        /// within 12 m of it.
        /// </summary>
        private Vector3 _flankPoint;
        private float _flankUntil;
        private Component _flankTarget;
        public bool Recovering;
        public int Recoveries;
        public bool UseMapRoute;
        /// <summary>
        /// Destination the cached path was planned for; _mapUntil forces a replan after 120 s, and
        /// _mapFailUntil pauses planning for 2 s after a search finds no waypoints.
        /// </summary>
        private Vector3 _mapGoal;
        private float _mapUntil;
        private float _mapFailUntil;
        private readonly List<Vector3> _mapPath = new List<Vector3>();

        /// <summary>
        /// Zeroing the timers and clearing the path forces a fresh flank point and a fresh route on
        /// the next calls; _side and the flank point itself keep their values.
        /// </summary>
        public void Reset()
        {
            _stuck.Reset();
            _recoverUntil = _jumpUntil = _flankUntil = 0f;
            _flankTarget = null;
            Recovering = false;
            Recoveries = 0;
            _mapPath.Clear(); _mapUntil = _mapFailUntil = 0f;
        }

        /// <summary>
        /// Returns a point 160 m to the side of the line toward the target, at ground height. With
        /// the target due +z, Cross(up, forward) is +x, so the point lies 160 m along +x.
        /// </summary>
        public Vector3 RepositionWaypoint(Mw2MechCombat self, AutopilotSensors sensors, float now)
        {
            // A unit target takes precedence over a structure, and any change of target forces a
            // new flank point.
            Component target = sensors.Unit != null ? (Component)sensors.Unit : sensors.Structure;
            Vector3 distance = _flankPoint - self.transform.position; distance.y = 0f;
            // 144 is 12 m squared, so a point reached within 12 m is replaced.
            if (target != _flankTarget || now >= _flankUntil || distance.sqrMagnitude < 144f)
            {
                Vector3 outward = sensors.Point - self.transform.position; outward.y = 0f;
                _flankPoint = self.transform.position + Vector3.Cross(Vector3.up, outward.normalized) * 160f;
                _flankPoint.y = Mw2Ground.Height(_flankPoint); _flankUntil = now + 20f; _flankTarget = target;
            }
            return _flankPoint;
        }

        /// <summary>
        /// Steers toward destination and stops inside radius; a detected stall overrides this with
        /// a timed recovery, and otherwise the controller's avoidance may adjust the result.
        /// </summary>
        public void Drive(Mw2MechController controller, Mw2MechCombat combat, Vector3 destination,
                          float radius, float now, ref PilotControls c)
        {
            if (UseMapRoute)
            {
                Vector3 original = destination; destination = MapWaypoint(controller, destination, now);
                // An intermediate waypoint lies more than 1 m from the real goal, so radius drops
                // to at most 8 m and the goal's larger arrival radius can't stop the unit short of
                // it.
                if (FlatDistance(destination, original) > 1f) radius = Mathf.Min(radius, 8f);
            }
            Vector3 position = controller.transform.position;
            Vector3 flat = destination - position; flat.y = 0f;
            float desiredHeading = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            float error = Mathf.DeltaAngle(controller.HeadingDeg, desiredHeading);
            bool travel = flat.magnitude > radius;
            // Throttle eases off with heading error: 30° gives 0.9, 60° gives 0.45, and over 100°
            // gives 0.15, so the unit nearly turns in place.
            c.throttle = travel ? (Mathf.Abs(error) > 100f ? 0.15f : Mathf.Abs(error) > 45f ? 0.45f : 0.9f) : 0f;
            // Turn saturates at 45° of error: 22.5° gives 0.5 × 0.8 = 0.4, and anything past 45°
            // gives ±0.8.
            c.turn = Mathf.Clamp(error / 45f, -1f, 1f) * 0.8f;

            // A stall only counts while the unit means to move (travelling with throttle above
            // 0.1), and a new recovery can't start until the previous one has ended.
            if (_stuck.Update(now, position.x, position.z, travel && c.throttle > 0.1f) && now >= _recoverUntil)
            {
                // Zeroing _mapUntil makes the next MapWaypoint call replan from the new position.
                Recoveries++; _side = -_side; _recoverUntil = now + 4f; _mapUntil = 0f;
                // A jump is added only with jump movement, jumping enabled, fuel above 400 and
                // heat below 45.
                if (controller.JumpMp > 0 && !controller.JumpDisabled && controller.JumpFuel > 400 && combat.Heat < 45f)
                    _jumpUntil = now + 2.5f;
                _stuck.Reset();
            }
            Recovering = now < _recoverUntil;
            // For 4 s the unit circles toward _side at throttle 0.55. If a jump was granted it
            // jumps for the first 2.5 s; otherwise it reverses for those 2.5 s. Either way it
            // drives forward for the last 1.5 s.
            if (Recovering)
            {
                c.turn = _side * 0.75f; c.throttle = 0.55f;
                c.jump = now < _jumpUntil;
                c.reverse = !c.jump && now < _recoverUntil - 1.5f; return;
            }
            // AiAvoid works in scaled units, turn × 1024 and throttle ÷ 64; its results are scaled
            // back and clamped. It is skipped on map routes and once inside radius.
            float avoidAngle = c.turn * 1024f, avoidThrottle = c.throttle / 64f;
            if (!UseMapRoute && travel && controller.AiAvoid(error, ref avoidAngle, ref avoidThrottle))
                { c.turn = Mathf.Clamp(avoidAngle / 1024f, -1f, 1f);
                  c.throttle = Mathf.Clamp01(avoidThrottle * 64f); }
        }

        /// <summary>
        /// Returns the next point to drive to. It replans when the path is empty, 120 s old, or the
        /// goal has moved more than 40 m. It returns the unit's own position while paused after a
        /// failed plan or when no waypoint remains.
        /// </summary>
        internal Vector3 MapWaypoint(Mw2MechController controller, Vector3 destination, float now)
        {
            Vector3 position = controller.transform.position;
            if (now < _mapFailUntil) return position;
            while (_mapPath.Count > 0 && FlatDistance(position, _mapPath[0]) < 12f) _mapPath.RemoveAt(0);
            // Waypoints within 12 m have already been dropped, so a fully walked path falls
            // through to replanning here.
            if (_mapPath.Count == 0 || now >= _mapUntil || FlatDistance(destination, _mapGoal) > 40f)
            {
                _mapPath.Clear(); _mapGoal = destination; _mapUntil = now + 120f;
                // A directly passable segment makes the destination the only waypoint and skips
                // the search.
                if (MapSegment(controller, position, destination)) { _mapPath.Add(destination); return destination; }
                // For units whose GamepieceType is 2, grid points are placed at height 0 instead
                // of terrain height.
                bool hover = controller.TryGetComponent(out Mw2MechCombat route) && route.GamepieceType == 2;
                // Keys are 25 m cell offsets from the start position, x along x and y along z: key
                // (2, -1) is 50 m along x and 25 m back along z.
                var start = new MapNode { Key = Vector2Int.zero, Point = position, Score = FlatDistance(position, destination) };
                var nodes = new Dictionary<Vector2Int, MapNode> { [start.Key] = start };
                // Ties on score are broken by key x then y, because SortedSet treats a zero
                // comparison as a duplicate and would drop the second node.
                var open = new SortedSet<MapNode>(Comparer<MapNode>.Create((a, b) =>
                    { int c = a.Score.CompareTo(b.Score); return c != 0 ? c : a.Key.x.CompareTo(b.Key.x) == 0 ? a.Key.y.CompareTo(b.Key.y) : a.Key.x.CompareTo(b.Key.x); }))
                { start };
                var closed = new HashSet<Vector2Int>();
                // Holds the expanded node nearest the destination, so an unreachable goal still
                // yields a partial route toward it.
                MapNode best = start;
                // A* over a 25 m grid, bounded in size and iterations; the closest node reached is kept.
                for (int iteration = 0; open.Count > 0 && iteration < 30000; iteration++)
                {
                    MapNode node = open.Min; open.Remove(node); closed.Add(node.Key);
                    if (FlatDistance(node.Point, destination) < FlatDistance(best.Point, destination)) best = node;
                    // The search ends once an expanded node lies within one 25 m cell of the
                    // destination.
                    if (FlatDistance(node.Point, destination) < 25f) break;
                    for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        var key = node.Key + new Vector2Int(dx, dz);
                        // Keys are bounded to ±220 cells, that is 5500 m either way from the
                        // start.
                        if (closed.Contains(key) || Mathf.Abs(key.x) > 220 || Mathf.Abs(key.y) > 220) continue;
                        bool found = nodes.TryGetValue(key, out MapNode cached);
                        Vector3 point = found ? cached.Point : position + new Vector3(key.x * 25f, 0, key.y * 25f);
                        if (!found) point.y = hover ? 0f : Mw2Ground.Height(new Vector3(point.x, 10000f, point.z));
                        // Cost accumulates 3D leg length, while Score adds only the flat distance
                        // to the destination.
                        float cost = node.Cost + Vector3.Distance(node.Point, point);
                        // A neighbour is skipped when its known cost is no better, or when the
                        // unit can't cross to it (&& binds before ||).
                        if (found && cost >= cached.Cost || !MapSegment(controller, node.Point, point)) continue;
                        if (!found) { cached = new MapNode { Key = key, Point = point }; nodes.Add(key, cached); }
                        else open.Remove(cached);
                        cached.Cost = cost; cached.Parent = node; cached.Score = cost + FlatDistance(point, destination);
                        open.Add(cached);
                    }
                }
                // The path is rebuilt from best back toward the start, excluding the start node,
                // then reversed. If best is the start, the path is empty and planning pauses for 2
                // s.
                for (var n = best; n.Parent != null; n = n.Parent) _mapPath.Add(n.Point);
                _mapPath.Reverse(); if (_mapPath.Count == 0) _mapFailUntil = now + 2f;
                MissionTelemetry.Note("map_route", $"waypoints={_mapPath.Count}; sampled={nodes.Count}; remaining={FlatDistance(best.Point, destination):0}; hover={hover}");
            }
            // Shortcutting: the farthest waypoint reachable in one passable segment becomes the
            // head, and every waypoint before it is dropped.
            for (int i = _mapPath.Count - 1; i > 0; i--)
                if (MapSegment(controller, position, _mapPath[i])) { _mapPath.RemoveRange(0, i); break; }
            return _mapPath.Count > 0 ? _mapPath[0] : position;
        }

        /// <summary>
        /// Mutable search node, shared by the dictionary and the open set: Key is the cell, Cost is
        /// the path length from the start, Score is Cost plus flat distance to the goal, and Parent
        /// serves the path rebuild.
        /// </summary>
        private sealed class MapNode
        {
            public Vector2Int Key; public Vector3 Point; public float Cost, Score; public MapNode Parent;
        }

        private static float FlatDistance(Vector3 a, Vector3 b) =>
            Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        // True when the unit's collision body can cross the segment.
        internal static bool MapSegment(Mw2MechController controller, Vector3 from, Vector3 to)
        {
            // Checks the overall slope, then walks the segment in steps of at most 20 m, testing
            // each step's slope and casting three parallel rays.
            Vector3 along = to - from; float flat = FlatDistance(from, to);
            // Slopes steeper than the unit can climb are impassable.
            if (flat < .1f) return true;
            // Allowed rise is 0.45 m per flat metre plus 2 m, so 20 m of flat distance tolerates
            // up to 11 m of height change.
            if (Mathf.Abs(along.y) > flat * .45f + 2f) return false;
            Vector3 side = Vector3.Cross(Vector3.up, along.normalized) * (controller.CollisionRadius + 1.5f);
            bool hover = controller.TryGetComponent(out Mw2MechCombat mapCombat) && mapCombat.GamepieceType == 2;
            // A 45 m segment gives ceil(2.25) = 3 steps, sampled at 15 m spacing.
            int steps = Mathf.Max(1, Mathf.CeilToInt(flat / 20f));
            Vector3 last = from;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / (float)steps);
                float terrain = Mw2Ground.Height(new Vector3(p.x, 10000f, p.z));
                // For these units, terrain reaching within 0.25 m of the probe height blocks the
                // segment.
                if (hover && terrain > controller.ProbeHeight - .25f) return false;
                p.y = hover ? 0f : terrain;
                if (Mathf.Abs(p.y - last.y) > FlatDistance(p, last) * .45f + 2f) return false;
                Vector3 ray = p - last;
                // Only an obstacle with a sideways-facing surface blocks; flat ground hits do not.
                for (int sample = -1; sample <= 1; sample++)
                {
                    // Rays start at probe height above the previous sample, at offsets -1, 0 and
                    // +1 times side (collision radius plus 1.5 m). They reach one collision radius
                    // past the step. The mask 0x3fffffff covers layers 0–29, and triggers are
                    // ignored.
                    if (Physics.Raycast(last + Vector3.up * controller.ProbeHeight + side * sample,
                                        ray.normalized, out RaycastHit barrier, ray.magnitude + controller.CollisionRadius,
                                        0x3fffffff, QueryTriggerInteraction.Ignore)
                        && new Vector2(barrier.normal.x, barrier.normal.z).sqrMagnitude > 1e-6f) return false;
                }
                last = p;
            }
            return true;
        }

        /// <summary>Lateral point hidden from the target, or else a flanking point.</summary>
        public Vector3 CoverOrFlank(Mw2MechCombat self, AutopilotSensors sensors, bool seekCover, int side)
        {
            Vector3 toTarget = sensors.Point - self.transform.position; toTarget.y = 0f;
            Vector3 lateral = Vector3.Cross(Vector3.up, toTarget.normalized) * side;
            // Candidates are tried nearest first (18, 35, then 60 m), each on the requested side
            // and then the opposite one. A spot is returned when the sight line from origin height
            // to the target is blocked by something other than a mech and the route there is
            // clear.
            if (seekCover)
            {
                foreach (float range in new[] { 18f, 35f, 60f })
                foreach (int flip in new[] { 1, -1 })
                {
                    Vector3 ground = self.transform.position + lateral * range * flip;
                    ground.y = Mw2Ground.Height(ground);
                    Vector3 ray = ground + Vector3.up * self.OriginHeight;
                    Vector3 seen = sensors.Point - ray;
                    Vector3 route = ground - self.transform.position;
                    if (self.FirstHit(ray, seen.normalized, seen.magnitude, out Mw2ShotHit block) &&
                        block.collider.GetComponentInParent<Mw2MechCombat>() == null && !self.FirstHit(self.Origin, route.normalized, route.magnitude, out _)) return ground;
                }
            }
            // With no cover found, or cover not sought, the fallback lies 70 m to the side, pulled
            // 90 m back from the target only when cover was sought.
            return self.transform.position + lateral * 70f - toTarget.normalized * (seekCover ? 90f : 0f);
        }
    }
}
