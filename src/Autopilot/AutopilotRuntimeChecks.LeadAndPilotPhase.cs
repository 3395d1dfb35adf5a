/*
 * Runtime checks that drive the mech AI's private aiming, lead, line-of-fire, scene-target and
 * pilot-rule code through reflection on small throwaway GameObject fixtures. Each method builds
 * its objects under one root and destroys that root in a finally block. Components are disabled so
 * Unity never runs their own updates, and private fields are set directly before each call. Both
 * methods depend on the private member names of Mw2MechAI and Mw2MechController matching these
 * strings, because a missing field or method makes GetField or GetMethod return null and the
 * following call throw.
 */
using System;
using UnityEngine;
using MW2.Formats;
using System.Reflection;
using System.Linq;

namespace MW2.Autopilot
{
    public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
    {
        /// <summary>
        /// Sets up a gun mech and a target mech, then calls LeadBearing, AimRayClear, AimRay, Look,
        /// SceneClear and FireDecision in sequence. Later checks reuse the state left by earlier
        /// ones, such as positions, the cached scene target and the twist settings, so reordering
        /// sections changes what they test.
        /// </summary>
        private void CheckNativeLead(Mw2MissionDirector scene)
        {
            // Every fixture object is parented under this root, so the DestroyImmediate in the
            // finally block removes the gun, the target, the eye and the obstacle together.
            var root = new GameObject("Native lead fixture");
            // DeclaredOnly limits lookups to members declared on the named type itself, so a
            // private member moved to a base class would no longer be found.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            try
            {
                var gunObject = new GameObject("Lead gun");
                gunObject.transform.SetParent(root.transform);
                gunObject.transform.position = new Vector3(12, 27, -7);
                gunObject.transform.rotation = Quaternion.Euler(0, 30, 0);
                var gun = gunObject.AddComponent<Mw2MechCombat>();
                gun.OriginHeight = 3;
                gun.Weapons.Add(new Mw2MechCombat.MountedWeapon
                {
                    Def = MW2.Formats.WeaponTable.Get(Plan.gameFolder, null)[0]
                });
                gun.SelectedWeapon = 0;
                var ai = gunObject.AddComponent<Mw2MechAI>();
                ai.enabled = false;
                // No controller is added here; GetComponent expects one to exist already after the
                // preceding AddComponent calls, and the code uses it without a null check.
                var gunController = gunObject.GetComponent<Mw2MechController>();
                gunController.enabled = false;
                // The AI's private references are injected directly instead of relying on its own
                // setup, because the component stays disabled.
                typeof(Mw2MechAI).GetField("_controller", flags).SetValue(ai, gunController);

                var targetObject = new GameObject("Lead target");
                targetObject.transform.SetParent(root.transform);
                targetObject.transform.position = new Vector3(125, 80, 180);
                var target = targetObject.AddComponent<Mw2MechCombat>();
                target.OriginHeight = 20;
                var targetController = targetObject.AddComponent<Mw2MechController>();
                targetController.enabled = false;
                // The target moves only along x at 100 units, so any lead correction comes from
                // that velocity alone.
                var targetMotion = new MechMotion(3, 0, 0) { VelX = 100 };
                typeof(Mw2MechController).GetField("_motion", flags)
                    .SetValue(targetController, targetMotion);

                typeof(Mw2MechAI).GetField("_combat", flags).SetValue(ai, gun);
                // The pilot target and the distance cache are written directly, so LeadBearing
                // reads them without Look having run.
                typeof(Mw2MechAI).GetField("_pilotTarget", flags).SetValue(ai, AiTarget.ForUnit(target));
                typeof(Mw2MechAI).GetField("_dist3", flags).SetValue(ai, 20000f);
                var clock = typeof(Mw2MechAI).GetField("_fireFrameTicks", flags);
                var leadMethod = typeof(Mw2MechAI).GetMethod("LeadBearing", flags);
                clock.SetValue(ai, 1);
                // LeadBearing receives the bearing by value and the pitch through the array; after
                // Invoke the second slot holds the value the method wrote back, which is why the
                // checks read leadArguments[1].
                object[] leadArguments = { 17.25f, 321.5f };
                float bearing = (float)leadMethod.Invoke(ai, leadArguments);
                Check(Mathf.Abs(bearing - 1.6012573f) < 0.0001f &&
                          Mathf.Abs((float)leadArguments[1] + 17.65936f) < 0.0001f,
                      "Native lead adapter uses GP origins and physics velocity on first observation, including pitch");
                // A fresh argument array is built for each call because the previous call
                // overwrote its pitch slot.
                clock.SetValue(ai, 2);
                leadArguments = new object[] { 17.25f, 321.5f };
                bearing = (float)leadMethod.Invoke(ai, leadArguments);
                Check(bearing == 17.25f && (float)leadArguments[1] == 321.5f,
                      "Native lead time equal to integer frame leaves both angles unchanged");
                clock.SetValue(ai, 1);
                // 99.999954 differs from 100 by a few float steps, so this case tells an exact
                // equality test apart from a tolerance test.
                targetMotion.VelX = 99.999954f;
                leadArguments = new object[] { 17.25f, 321.5f };
                bearing = (float)leadMethod.Invoke(ai, leadArguments);
                Check(bearing == 17.25f && (float)leadArguments[1] == 321.5f,
                      "Near-equal target speed does not take native exact-equality fallback");

                // The gun is moved far from the world origin and the target placed 100 units along
                // +x, which keeps these ray tests clear of the earlier fixture geometry.
                gunObject.transform.SetPositionAndRotation(
                    new Vector3(100000, 1000, 100000), Quaternion.identity);
                targetObject.transform.position = new Vector3(100100, 1000, 100000);
                var bearingField = typeof(Mw2MechAI).GetField("_targetBearing", flags);
                var rayClear = typeof(Mw2MechAI).GetMethod("AimRayClear", flags);
                // 90 must pass and 90.001 must fail, so the bearing limit is inclusive at exactly
                // 90 degrees.
                bearingField.SetValue(ai, 90f);
                Check((bool)rayClear.Invoke(ai, new object[] { null, 10000f }),
                      "AI line-of-fire accepts the native exact 90-degree boundary");
                bearingField.SetValue(ai, 90.001f);
                Check(!(bool)rayClear.Invoke(ai, new object[] { null, 10000f }),
                      "AI line-of-fire rejects angles beyond the native boundary");

                var eyeObject = new GameObject("Native eye");
                eyeObject.transform.SetParent(gunObject.transform);
                eyeObject.transform.SetPositionAndRotation(
                    new Vector3(10, 20, -30), Quaternion.Euler(-30, 45, 0));
                var cockpit = gunObject.AddComponent<Mw2Cockpit>();
                cockpit.Eye = eyeObject.transform;
                cockpit.EyeVerticalOffset = -10;
                var twist = gunObject.AddComponent<Mw2TorsoTwist>();
                twist.Pitch = 15;
                // The player's cockpit sits outside the fixture root, so its offset is saved here
                // and restored in the finally block below.
                var playerCockpit = scene.Player.GetComponent<Mw2Cockpit>();
                float oldPlayerOffset = playerCockpit.EyeVerticalOffset;
                try
                {
                    playerCockpit.EyeVerticalOffset = 3;
                    var aimRay = typeof(Mw2MechAI).GetMethod("AimRay", flags);
                    // The checks below change the controller's private fall object through this
                    // reference and expect AimRay to see the changes.
                    var fall = (MechFall)typeof(Mw2MechController).GetField("_fall", flags)
                        .GetValue(gunController);
                    var aimArguments = new object[] { twist, null, null };
                    aimRay.Invoke(ai, aimArguments);
                    // Yaw 45 from the eye and pitch 15 from the twist give cos15·sin45 ≈ 0.6830
                    // for x and z and sin15 ≈ 0.2588 for y.
                    var turretForward = new Vector3(0.6830127f, 0.25881904f, 0.6830127f);
                    // Despite its name, this first difference is the ray origin: eye (10,20,-30)
                    // plus the player's offset of 3 gives (10,23,-30). The gun's own offset of -10
                    // must not be applied.
                    var actualDirection = (Vector3)aimArguments[1] - new Vector3(10, 23, -30);
                    Check(actualDirection.sqrMagnitude < 0.000001f &&
                              ((Vector3)aimArguments[2] - turretForward).sqrMagnitude < 0.000001f,
                          "AI aim ray starts at world EYEO plus player MGEO offset and uses eye yaw with weapon pitch");
                    fall.Falling = true;
                    aimArguments = new object[] { twist, null, null };
                    aimRay.Invoke(ai, aimArguments);
                    // While falling, only the vertical part is expected to flip: the eye's 30
                    // degrees combined with the weapon's 15 gives an elevation of the same size
                    // with the opposite sign.
                    actualDirection = (Vector3)aimArguments[2] -
                                      new Vector3(turretForward.x, -turretForward.y, turretForward.z);
                    Check(actualDirection.sqrMagnitude < 0.000001f,
                          "AI aim direction adds native eye pitch while falling (bit 4)");
                    fall.Falling = false;
                    // Lying down (Down set, Falling cleared) must drop the eye pitch again, so the
                    // direction returns to the plain turret forward.
                    fall.Down = true;
                    aimArguments = new object[] { twist, null, null };
                    aimRay.Invoke(ai, aimArguments);
                    actualDirection = (Vector3)aimArguments[2] - turretForward;
                    Check(actualDirection.sqrMagnitude < 0.000001f,
                          "AI aim direction omits eye pitch after landing on the side (bit 8)");
                }
                finally { playerCockpit.EyeVerticalOffset = oldPlayerOffset; }

                // The gun's height becomes 0 and the target's 10, so the expected distance depends
                // on both heights and would differ if either were ignored.
                gun.OriginHeight = 0;
                gunObject.transform.position = new Vector3(12, 30, -7);
                target.OriginHeight = 10;
                targetObject.transform.position = new Vector3(120, 170, 240);
                ai.PilotStyleId = 0;
                var look = typeof(Mw2MechAI).GetMethod("Look", flags);
                var scenePoint = typeof(Mw2MechAI).GetField("_sceneTargetPoint", flags);
                // The pilot target is captured so the failed self-Look below can be shown to leave
                // it untouched.
                var pilotBefore = typeof(Mw2MechAI).GetField("_pilotTarget", flags).GetValue(ai);
                Check((bool)look.Invoke(ai, new object[] { AiTarget.ForUnit(target) }) &&
                          (bool)typeof(Mw2MechAI).GetField("_sceneTargetValid", flags).GetValue(ai) &&
                          Mathf.Abs((float)typeof(Mw2MechAI).GetField("_dist3", flags).GetValue(ai) - 30861.578f) < 0.02f,
                      "Look matches native target-cache distance using unequal GP heights");
                var pointBefore = (Vector3)scenePoint.GetValue(ai);
                // Looking at the gun's own combat component must fail and clear the valid flag,
                // while keeping both the cached point and the pilot target.
                Check(!(bool)look.Invoke(ai, new object[] { AiTarget.ForUnit(gun) }) &&
                          !(bool)typeof(Mw2MechAI).GetField("_sceneTargetValid", flags).GetValue(ai) &&
                          (Vector3)scenePoint.GetValue(ai) == pointBefore &&
                          typeof(Mw2MechAI).GetField("_pilotTarget", flags).GetValue(ai) == pilotBefore,
                      "Failed self Look retains geometry and leaves the pilot target unchanged");

                gunObject.transform.SetPositionAndRotation(
                    new Vector3(100000, 1000, 100000), Quaternion.identity);
                // The pilot target lies 100 units to the right on a clear path, while the NAV lies
                // 20 units ahead behind a cube at 10. A blocked result therefore shows that
                // SceneClear used the NAV endpoint.
                targetObject.transform.position = gunObject.transform.position + Vector3.right * 100;
                var nav = new Mw2MissionDirector.NavInfo { Position = gunObject.transform.position + Vector3.forward * 20 };
                look.Invoke(ai, new object[] { AiTarget.ForNav(nav) });
                var obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                obstacle.transform.SetParent(root.transform);
                obstacle.transform.position = gunObject.transform.position + Vector3.forward * 10;
                var sceneClear = typeof(Mw2MechAI).GetMethod("SceneClear", flags);
                Check(!(bool)sceneClear.Invoke(ai, new object[] { 100000f }),
                      "Scene query follows last Look NAV rather than the separate pilot target");
                // Moving the NAV without calling Look leaves the cached endpoint ahead of the gun,
                // so the cube still blocks.
                nav.Position = gunObject.transform.position + Vector3.right * 20;
                Check(!(bool)sceneClear.Invoke(ai, new object[] { 100000f }),
                      "Scene query retains cached endpoint when the NAV moves without Look");
                // After a new Look the endpoint is 20 units to the right, which is off the cube's
                // line, so the query becomes clear.
                look.Invoke(ai, new object[] { AiTarget.ForNav(nav) });
                Check((bool)sceneClear.Invoke(ai, new object[] { 100000f }),
                      "A fresh Look updates the scene endpoint and clears the obstacle");

                // Clearing the eye and zeroing the twist makes the aim ray start from the gun
                // itself and point straight ahead toward the cube.
                cockpit.Eye = null;
                twist.Pitch = 0;
                twist.Current = 0;
                // Adding a combat component makes the cube a unit the AI can Look at, so the ray
                // hitting it counts as hitting its own target.
                var blocker = obstacle.AddComponent<Mw2MechCombat>();
                look.Invoke(ai, new object[] { AiTarget.ForUnit(blocker) });
                Check((bool)rayClear.Invoke(ai, new object[] { twist, 2000f }),
                      "Aim ray accepts its scene target even when pilot target is another unit");
                // The reverse case: the cube is now the pilot target, but the scene target is the
                // NAV, so hitting the cube must count as an obstruction.
                typeof(Mw2MechAI).GetField("_pilotTarget", flags)
                    .SetValue(ai, AiTarget.ForUnit(blocker));
                nav.Position = gunObject.transform.position + Vector3.forward * 20;
                look.Invoke(ai, new object[] { AiTarget.ForNav(nav) });
                Check(!(bool)rayClear.Invoke(ai, new object[] { twist, 2000f }),
                      "Aim ray does not accept pilot-unit obstruction when scene target is NAV");
                // Restores the earlier pilot target, removes all weapons so no lead applies, and
                // sets fire chance 1. With _fireClock at 100, a next-check of 100 is due now and
                // 200 is not.
                typeof(Mw2MechAI).GetField("_pilotTarget", flags).SetValue(ai, pilotBefore);
                gunObject.transform.position = new Vector3(12, 100, -7);
                targetObject.transform.position = new Vector3(120, 170, 240);
                target.IsPlayer = true;
                gun.Weapons.Clear();
                ai.FireChance = 1;
                twist.Pitch = 0;
                twist.Current = 0;
                typeof(Mw2MechAI).GetField("_fireClock", flags).SetValue(ai, 100.0);
                var targetPitch = typeof(Mw2MechAI).GetField("_targetPitch", flags);
                var nextFire = typeof(Mw2MechAI).GetField("_nextFireCheck", flags);
                var sceneTarget = typeof(Mw2MechAI).GetField("_sceneTarget", flags);
                var fireDecision = typeof(Mw2MechAI).GetMethod("FireDecision", flags);
                // Runs all eight combinations of due or not, hull pitch 0 or 45, and bearing 0 or
                // 30. Look resets the scene target to the NAV before each run.
                foreach (bool dueGp in new[] { false, true })
                foreach (float hullPitch in new[] { 0f, 45f })
                foreach (float bearingAngle in new[] { 0f, 30f })
                {
                    var expectedTarget = AiTarget.ForNav(nav);
                    look.Invoke(ai, new object[] { expectedTarget });
                    targetPitch.SetValue(ai, hullPitch);
                    nextFire.SetValue(ai, dueGp ? 100 : 200);
                    bool aimed = (bool)fireDecision.Invoke(ai, new object[] { bearingAngle });
                    // Only due=true with pitch 0 and bearing 0 expects the firing branch: pitch
                    // 16.534838, twist pitch target 17, and a scene target switched back to the
                    // pilot target. Every other combination keeps the NAV and the given pitch.
                    bool directionSx = dueGp && hullPitch == 0 && bearingAngle == 0;
                    float expectedPitch = directionSx ? 16.534838f : hullPitch;
                    // A hull pitch of 45 expects a twist pitch target of 48, and a bearing of 30
                    // expects a twist target of 10. Otherwise both expected values are 0.
                    int expectedPitchSx = directionSx ? 17 :
                        hullPitch == 45 ? 48 : 0;
                    int expectedSx = bearingAngle == 30 ? 10 : 0;
                    // In every combination FireDecision must return false, because the weapon list
                    // is empty.
                    bool native = !aimed &&
                        Mathf.Abs((float)targetPitch.GetValue(ai) - expectedPitch) < 0.0001f &&
                        twist.PitchTarget == expectedPitchSx &&
                        twist.Target == expectedSx &&
                        sceneTarget.GetValue(ai) == (directionSx ? pilotBefore : expectedTarget);
                    Check(native, "Native no-lead cache/controls: due=" + dueGp +
                        ", pitch=" + hullPitch + ", bearing=" + bearingAngle);
                }
                // With body pitch 30, the firing branch should switch the scene target back only
                // when the twist pitch of 30 matches it. This holds both while falling and while
                // lying down.
                var bodyFall = (MechFall)typeof(Mw2MechController).GetField("_fall", flags)
                    .GetValue(gunController);
                foreach (bool lying in new[] { false, true })
                foreach (bool twistCompensates in new[] { false, true })
                {
                    bodyFall.Falling = !lying;
                    bodyFall.Down = lying;
                    bodyFall.Pitch = 30;
                    twist.Pitch = twistCompensates ? 30 : 0;
                    var expectedTarget = AiTarget.ForNav(nav);
                    look.Invoke(ai, new object[] { expectedTarget });
                    targetPitch.SetValue(ai, 0f);
                    nextFire.SetValue(ai, 100);
                    fireDecision.Invoke(ai, new object[] { 0f });
                    Check(sceneTarget.GetValue(ai) ==
                              (twistCompensates ? pilotBefore : expectedTarget),
                          "Native body-pitch firing gate: lying=" + lying +
                          ", weapon compensates=" + twistCompensates);
                }
                // The body pitch is reset because the fall object belongs to the gun's controller,
                // which stays alive until the root is destroyed.
                bodyFall.Pitch = 0;
            }
            finally { UnityEngine.Object.DestroyImmediate(root); }
        }

        /// <summary>
        /// Replays a table of pilot-state and rule combinations through the private Update and
        /// compares throttle retention, stack depth and scene-target validity. After that it checks
        /// that a listed AIT transition takes a full extra update before its movement runs.
        /// </summary>
        private void CheckPilotRulePhase()
        {
            var root = new GameObject("Native pilot phase fixture");
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var type = typeof(Mw2MechAI);
            try
            {
                var scene = root.AddComponent<Mw2MissionDirector>();
                scene.enabled = false;
                // Only slot 1 gets a table, and at first it lists no states; the transition test
                // below adds states to this same entry.
                scene.AiTables = new AiTable[10];
                scene.AiTables[1] = new AiTable
                {
                    Name = "Controlled no-listed-state fixture"
                };
                var rulesObject = new GameObject("Pilot phase unit");
                rulesObject.transform.SetParent(root.transform);
                var combat = rulesObject.AddComponent<Mw2MechCombat>();
                var ai = rulesObject.AddComponent<Mw2MechAI>();
                ai.enabled = false;
                var controller = rulesObject.GetComponent<Mw2MechController>();
                controller.enabled = false;
                // The director, team, leader and order flags are set so Update can run against the
                // disabled director without its normal setup.
                ai.Director = scene;
                ai.Team = 15;
                ai.Leader = root.transform;
                type.GetField("_combat", flags).SetValue(ai, combat);
                type.GetField("_controller", flags).SetValue(ai, controller);
                type.GetField("_orderPilotFlags", flags).SetValue(ai, 1);
                // The live rule list and state stack are fetched once and changed in place for
                // each case, so Update sees every edit.
                var rules = (System.Collections.Generic.List<AiRule>)type.GetField(
                    "_activeRules", flags).GetValue(ai);
                var stack = (System.Collections.Generic.Stack<(AiState State,
                    AiTarget Target)>)type.GetField("_stateStack", flags).GetValue(ai);
                var update = type.GetMethod("Update", flags);
                int cases = 0;
                // In each row, column 0 is the pilot state, 1 is the rule's Check value, 2 pushes
                // an Idle stack entry when nonzero, and 3 adds an event-4 rule when nonzero.
                // Column 4 is whether throttle should change, 5 is the expected stack depth, and 7
                // being zero means the scene target must stay valid.
                const string pilotCases =
                    "0,0,0,0,1,0,4,4096\n0,0,0,1,0,0,0,4096\n0,0,1,0,1,1,4,4096\n0,0,1,1,0,1,0,4096\n" +
                    "0,1,0,0,1,0,4,4096\n0,1,0,1,0,0,0,4096\n0,1,1,0,1,1,4,4096\n0,1,1,1,0,0,0,4096\n" +
                    "0,2,0,0,1,0,4,4096\n0,2,0,1,0,1,0,4096\n0,2,1,0,1,1,4,4096\n0,2,1,1,0,1,0,4096\n" +
                    "0,3,0,0,1,0,4,4096\n0,3,0,1,0,0,0,4096\n0,3,1,0,1,1,4,4096\n0,3,1,1,1,0,0,4096\n" +
                    "1,0,0,0,1,0,4,4096\n1,0,0,1,0,0,0,4096\n1,0,1,0,1,1,4,4096\n1,0,1,1,0,1,0,4096\n" +
                    "1,1,0,0,1,0,4,4096\n1,1,0,1,0,0,0,4096\n1,1,1,0,1,1,4,4096\n1,1,1,1,0,0,0,4096\n" +
                    "1,2,0,0,1,0,4,4096\n1,2,0,1,0,1,0,4096\n1,2,1,0,1,1,4,4096\n1,2,1,1,0,1,0,4096\n" +
                    "1,3,0,0,1,0,4,4096\n1,3,0,1,0,0,0,4096\n1,3,1,0,1,1,4,4096\n1,3,1,1,1,0,0,4096\n" +
                    "2,0,0,0,1,0,4,4096\n2,0,0,1,0,0,0,4096\n2,0,1,0,1,1,4,4096\n2,0,1,1,0,1,0,4096\n" +
                    "2,1,0,0,1,0,4,4096\n2,1,0,1,0,0,0,4096\n2,1,1,0,1,1,4,4096\n2,1,1,1,0,0,0,4096\n" +
                    "2,2,0,0,1,0,4,4096\n2,2,0,1,0,1,0,4096\n2,2,1,0,1,1,4,4096\n2,2,1,1,0,1,0,4096\n" +
                    "2,3,0,0,1,0,4,4096\n2,3,0,1,0,0,0,4096\n2,3,1,0,1,1,4,4096\n2,3,1,1,1,0,0,4096\n" +
                    "3,0,0,0,1,0,4,4096\n3,0,0,1,0,0,0,4096\n3,0,1,0,1,1,4,4096\n3,0,1,1,0,1,0,4096\n" +
                    "3,1,0,0,1,0,4,4096\n3,1,0,1,0,0,0,4096\n3,1,1,0,1,1,4,4096\n3,1,1,1,0,0,0,4096\n" +
                    "3,2,0,0,1,0,4,4096\n3,2,0,1,0,1,0,4096\n3,2,1,0,1,1,4,4096\n3,2,1,1,0,1,0,4096\n" +
                    "3,3,0,0,1,0,4,4096\n3,3,0,1,0,0,0,4096\n3,3,1,0,1,1,4,4096\n3,3,1,1,1,0,0,4096\n" +
                    "12,0,0,0,0,0,4,0\n12,0,0,1,0,0,4,0\n12,0,1,0,0,1,4,0\n12,0,1,1,0,1,4,0\n" +
                    "12,1,0,0,0,0,4,0\n12,1,0,1,0,0,4,0\n12,1,1,0,0,1,4,0\n12,1,1,1,0,1,4,0\n" +
                    "12,2,0,0,0,0,4,0\n12,2,0,1,0,0,4,0\n12,2,1,0,0,1,4,0\n12,2,1,1,0,1,4,0\n" +
                    "12,3,0,0,0,0,4,0\n12,3,0,1,0,0,4,0\n12,3,1,0,0,1,4,0\n12,3,1,1,0,1,4,0";
                foreach (string textCase in pilotCases.Split('\n'))
                {
                    int[] phase = textCase.Trim().Split(',').Select(int.Parse).ToArray();
                    ai.PilotState = (AiState)phase[0];
                    // All state is reset per row so each case starts from the same powered-up,
                    // empty-rule, empty-stack condition.
                    combat.PoweredDown = false;
                    rules.Clear();
                    stack.Clear();
                    if (phase[2] != 0) stack.Push((AiState.Idle, default));
                    if (phase[3] != 0) rules.Add(new AiRule
                    {
                        Event = 4,
                        Check = phase[1],
                        NewState = -1,
                        Target = 0,
                    });
                    // A valid NAV scene target far away is planted before every update so the row
                    // can show whether Update kept or cleared it.
                    type.GetField("_sceneTarget", flags).SetValue(ai,
                        AiTarget.ForNav(new Mw2MissionDirector.NavInfo
                        {
                            Position = Vector3.one * 999f,
                        }));
                    type.GetField("_sceneTargetValid", flags).SetValue(ai, true);
                    // 0.375 and 0.25 are sentinels; the case counts as changed only if Update
                    // wrote a different throttle.
                    controller.Throttle = 0.375f;
                    controller.Turn = 0.25f;
                    update.Invoke(ai, null);
                    bool commandsChanged = controller.Throttle != 0.375f;
                    bool sceneRetained = (bool)type.GetField("_sceneTargetValid", flags).GetValue(ai);
                    // The first mismatch throws with the row text, the throttle and the stack
                    // depth, so the count check below passes only when every row matched.
                    if (commandsChanged != (phase[4] != 0) ||
                        stack.Count != phase[5] || sceneRetained != (phase[7] == 0))
                        throw new Exception("Original pilot rule/action phase mismatch: " +
                            textCase + "; throttle " + controller.Throttle +
                            "; stack " + stack.Count);
                    cases++;
                }
                // The table has 20 lines of 4 rows, so 80 means every row ran.
                Check(cases == 80,
                    "All 80 original pilot rule/action phase cases match actual AI.Update control retention and stack effects");

                // Listing Idle and Avoid in table 1 makes the event-4 rule's Avoid target a valid
                // transition.
                scene.AiTables[1].States.Add(new AiStateRules { State = (int)AiState.Idle });
                scene.AiTables[1].States.Add(new AiStateRules { State = (int)AiState.Avoid });
                ai.PilotState = AiState.Idle;
                combat.PoweredDown = false;
                stack.Clear();
                rules.Clear();
                rules.Add(new AiRule
                {
                    Event = 4,
                    Check = 0,
                    NewState = (int)AiState.Avoid,
                    Target = 0,
                });
                controller.Throttle = 0.375f;
                // On the first update the state must switch to Avoid while the throttle sentinel
                // stays unchanged.
                update.Invoke(ai, null);
                Check(ai.PilotState == AiState.Avoid && controller.Throttle == 0.375f,
                    "A valid AIT transition changes the state immediately while deferring its normal movement action");
                // On the second update the Avoid state's own movement runs and sets the throttle
                // to 0.8.
                update.Invoke(ai, null);
                Check(Mathf.Abs(controller.Throttle - 0.8f) < 0.00001f,
                    "The transitioned Avoid state runs its ordinary movement on the following AI update");
            }
            finally { UnityEngine.Object.DestroyImmediate(root); }
        }
    }
}
