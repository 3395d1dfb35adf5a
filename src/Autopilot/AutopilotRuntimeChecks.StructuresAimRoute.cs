/*
 * Runs autopilot self-checks that build temporary primitive fixtures around the player or a mech,
 * drive the autopilot's sensors, navigation and objective logic against them, and report each
 * expectation through Check. Each check method saves the state it disturbs, such as position,
 * targets, flags or the cockpit eye, and restores it in a finally block. It then deactivates and
 * destroys its fixtures and calls Physics.SyncTransforms. Fixtures are moved through transforms
 * and synced before every scan, because physics queries run against the last synced positions. The
 * last method is a coroutine that launches a scripted mission through the shell by reflection and
 * checks the career state after the return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;
using Mek = MW2.Formats.MekLoadout;

namespace MW2.Autopilot;

public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
{
    /// <summary>
    /// Checks free aim at a neutral building. It must stay unavailable until named in
    /// ManualStructureNames, and even then only while it is unflagged, unoccluded, in front of the
    /// eye and rendered. Each case changes one condition from the visible baseline and rescans with
    /// a later time value, from 1 to 6.
    /// </summary>
    private void CheckManualStructures(Mw2MissionDirector director)
    {
        var player  = director.Player.GetComponent<Mw2MechCombat>();
        var start   = player.transform.position;
        // The player's current target, structure and NAV selections are saved here and written
        // back in the finally block, so the checks leave them as they were.
        var target  = player.Target;
        var structure = player.TargetStructure;
        var navIndex  = player.TargetNav;
        var building = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var blocker  = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Reads the private _centreFrame field by reflection. It is set to -1 before the aim ray
        // is taken and again during cleanup.
        var frame    = typeof(Mw2MechCombat)
            .GetField("_centreFrame", BindingFlags.Instance | BindingFlags.NonPublic);
        try
        {
            player.transform.position = new Vector3(200000f, 2000f, 200000f);
            frame.SetValue(player, -1);
            // WeaponAimRay is read only after the move and the frame reset, so eye and dir
            // describe the new pose that the fixtures are placed against.
            player.WeaponAimRay(player.GetComponent<Mw2TorsoTwist>(),
                out var eye, out var dir);
            // The building sits 100 units straight along the aim ray as a 10-unit cube, so it lies
            // in the eye line for the baseline case.
            building.transform.position   = eye + dir * 100f;
            building.transform.localScale = Vector3.one * 10f;
            var structure2 = building.AddComponent<Mw2Destructible>();
            structure2.DisplayName = "Manual fixture building";
            structure2.Side    = 2;
            structure2.Flags   = 0;
            // The blocker stays inactive until the occlusion case, so it cannot affect the earlier
            // scans.
            blocker.SetActive(false);
            // Pushes the new transforms to physics; without this, the scan's raycasts would still
            // see the old positions.
            Physics.SyncTransforms();
            var sensors    = new AutopilotSensors();
            var objectives = new AutopilotObjectives();
            sensors.Scan(player, director, objectives, 1f, false, false);
            Check(!sensors.HasTarget && !player.PilotCanSelect(structure2),
                "Non-selectable neutral building stays unavailable without explicit free aim");

            // The following check expects this uppercase name to match the building's mixed-case
            // DisplayName.
            sensors.ManualStructureNames = new[] { "FIXTURE BUILDING" };
            sensors.Scan(player, director, objectives, 2f, false, false);
            // Besides finding the building, the check requires that free aim leaves
            // player.TargetStructure null and InspectTarget false.
            Check(sensors.Structure == structure2
                  && sensors.Clear && sensors.Attackable && sensors.ManualVisual
                  && !sensors.InspectTarget
                  && player.TargetStructure == null,
                "Explicit visible building free aim does not grant radar target or inspection");

            // Setting flag bit 2048 by itself must make the building unfindable. Flags go back to
            // 0 before the next case, so only one condition changes at a time.
            structure2.Flags = 2048;
            sensors.Scan(player, director, objectives, 3f, false, false);
            Check(!sensors.HasTarget, "Manual building caption cannot reveal hidden geometry");
            structure2.Flags = 0;
            blocker.SetActive(true);
            // The blocker is a 30-unit cube centred 50 units along the ray, halfway to the
            // building at 100, so it covers the whole line of sight.
            blocker.transform.position = eye + dir * 50f;
            blocker.transform.localScale = Vector3.one * 30f;
            Physics.SyncTransforms();
            sensors.Scan(player, director, objectives, 4f, false, false);
            Check(!sensors.HasTarget,
                "Manual building free aim rejects a physically occluded target");
            blocker.SetActive(false);
            // Placing the building 100 units behind the eye, with no blocker, tests only the
            // view-direction limit.
            building.transform.position = eye - dir * 100f;
            Physics.SyncTransforms();
            sensors.Scan(player, director, objectives, 5f, false, false);
            Check(!sensors.HasTarget,
                "Manual building observation is restricted to the actual eye cone");
            building.transform.position = eye + dir * 100f;
            // The building is back in front and unblocked. Only its renderer is off.
            building.GetComponent<Renderer>().enabled = false;
            Physics.SyncTransforms();
            sensors.Scan(player, director, objectives, 6f, false, false);
            Check(!sensors.HasTarget,
                "Manual building observation requires enabled rendered geometry");
        }
        finally
        {
            // Deactivating first takes the fixtures out of the scene immediately, because Destroy
            // only takes effect at the end of the frame.
            building.SetActive(false);
            blocker.SetActive(false);
            Destroy(building);
            Destroy(blocker);
            player.transform.position  = start;
            frame.SetValue(player, -1);
            Physics.SyncTransforms();
            player.Target           = target;
            player.TargetStructure  = structure;
            player.TargetNav        = navIndex;
        }
    }
    /// <summary>
    /// Checks map routing against a wall. MapSegment must reject a blocked straight segment, and
    /// MapWaypoint must pick a side detour or the direct goal. Drive must still advance toward an
    /// intermediate corner, and clearance must honour ProbeHeight and the hover gamepiece case.
    /// </summary>
    private void CheckMapRoute(Mw2MechController controller)
    {
        var start = controller.transform.position;
        var wall  = GameObject.CreatePrimitive(PrimitiveType.Cube);
        try
        {
            var origin = new Vector3(200000f, 0f, 200000f);
            controller.transform.position = origin;
            // Worked geometry: the wall is 120 wide, 10 deep and 40 tall, centred 80 ahead and 20
            // up. Relative to origin it spans x -60..60, z 75..85 and y 0..40, crossing the
            // 200-unit straight path.
            wall.transform.position   = origin + Vector3.forward * 80f + Vector3.up * 20f;
            wall.transform.localScale = new Vector3(120f, 40f, 10f);
            Physics.SyncTransforms();
            var destination = origin + Vector3.forward * 200f;
            Check(!AutopilotNavigation.MapSegment(controller, origin, destination),
                  "Map-route tester detects a wall across the direct public route");
            var navigation = new AutopilotNavigation();
            var waypoint   = navigation.MapWaypoint(controller, destination, 1f);
            // The detour waypoint must lie more than 60 units sideways, past the wall's half
            // width. Computing it must not move the controller.
            Check(Mathf.Abs(waypoint.x - origin.x) > 60f
                  && AutopilotNavigation.MapSegment(controller, origin, waypoint)
                  && controller.transform.position == origin,
                  "Map-route tester finds a clear lateral detour without moving the player directly");
            // Offset (75, 0, 60) puts the controller just outside the wall's edge and short of its
            // face. The check only requires positive throttle from Drive.
            controller.transform.position = origin + new Vector3(75f, 0f, 60f);
            var drive      = new AutopilotNavigation { UseMapRoute = true };
            var controls   = default(PilotControls);
            drive.Drive(controller, controller.GetComponent<Mw2MechCombat>(),
                destination, 60f, 2f, ref controls);
            Check(controls.throttle > 0f,
                  "Map-route tester approaches a short intermediate corner inside the public NAV's wide arrival circle");
            controller.transform.position = origin;
            // Only the collider is disabled and the renderer stays on. The direct destination is
            // expected, so routing here depends on colliders.
            wall.GetComponent<Collider>().enabled = false;
            Physics.SyncTransforms();
            Check(new AutopilotNavigation().MapWaypoint(controller, destination, 2f)
                  == destination,
                  "Map-route tester uses the direct destination when the physical wall is disabled");
            // Worked rail: with height ProbeHeight + 0.25 and its centre at half that height, the
            // rail runs from ground level to 0.25 above the probe height, so a probe at
            // ProbeHeight should just hit it.
            wall.transform.position   = origin
                + Vector3.forward * 100f
                + Vector3.up * ((controller.ProbeHeight + 0.25f) / 2f);
            wall.transform.localScale = new Vector3(120f,
                controller.ProbeHeight + 0.25f, 10f);
            wall.GetComponent<Collider>().enabled = true;
            Physics.SyncTransforms();
            Check(!AutopilotNavigation.MapSegment(controller, origin, destination),
                  "Map-route clearance uses the actual movement probe height and detects a low blocking rail");

            var mech = controller.GetComponent<Mw2MechCombat>();
            // The gamepiece type is switched to 2 for the hover case and restored by the inner
            // finally before the outer cleanup runs.
            var oldKind = mech.GamepieceType;
            try
            {
                mech.GamepieceType = 2;
                // The raised block spans y 0..20 and is 40 deep, with an Mw2Surface of
                // CollisionType 0 added. The check expects type 2 to refuse to cross it.
                wall.transform.position = origin
                    + Vector3.forward * 100f
                    + Vector3.up * 10f;
                wall.transform.localScale = new Vector3(120f, 20f, 40f);
                wall.AddComponent<Mw2Surface>().CollisionType = 0;
                wall.GetComponent<Collider>().enabled = true;
                Physics.SyncTransforms();
                Check(!AutopilotNavigation.MapSegment(controller, origin, destination),
                      "Hovercraft map route rejects raised ground rather than planning a climb above its fixed travel plane");
            }
            finally { mech.GamepieceType = oldKind; }
        }
        finally
        {
            controller.transform.position = start;
            wall.SetActive(false);
            Destroy(wall);
            Physics.SyncTransforms();
        }
    }
    /// <summary>
    /// Checks objective selection with public and hidden NAVs on a fixture director. It covers
    /// route advancement, search around a waiting NAV, the search deadline and explicit SearchNav
    /// anchors, while NavVisited entries 1 and 2 stay unmarked throughout.
    /// </summary>
    private void CheckWaitingPublicNavSearch(Mw2MechCombat self)
    {
        var root  = new GameObject("Waiting public NAV search fixture");
        var start = self.transform.position;
        try
        {
            var director = root.AddComponent<Mw2MissionDirector>();
            // The director is disabled so its own Update does not run. The test calls
            // AutopilotObjectives.Update directly with chosen time values.
            director.enabled = false;
            var alpha    = start + Vector3.right * 1000f;
            var beta     = start + Vector3.right * 2000f;
            var hiddenAt = start + Vector3.right * 40000f;
            director.Navs.Add(new Mw2MissionDirector.NavInfo
            {
                File = "alpha", Name = "Alpha", Type = 1,
                Team = 0, Position = alpha, Radius = 100f
            });
            director.Navs.Add(new Mw2MissionDirector.NavInfo
            {
                File = "beta", Name = "Beta", Type = 1,
                Team = 0, Position = beta, Radius = 100f
            });
            // The third NAV has Flags 1 and no name or radius. The checks expect it never to be
            // picked as a destination.
            director.Navs.Add(new Mw2MissionDirector.NavInfo
            {
                File = "hidden", Type = 1,
                Team = 0, Flags = 1,
                Position = hiddenAt
            });
            // Only the first visited entry is set. Later checks confirm the autopilot never marks
            // entries 1 or 2.
            director.NavVisitedTeams = [1, 0, 0];

            // Starting at Beta, the route must skip "hidden" and head to Alpha, the first public
            // entry.
            self.transform.position = beta;
            var route = new AutopilotObjectives
            {
                RouteNavs = ["hidden", "alpha", "beta"]
            };
            route.Update(director, self, 0f, PilotTactic.Balanced);
            Check(route.Destination == alpha && route.PreferDestination,
                  "Explicit public route skips hidden NAV and steers to its first public waypoint");
            self.transform.position = alpha;
            route.Update(director, self, .1f, PilotTactic.Balanced);
            Check(route.Destination == beta && route.PreferDestination
                  && !director.NavVisited(1),
                  "Reaching a route waypoint advances tester travel without writing native NAV completion");

            self.transform.position = beta;
            // A fresh instance with no route, standing at Beta, is expected to search 220 units
            // forward of Alpha. The match must be within 1 unit, compared as a squared distance.
            var waiting = new AutopilotObjectives();
            waiting.Update(director, self, 1f, PilotTactic.Balanced);
            Check(waiting.HasDestination
                  && Vector3.SqrMagnitude(waiting.Destination - (alpha + Vector3.forward * 220f))
                      < 1f
                  && !director.NavVisited(1)
                  && !director.NavVisited(2),
                  "Arriving at a waiting public NAV resumes search near Alpha without completing native NAVs or revealing hidden ones");
            var firstSearch = waiting.Destination;
            // The tester moves 100 units toward the search point and updates at times 30 and 47,
            // and the point must be kept while progress is made. At time 100 it must move by more
            // than 10 units, since the squared distance must exceed 100.
            self.transform.position = Vector3.MoveTowards(
                self.transform.position, firstSearch, 100f);
            waiting.Update(director, self, 30f, PilotTactic.Balanced);
            waiting.Update(director, self, 47f, PilotTactic.Balanced);
            Check(waiting.Destination == firstSearch,
                  "Public-route search retains a distant waypoint while the tester makes progress beyond its original deadline");
            waiting.Update(director, self, 100f, PilotTactic.Balanced);
            Check(Vector3.SqrMagnitude(waiting.Destination - firstSearch) > 100f,
                  "An unreachable public-route search point expires instead of holding the tester forever");

            self.transform.position = start;
            // From the start position, SearchNav "alpha" must give the same Alpha search point.
            var explicitAlpha = new AutopilotObjectives { SearchNav = "alpha" };
            explicitAlpha.Update(director, self, 1f, PilotTactic.Balanced);
            Check(Vector3.SqrMagnitude(explicitAlpha.Destination - (alpha + Vector3.forward * 220f))
                  < 1f,
                  "Explicit public Alpha search avoids leaving for a waiting Beta before finding the installation");
            // SearchNav "hidden" must be ignored, and the destination falls back to Beta.
            var explicitHidden = new AutopilotObjectives { SearchNav = "hidden" };
            explicitHidden.Update(director, self, 1f, PilotTactic.Balanced);
            Check(explicitHidden.Destination == beta && !director.NavVisited(2),
                  "A requested hidden search anchor never becomes selectable or overrides the public route");
        }
        finally
        {
            self.transform.position = start;
            root.SetActive(false);
            Destroy(root);
            Physics.SyncTransforms();
        }
    }
    /// <summary>
    /// Checks aiming at a mech whose centre is blocked but whose upper and lower parts are visible.
    /// A plain scan must report not clear, while PreferFiringAngles must find a visible part. Head
    /// and section aim must need a real first hit, avoided gamepieces must be skipped, and disabled
    /// renderers must remove the parts.
    /// </summary>
    private void CheckExposedUnitAim(Mw2MissionDirector director, Mw2MechCombat self)
    {
        var root      = new GameObject("Partly occluded selectable unit fixture");
        var start     = self.transform.position;
        // Every other unit's flags are saved here and bit 2048 is set on them during the test,
        // while the checks expect the scan to pick the fixture. The finally loop writes the saved
        // values back.
        var hidden    = Mw2MechCombat.All
            .Where(u => u != null && u != self)
            .Select(u => (u, u.UnitFlags))
            .ToArray();
        try
        {
            foreach (var (u, _) in hidden) u.UnitFlags |= 2048;
            self.transform.position = new Vector3(200000f, 10000f, 200000f);
            self.WeaponAimRay(self.GetComponent<Mw2TorsoTwist>(), out var eye,
                out var dir);
            var target = new GameObject("Exposed upper/lower parts");
            target.transform.SetParent(root.transform);
            // The target is placed 100 units along dir from Origin. The eye returned by
            // WeaponAimRay is not used for placement.
            target.transform.position = self.Origin + dir * 100f;
            var mech   = target.AddComponent<Mw2MechCombat>();
            mech.Side  = 1;
            mech.UnitFlags = 1024;
            var map    = target.AddComponent<Mw2HitMap>();
            // Two 8-unit cubes sit 20 above and below the target root, with nothing at the centre
            // between them. The upper cube maps to section 0 and the lower to section 2.
            foreach (var sign in new[] { 1, -1 })
            {
                var node  = GameObject.CreatePrimitive(PrimitiveType.Cube);
                node.transform.SetParent(target.transform, false);
                node.transform.localPosition = Vector3.up * (20f * sign);
                node.transform.localScale    = Vector3.one * 8f;
                map.Nodes.Add(node.transform);
                map.Sections.Add(sign == 1 ? 0 : 2);
            }
            var blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            blocker.transform.SetParent(root.transform);
            // Worked occlusion: this 10-unit cube at 50 covers the centre ray (±5). A ray to a
            // part at ±20 offset at distance 100 passes at ±10 at distance 50, so it clears the
            // blocker.
            blocker.transform.position = self.Origin + dir * 50f;
            blocker.transform.localScale = Vector3.one * 10f;
            Physics.SyncTransforms();

            var objectives = new AutopilotObjectives();
            var sensors    = new AutopilotSensors();
            sensors.Scan(self, director, objectives, 1f, discretionaryStructures: false,
                         preferCombatUnits: false);
            Check(self.PilotCanSelect(mech)
                  && sensors.Unit == mech && !sensors.Clear,
                  "Selectable unit fixture reproduces a blocked aggregate-centre ray");

            // PreferFiringAngles is the only setting that differs. The check requires the aim
            // point to be more than 1 unit from ModelCentre.
            var targeting = new AutopilotSensors { PreferFiringAngles = true };
            targeting.Scan(self, director, objectives, 1f,
                           discretionaryStructures: false, preferCombatUnits: false);
            Check(targeting.Unit == mech && targeting.Clear
                  && !targeting.ManualVisual
                  && (targeting.Point - mech.ModelCentre).sqrMagnitude > 1f,
                  "Mobile tester retains an eye-visible part aim point without changing radar eligibility");

            Check(AutopilotSensors.TryHeadAim(self, mech, out var headPoint)
                  && headPoint.y > mech.ModelCentre.y,
                  "Explicit head-aim tester requires a first physical hit on the visible mapped head");
            // Section 0 is the upper cube, so its aim point must equal the head point.
            Check(AutopilotSensors.TrySectionAim(self, mech, 0, out var sectionPoint)
                  && sectionPoint == headPoint,
                  "Explicit section aim uses the same visible first-hit geometry as head aiming");
            // This map has no node for section 6, and section 8 must also be refused.
            Check(!AutopilotSensors.TrySectionAim(self, mech, 6, out _)
                  && !AutopilotSensors.TrySectionAim(self, mech, 8, out _),
                  "Section aim refuses an absent leg and invalid section instead of firing at the torso");

            // Listing the fixture's GamepieceIndex must stop it being chosen. The list is cleared
            // before the renderer cases.
            targeting.AvoidGamepieces = [mech.GamepieceIndex];
            targeting.Scan(self, director, objectives, 1.5f,
                           discretionaryStructures: false, preferCombatUnits: false);
            Check(targeting.Unit != mech,
                  "Explicit observed target avoidance cannot select the spared unit");
            targeting.AvoidGamepieces = [];
            // Child 0 is the upper cube, created first by the loop.
            target.transform.GetChild(0).GetComponent<Renderer>().enabled = false;
            Check(!AutopilotSensors.TryHeadAim(self, mech, out _),
                  "Head aim cannot substitute a visible torso when the head renderer is disabled");
            mech.GetComponentsInChildren<Renderer>().ToList().ForEach(r => r.enabled = false);
            targeting.Scan(self, director, objectives, 2f,
                           discretionaryStructures: false, preferCombatUnits: false);
            Check(!targeting.Clear,
                  "Disabled rendered parts cannot supply the mobile eye-visible aim point");
        }
        finally
        {
            foreach (var (u, flags) in hidden) u.UnitFlags = flags;
            self.transform.position = start;
            root.SetActive(false);
            Destroy(root);
            Physics.SyncTransforms();
        }
    }
    /// <summary>
    /// Checks structure aiming from a raised cockpit eye. With the centre ray from Origin blocked,
    /// aim must fail when nearest is false and succeed when nearest is true. A fixture director
    /// with a mandatory order then checks guard targeting and the 2048 flag.
    /// </summary>
    private void CheckStructureEyeVisibility(Mw2MechCombat self)
    {
        var root  = new GameObject("Weapon-eye GT visibility fixture");
        var start = self.transform.position;
        var cockpit = self.GetComponent<Mw2Cockpit>();
        var eye     = cockpit.Eye;
        try
        {
            self.transform.position = new Vector3(200000f, 10000f, 200000f);
            var probe = new GameObject("Raised weapon eye");
            probe.transform.SetParent(root.transform);
            // The cockpit Eye is replaced by a probe 10 above Origin. The original is saved above
            // and restored in finally.
            probe.transform.position = self.Origin + Vector3.up * 10f;
            cockpit.Eye = probe.transform;
            var target = GameObject.CreatePrimitive(PrimitiveType.Cube);
            target.transform.SetParent(root.transform);
            target.transform.position   = self.Origin + Vector3.forward * 100f;
            target.transform.localScale = Vector3.one * 6f;
            var structure = target.AddComponent<Mw2Destructible>();
            structure.File          = "eye-fixture";
            structure.ObjectiveMask = 2;
            var blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            blocker.transform.SetParent(root.transform);
            blocker.transform.position   = self.Origin + Vector3.forward * 50f;
            // Worked heights: the blocker spans y -2..2 at 50 ahead and the target spans y -3..3
            // at 100. The ray from the eye at y 10 to the target's top passes y 6.5 at the
            // blocker, above its top.
            blocker.transform.localScale = new Vector3(20f, 4f, 6f);
            Physics.SyncTransforms();
            Check(!AutopilotSensors.TryStructureAim(self, structure, out var blockedPoint,
                       nearest: false)
                  && AutopilotSensors.TryStructureAim(self, structure, out blockedPoint,
                         nearest: true),
                  "Guard sees a real GT surface from the weapon eye when GP Origin is blocked by a low wall");

            // The director is disabled. Its private _units and _structures are set by reflection
            // to no units and just this structure, then its private Update is invoked once.
            var director = root.AddComponent<Mw2MissionDirector>();
            director.enabled = false;
            var team = new TeamOrders { Team = 0 };
            // A vital mandatory order for team 0 with mask 2 names the structure's File, matching
            // its ObjectiveMask of 2. It has empty condition lists and a TimeLimit of -1.
            team.Orders.Add(new MissionOrder
            {
                Vital = true, Mandatory = true, Mask = 2u,
                Target = structure.File, AllConditions = true, TimeLimit = -1,
                ConditionTypes = "", ConditionA = [], ConditionB = []
            });
            director.Teams.Add(team);
            typeof(Mw2MissionDirector)
                .GetField("_units", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(director, Array.Empty<Mw2MechCombat>());
            typeof(Mw2MissionDirector)
                .GetField("_structures", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(director, new[] { structure });
            typeof(Mw2MissionDirector)
                .GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(director, null);
            var guard = new AutopilotSensors { PrioritizeDefense = true };
            guard.Scan(self, director, new AutopilotObjectives(), 1f,
                       discretionaryStructures: false, preferCombatUnits: false);
            Check(guard.Structure == structure && guard.Clear
                  && guard.Attackable && !self.PilotCanSelect(structure),
                  "Eye-visible public mandatory GT remains a manual target without acquiring radar eligibility");
            // Bit 2048 is ORed in, keeping the other bits, and nearest aim must then fail.
            structure.Flags |= 2048;
            Check(!AutopilotSensors.TryStructureAim(self, structure, out _,
                       nearest: true),
                  "Weapon-eye surface aiming still rejects hidden GTs");
        }
        finally
        {
            cockpit.Eye = eye;
            self.transform.position = start;
            root.SetActive(false);
            Destroy(root);
            Physics.SyncTransforms();
        }
    }
    /// <summary>
    /// Checks that structure aiming avoids an empty centre. Four thin bars at ±1 on x and y form a
    /// square frame around the root with the middle open.
    /// </summary>
    private void CheckHollowStructureAim(Mw2MechCombat self)
    {
        var root  = new GameObject("Hollow GT aim fixture");
        var start = self.transform.position;
        try
        {
            self.transform.position = new Vector3(200000f, 10000f, 200000f);
            root.transform.position = self.Origin + Vector3.forward * 100f;
            var structure = root.AddComponent<Mw2Destructible>();
            structure.Flags = 1024;
            foreach (var side in new[] { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up })
            {
                var node = GameObject.CreatePrimitive(PrimitiveType.Cube);
                node.transform.SetParent(root.transform, false);
                node.transform.localPosition = side;
                // Bars offset on x are vertical and bars offset on y are horizontal. Together they
                // make a frame 2.2 across with a hole about 1.8 wide.
                node.transform.localScale = Mathf.Abs(side.x) > 0f
                    ? new Vector3(.2f, 2.2f, .2f) : new Vector3(2.2f, .2f, .2f);
            }
            Physics.SyncTransforms();
            var center = Mw2MechCombat.StructureCentre(structure);
            var toCenter = center - self.Origin;
            // The range stops 0.5 past the centre, so a ray through the hole must hit nothing.
            Check(!self.FirstHit(self.Origin, toCenter.normalized,
                       toCenter.magnitude + .5f, out _),
                  "Hollow GT reproduces an unobstructed centre ray that hits no structure");
            var ray = AutopilotSensors.TryStructureAim(self, structure, out var point,
                nearest: false);
            var toPoint = point - self.Origin;
            // The point must be more than 0.1 from the centre, since its squared distance must
            // exceed 0.01. A ray to it must first hit a collider under this structure.
            Check(ray && point - center is { sqrMagnitude: > .01f }
                  && self.FirstHit(self.Origin, toPoint.normalized,
                       toPoint.magnitude + .5f, out var hit)
                  && hit.collider.GetComponentInParent<Mw2Destructible>() == structure,
                  "Test pilot chooses a visible solid GT surface instead of the empty centre");
            structure.Flags |= 2048;
            Check(!AutopilotSensors.TryStructureAim(self, structure,
                       out _, nearest: false),
                  "Surface aiming cannot expose a hidden GT");
        }
        finally
        {
            root.SetActive(false);
            Destroy(root);
            self.transform.position = start;
            Physics.SyncTransforms();
        }
    }
    /// <summary>
    /// Checks how destruction cascades through nested Mw2Destructible nodes, how damage is
    /// truncated and how zero strength behaves.
    /// </summary>
    private void CheckChildGtCascade(Mw2MechCombat self)
    {
        // Makes a cube 3 units right of its parent, so nested nodes sit 3, 6 and 9 units along.
        GameObject Node(string name, Transform parent)
        {
            var node = GameObject.CreatePrimitive(PrimitiveType.Cube);
            node.name = name;
            node.transform.SetParent(parent, false);
            node.transform.localPosition = Vector3.right * 3f;
            return node;
        }
        var root = new GameObject("Child GT cascade fixture");
        try
        {
            root.transform.position = new Vector3(-200000f, 10000f, -200000f);
            var parent     = Node("s-1aptwr", root.transform).AddComponent<Mw2Destructible>();
            parent.File            = "cascade";
            parent.ObjectiveMask   = 2;
            parent.Strength        = 10f;
            var child = Node("s-1apgls", parent.transform).AddComponent<Mw2Destructible>();
            child.File           = "cascade";
            child.ObjectiveMask  = 2;
            child.Strength       = 25f;
            // The debris cube sits under root, is hidden, and becomes the child's Replacement and
            // Debris. The cascade check expects it shown and the child's collider disabled.
            var debris = Node("sa1apgls", root.transform);
            debris.GetComponent<Renderer>().enabled = false;
            child.Replacement = debris.transform;
            child.Debris      = [debris.GetComponent<Renderer>()];
            var grandchild = Node("grandchild", child.transform).AddComponent<Mw2Destructible>();
            var sibling    = Node("sibling", root.transform).AddComponent<Mw2Destructible>();
            // Stats[15] is read before any damage. After the cascade it must have risen by exactly
            // one.
            var stats = Mw2MissionDirector.Stats;
            var before = stats[15];
            // Two 5-point hits on strength 10: the first leaves the parent standing. The second
            // destroys the parent, the child (strength 25) and the grandchild without direct
            // damage to them, while the sibling under root survives.
            parent.ApplyDamage(5f, self);
            Check(!parent.Destroyed && !child.Destroyed,
                  "Damage below GT strength destroys neither the parent nor its child GT");
            parent.ApplyDamage(5f, self);
            Check(parent.Destroyed && child.Destroyed && grandchild.Destroyed
                  && !sibling.Destroyed && debris.GetComponent<Renderer>().enabled
                  && !child.GetComponent<Collider>().enabled,
                  "Destroying a parent GT destroys GT nodes under it and shows their replacements, not sibling GTs");
            Check(stats[15] == before + 1,
                  "Only the directly destroyed GT counts a building kill (FUN_10012e9d); the cascade adds none");

            var bunker = Node("bunker", root.transform).AddComponent<Mw2Destructible>();
            bunker.Strength = 50f;
            // Worked truncation: on strength 50, each of 100 hits of 0.9 truncates to 0 and
            // changes nothing. The final 2.7 truncates to 2, leaving 48.
            for (var i = 0; i < 100; i++) bunker.ApplyDamage(.9f, self);
            bunker.ApplyDamage(2.7f, self);
            Check(!bunker.Destroyed && bunker.Strength == 48f,
                  "Building damage truncates each call to whole points: fractional area damage leaves a GT intact");
            // Strength 0 is expected to leave the node intact even after 500 damage.
            var empty = Node("zero-strength", root.transform).AddComponent<Mw2Destructible>();
            empty.Strength = 0f;
            empty.ApplyDamage(500f, self);
            Check(!empty.Destroyed,
                  "A GT with strength 0 takes no damage and is never destroyed");
        }
        finally
        {
            root.SetActive(false);
            Destroy(root);
        }
    }
    /// <summary>
    /// Coroutine for scripted mission "sig2scn1". It launches through the private LaunchMission by
    /// reflection and waits frames, then checks that the scripted player replaces the career mech.
    /// It then returns and compares the career mech and funds with their pre-launch values.
    /// </summary>
    private IEnumerator CheckScriptedCareerPlayer(Mw2Shell shell)
    {
        shell.Career.Mission = "sig2scn1";
        var roster  = shell.Career.BuildLaunchRoster(shell.Data);
        // The first roster mech is decoded before launch and kept with the funds as the baseline
        // for armour, internals and weapons.
        var before  = Mek.Decode(roster[0].MekData);
        var funds   = shell.Career.Funds;

        IEnumerator launch = (IEnumerator)((MethodBase)
            typeof(Mw2Shell).GetMethod("LaunchMission", BindingFlags.Instance | BindingFlags.NonPublic)!)
            .Invoke(shell, [roster, roster[0], Mw2Ev.BriefingDone])!;
        // The launch enumerator must yield exactly once: the first MoveNext is true and the second
        // false.
        Check(launch.MoveNext() && !launch.MoveNext(), "Scripted SIG2 shell launch completes");

        // Two frames pass so the mission objects exist before FindAnyObjectByType runs.
        yield return null;
        yield return null;

        var director = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>()!;
        var combat   = director.Player.GetComponent<Mw2MechCombat>()!;
        Check(director.PlayerModel.Equals("pegasus", StringComparison.OrdinalIgnoreCase)
              && director.PlayerMek.Equals("peg00std", StringComparison.OrdinalIgnoreCase)
              && !combat.CareerUnit,
              "SIG2 uses its authored Pegasus/PEG00STD rather than the assigned career mech");
        Check(combat.SourceFile.Equals("sig2star", StringComparison.OrdinalIgnoreCase)
              && combat.WriteMek() == null,
              "Scripted player retains its GPS objective binding and writes no unrelated career MEK");
        // Front armour entry 3 drops by one, clamped at 0. The later comparison then shows that
        // the loss does not reach the owned career mech.
        combat.Front[3] = Math.Max(0, combat.Front[3] - 1);
        Mw2Cockpit.MissionLeft(false);
        shell.enabled = false;
        // The career copy is found by MekName, ignoring case, and decoded for the comparison with
        // the baseline.
        var restored = Mek.Decode(shell.Career.UnitMechs.First(m => m.MekName.Equals(
            roster[0].MekName, StringComparison.OrdinalIgnoreCase)).ToMek());
        Check(restored.FrontArmor!.SequenceEqual(before.FrontArmor!)
              && restored.Internal!.SequenceEqual(before.Internal!)
              && restored.WeaponIds!.SequenceEqual(before.WeaponIds!)
              && shell.Career.Funds == funds,
              "Returning the scripted vehicle preserves the owned career mech and funds");
        // Two more frames let the return cleanup finish before the checks that no director and no
        // units remain.
        yield return null;
        yield return null;
        Check(UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>() == null
              && Mw2MechCombat.All.Count == 0,
              "Scripted player return removes its units through the normal shell callback");
    }
}
