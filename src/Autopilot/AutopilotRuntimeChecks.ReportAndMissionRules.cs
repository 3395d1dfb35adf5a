/*
 * Runtime self-checks that build throwaway GameObject fixtures and use reflection to set private
 * fields of the mech AI, mission director, mech controller, audio and combat components. Each
 * check then calls one private or public routine and compares the resulting fields with expected
 * values. Results are reported through Check. The pilot and structural-critical loops throw on the
 * first mismatching case instead. Every fixture is destroyed in a finally block, so a thrown
 * mismatch still cleans up the scene before it propagates.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MW2.Formats;

namespace MW2.Autopilot
{
    public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
    {
        /// <summary>
        /// Serializable result shape: one pass flag plus the check and error strings as plain
        /// arrays.
        /// </summary>
        [System.Serializable] private sealed class SelfTestReport { public bool passed; public string[] checks, errors; }

        /// <summary>
        /// Shared accumulators for the names of checks and the error messages gathered across the
        /// check methods of this partial class.
        /// </summary>
        private readonly List<string> _checks = new(), _errors = new();

        /// <summary>
        /// Replays 84 table rows against the private UpdatePilotRules of one AI unit. Each row
        /// rebuilds the rule table, the active rule list and the state stack, runs the update once
        /// and compares the result, pilot state, stack, rules, throttle, _flat and power state with
        /// the row.
        /// </summary>
        private void CheckPilotPopContinuation()
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // Single root object owns the director and the unit, so the one DestroyImmediate in
            // finally removes both.
            var host = new GameObject("Native Pop continuation fixture");
            var methodType = typeof(Mw2MechAI);
            try
            {
                var director = host.AddComponent<Mw2MissionDirector>();
                director.enabled = false;
                // Ten empty slots; only slot 1 is filled, fresh for each row.
                director.AiTables = new AiTable[10];
                var unit = new GameObject("Pop unit");
                unit.transform.SetParent(host.transform);
                var combat = unit.AddComponent<Mw2MechCombat>();
                var ai = unit.AddComponent<Mw2MechAI>();
                // AI and controller are disabled so Unity's own Update calls cannot change the
                // fields between the setup and the single reflective update.
                ai.enabled = false;
                var controller = unit.GetComponent<Mw2MechController>();
                controller.enabled = false;
                ai.Director = director;
                ai.Team = 15;
                ai.Leader = host.transform;
                // The private component references are injected directly, so the test does not
                // depend on the AI finding them itself.
                methodType.GetField("_combat", flags).SetValue(ai, combat);
                methodType.GetField("_controller", flags).SetValue(ai, controller);
                methodType.GetField("_orderPilotFlags", flags).SetValue(ai, 0x0001);
                // These are the AI's own live collections, so clearing or filling them below
                // changes what UpdatePilotRules sees.
                var active = (List<AiRule>)methodType.GetField("_activeRules", flags).GetValue(ai);
                var stack = (Stack<(AiState, AiTarget)>)methodType.GetField("_stateStack", flags).GetValue(ai);
                var update = methodType.GetMethod("UpdatePilotRules", flags);
                // Row columns as read below: 0 rule-shape kind, 1 add the state to the table, 2
                // push the state on the stack, 3 state number, 4 zero when the update should
                // return true, 5 expected PilotState, 6 stack count, 7 Check of the first active
                // rule, 8 active count, 10 throttle, 11 _flat, 12 bit 0x10 expected power-down.
                var fixtures =
                    "0,0,0,0,0,1,0,3,1,4096,0.375,1234,0\n0,0,0,10,0,1,0,3,1,4096,0.375,1234,0\n0,0,0,11,0,1,0,3,1,4096,0.375,1234,0\n" +
                    "0,0,1,0,1,1,0,3,1,4096,0.375,1234,0\n0,0,1,10,1,1,0,3,1,4096,0.375,1234,0\n0,0,1,11,1,1,0,3,1,4096,0.375,1234,0\n" +
                    "0,1,0,0,0,1,0,3,1,4096,0.375,1234,0\n0,1,0,10,0,1,0,3,1,4096,0.375,1234,0\n0,1,0,11,0,1,0,3,1,4096,0.375,1234,0\n" +
                    "0,1,1,0,1,0,0,0,1,4096,0,0,0\n0,1,1,10,1,10,0,0,1,4096,0,0,16\n0,1,1,11,1,11,0,0,1,4096,0,0,16\n" +
                    "1,0,0,0,0,1,0,3,2,4096,0.375,1234,0\n1,0,0,10,0,1,0,3,2,4096,0.375,1234,0\n1,0,0,11,0,1,0,3,2,4096,0.375,1234,0\n" +
                    "1,0,1,0,0,1,0,3,2,4096,0.375,1234,0\n1,0,1,10,0,1,0,3,2,4096,0.375,1234,0\n1,0,1,11,0,1,0,3,2,4096,0.375,1234,0\n" +
                    "1,1,0,0,0,1,0,3,2,4096,0.375,1234,0\n1,1,0,10,0,1,0,3,2,4096,0.375,1234,0\n1,1,0,11,0,1,0,3,2,4096,0.375,1234,0\n" +
                    "1,1,1,0,0,0,0,0,2,4096,0,0,0\n1,1,1,10,0,10,0,0,2,4096,0,0,16\n1,1,1,11,0,11,0,0,2,4096,0,0,16\n" +
                    "2,0,0,0,0,1,0,3,2,4096,0.375,1234,0\n2,0,0,10,0,1,0,3,2,4096,0.375,1234,0\n2,0,0,11,0,1,0,3,2,4096,0.375,1234,0\n" +
                    "2,0,1,0,1,1,0,3,2,4096,0.375,1234,0\n2,0,1,10,1,1,0,3,2,4096,0.375,1234,0\n2,0,1,11,1,1,0,3,2,4096,0.375,1234,0\n" +
                    "2,1,0,0,0,1,0,3,2,4096,0.375,1234,0\n2,1,0,10,0,1,0,3,2,4096,0.375,1234,0\n2,1,0,11,0,1,0,3,2,4096,0.375,1234,0\n" +
                    "2,1,1,0,1,0,0,0,2,4096,0,0,0\n2,1,1,10,1,10,0,0,2,4096,0,0,16\n2,1,1,11,1,11,0,0,2,4096,0,0,16\n" +
                    "3,0,0,0,0,1,0,3,3,4096,0.375,1234,0\n3,0,0,10,0,1,0,3,3,4096,0.375,1234,0\n3,0,0,11,0,1,0,3,3,4096,0.375,1234,0\n" +
                    "3,0,1,0,0,1,0,3,3,4096,0.375,1234,0\n3,0,1,10,0,1,0,3,3,4096,0.375,1234,0\n3,0,1,11,0,1,0,3,3,4096,0.375,1234,0\n" +
                    "3,1,0,0,0,1,0,3,3,4096,0.375,1234,0\n3,1,0,10,0,1,0,3,3,4096,0.375,1234,0\n3,1,0,11,0,1,0,3,3,4096,0.375,1234,0\n" +
                    "3,1,1,0,0,0,0,0,3,4096,0,0,0\n3,1,1,10,0,10,0,0,3,4096,0,0,16\n3,1,1,11,0,11,0,0,3,4096,0,0,16\n" +
                    "4,0,0,0,0,1,0,3,2,4096,0.375,1234,0\n4,0,0,10,0,1,0,3,2,4096,0.375,1234,0\n4,0,0,11,0,1,0,3,2,4096,0.375,1234,0\n" +
                    "4,0,1,0,0,1,0,3,2,4096,0.375,1234,0\n4,0,1,10,0,1,0,3,2,4096,0.375,1234,0\n4,0,1,11,0,1,0,3,2,4096,0.375,1234,0\n" +
                    "4,1,0,0,0,1,0,3,2,4096,0.375,1234,0\n4,1,0,10,0,1,0,3,2,4096,0.375,1234,0\n4,1,0,11,0,1,0,3,2,4096,0.375,1234,0\n" +
                    "4,1,1,0,0,0,0,0,2,4096,0,0,0\n4,1,1,10,0,10,0,0,2,4096,0,0,16\n4,1,1,11,0,11,0,0,2,4096,0,0,16\n" +
                    "5,0,0,0,0,1,0,3,3,4096,0.375,1234,0\n5,0,0,10,0,1,0,3,3,4096,0.375,1234,0\n5,0,0,11,0,1,0,3,3,4096,0.375,1234,0\n" +
                    "5,0,1,0,1,1,0,3,3,4096,0.375,1234,0\n5,0,1,10,1,1,0,3,3,4096,0.375,1234,0\n5,0,1,11,1,1,0,3,3,4096,0.375,1234,0\n" +
                    "5,1,0,0,0,1,0,3,3,4096,0.375,1234,0\n5,1,0,10,0,1,0,3,3,4096,0.375,1234,0\n5,1,0,11,0,1,0,3,3,4096,0.375,1234,0\n" +
                    "5,1,1,0,1,0,0,0,3,4096,0,0,0\n5,1,1,10,1,10,0,0,3,4096,0,0,16\n5,1,1,11,1,11,0,0,3,4096,0,0,16\n" +
                    "6,0,0,0,0,1,0,3,3,4096,0.375,1234,0\n6,0,0,10,0,1,0,3,3,4096,0.375,1234,0\n6,0,0,11,0,1,0,3,3,4096,0.375,1234,0\n" +
                    "6,0,1,0,0,1,0,3,3,4096,0.375,1234,0\n6,0,1,10,0,1,0,3,3,4096,0.375,1234,0\n6,0,1,11,0,1,0,3,3,4096,0.375,1234,0\n" +
                    "6,1,0,0,0,1,0,3,3,4096,0.375,1234,0\n6,1,0,10,0,1,0,3,3,4096,0.375,1234,0\n6,1,0,11,0,1,0,3,3,4096,0.375,1234,0\n" +
                    "6,1,1,0,0,0,0,0,3,4096,0,0,0\n6,1,1,10,0,10,0,0,3,4096,0,0,16\n6,1,1,11,0,11,0,0,3,4096,0,0,16";
                int matched = 0;
                foreach (var row in fixtures.Split('\n'))
                {
                    // Invariant culture keeps values such as 0.375 parsing the same under any
                    // system locale.
                    var value = row.Trim().Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    int kind = (int)value[0];
                    // Rule count per kind: kind 0 gives 1, kinds 3, 5 and 6 give 3, kinds 1, 2 and
                    // 4 give 2.
                    int stateKind = kind == 0 ? 1 : kind == 3 || kind >= 5 ? 3 : 2;
                    // A new table per row discards states added by the previous row.
                    director.AiTables[1] = new AiTable { Name = "Controlled Pop rebuild" };
                    var source = new AiStateRules { State = (int)value[3] };
                    // Rule 1 gets Event 5 for kinds 2 and 3 and rule 2 gets Event 5 for kind 5,
                    // else Event 4. Rule 1 gets Check 3 for kind 4 and Check 4 for kinds 5 and 6,
                    // else 0. For example, kind 4 yields rules Event 4/Check 0 and Event 4/Check
                    // 3.
                    for (int rule = 0; rule < stateKind; rule++)
                        source.Rules.Add(new AiRule { A = rule + 1, NewState = -1,
                            Event = rule == 1 && (kind == 2 || kind == 3) || rule == 2 && kind == 5 ? 5 : 4,
                            Check = rule == 1 && kind == 4 ? 3 : rule == 1 && kind >= 5 ? 4 : 0 });
                    if (value[1] != 0) director.AiTables[1].States.Add(source);
                    active.Clear(); stack.Clear();
                    // The first active rule is always a fresh one with Check 3, not
                    // source.Rules[0]. Column 7 therefore shows whether the update replaced or
                    // altered it.
                    active.Add(new AiRule { Event = 4, A = 1, Check = 3, NewState = -1 });
                    // Rules from index 1 are the same objects as in the table state, not copies.
                    for (int rule = 1; rule < stateKind; rule++) active.Add(source.Rules[rule]);
                    if (value[2] != 0) stack.Push(((AiState)(int)value[3], null));
                    // Every row starts from the same pilot state, power, throttle and _flat, so a
                    // changed value can only come from the update.
                    ai.PilotState = AiState.Avoid; combat.PoweredDown = false;
                    controller.Throttle = 0.375f;
                    methodType.GetField("_flat", flags).SetValue(ai, 1234f);
                    bool result = (bool)update.Invoke(ai, null);
                    // The update returning true is expected exactly when column 4 is zero.
                    if (result != (value[4] == 0)
                        || (int)ai.PilotState != (int)value[5]
                        || stack.Count != (int)value[6] || active[0].Check != (int)value[7] || active.Count != (int)value[8]
                        || controller.Throttle != value[10] || (float)methodType.GetField("_flat", flags).GetValue(ai) != value[11]
                        || combat.PoweredDown != (((int)value[12] & 0x10) != 0))
                        throw new System.Exception($"Original Pop continuation mismatch: {row}");
                    matched++;
                }
                // 84 rows are seven kinds times twelve combinations of columns 1 to 3.
                Check(matched == 84, "All 84 original Pop continuation/rebuild cases match actual rules, state, stack and immediate entry controls");
            }
            finally { Object.DestroyImmediate(host); }
        }
        /// <summary>
        /// Checks the private ReceiveDetection on a three-pilot team: under which current order
        /// index and flag mode all pilots or none switch to the target, and which pilot is picked
        /// when tonnage and combat value differ.
        /// </summary>
        private void CheckDetectionAssignment(Mw2MissionDirector scene)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var host = new GameObject("Detection assignment fixture");
            var methodType = typeof(Mw2MechAI);
            try
            {
                var director = host.AddComponent<Mw2MissionDirector>();
                director.enabled = false;
                // Uses the loaded scene's rule tables, while the team, orders and order index are
                // set locally.
                director.AiTables = scene.Rules;
                // Live map from team to current order index, written directly below to choose the
                // order under test.
                var queues = (System.Collections.Generic.Dictionary<int, int>)typeof(Mw2MissionDirector).GetField("_currentOrder", flags).GetValue(director);
                var pilots = new List<Mw2MechAI>();
                for (int i = 0; i < 3; i++)
                {
                    var unit = new GameObject($"Detection pilot {i}"); unit.transform.SetParent(host.transform);
                    var combat = unit.AddComponent<Mw2MechCombat>();
                    var ai = unit.AddComponent<Mw2MechAI>();
                    ai.enabled = false;
                    var controller = unit.GetComponent<Mw2MechController>();
                    controller.enabled = false;
                    ai.Director = director; ai.Team = 15;
                    // Pilots 1 and 2 follow pilot 0, which has no leader, so pilot 0 is the leader
                    // receiving the detection.
                    if (i != 0) ai.Leader = pilots[0].transform;
                    methodType.GetField("_combat", flags).SetValue(ai, combat);
                    methodType.GetField("_controller", flags).SetValue(ai, controller);
                    methodType.GetField("_engageAtWill", flags).SetValue(ai, true);
                    pilots.Add(ai);
                }
                var enemy = scene.Player.GetComponent<Mw2MechCombat>(); var target = AiTarget.ForUnit(enemy);
                var method = methodType.GetMethod("ReceiveDetection", flags);
                // Five orders, each with one assignee, so indices 3 and 4 both exist for team 15.
                director.Teams.Add(new TeamOrders { Team = 15, Orders = System.Linq.Enumerable.Range(0, 5)
                    .Select(_ => new MissionOrder { Assignees = 1 }).ToList() });
                // Returns every pilot to Idle with no target and sets the given flag mode.
                void ResetPilots(int mode)
                {
                    foreach (var ai in pilots) { ai.PilotState = AiState.Idle; methodType.GetField("_pilotTarget", flags).SetValue(ai, null);
                        methodType.GetField("_orderPilotFlags", flags).SetValue(ai, mode); }
                }
                // With order index 4 and mode 3 all three pilots are expected to take the target,
                // despite one assignee per order.
                queues[15] = 4;
                ResetPilots(3);
                method.Invoke(pilots[0], new object[] { target });
                Check(pilots.All(ai => ai.PilotState == AiState.Target && ai.PilotTarget.Unit == enemy),
                    "Detection at order index 4 reaches all eligible pilots and leader despite Assignees=1/PilotMode");
                // The same detection under index 3 is expected to leave every pilot Idle.
                queues[15] = 3; ResetPilots(3);
                method.Invoke(pilots[0], new object[] { target });
                Check(pilots.All(ai => ai.PilotState == AiState.Idle),
                    "Other order indices retain PilotMode detection restrictions");
                // Mode 0 with combat stats arranged so tonnage and combat value point to different
                // pilots.
                ResetPilots(0);
                // Pilot 1 matches the enemy's tonnage but is given a combat value different from
                // the enemy's: 1000 when the enemy's is 0, else 0.
                pilots[1].GetComponent<Mw2MechCombat>().Tons = enemy.Tons; pilots[1].GetComponent<Mw2MechCombat>().PilotCombatValue = enemy.PilotCombatValue == 0 ? 1000 : 0;
                // Pilot 2 is 50 tons heavier and matches the enemy's combat value. Only pilot 2 is
                // expected to take the target.
                pilots[2].GetComponent<Mw2MechCombat>().Tons = enemy.Tons + 50; pilots[2].GetComponent<Mw2MechCombat>().PilotCombatValue = enemy.PilotCombatValue;
                method.Invoke(pilots[0], new object[] { target });
                Check(pilots[2].PilotState == AiState.Target && pilots[1].PilotState == AiState.Idle && pilots[0].PilotState == AiState.Idle,
                    "Detection assignment ranks load-time combat value rather than equal tonnage");
            }
            finally { Object.DestroyImmediate(host); }
        }
        /// <summary>
        /// Checks the private CollideUnits of one controller: the push-out and velocity after an
        /// overlap, no contact when the units are apart vertically, the exclusion flag, a contact
        /// already recorded by the other unit, and an other unit without a controller.
        /// </summary>
        private void CheckUnitSpheres()
        {
            var left = new GameObject("Sphere self fixture"); var right = new GameObject("Sphere other fixture");
            try
            {
                // Transforms are 5 apart on X. The motion below uses the same positions multiplied
                // by 100.
                left.transform.position = new Vector3(10005f, 10000f, 10000f);
                right.transform.position = new Vector3(10000f, 10000f, 10000f);
                var self = left.AddComponent<Mw2MechCombat>();
                self.IsPlayer = true; self.GamepieceIndex = 10000;
                var other = right.AddComponent<Mw2MechCombat>(); other.GamepieceIndex = 10001;
                var leftController = left.AddComponent<Mw2MechController>(); leftController.CollisionRadius = 5;
                var rightController = right.AddComponent<Mw2MechController>(); rightController.CollisionRadius = 5;
                // Expected X 1001000 puts the centres 1000 motion units apart, the two radii of 5
                // summed and scaled by the same 100. The expected VelX of 5 is half the saved
                // velocity of 10.
                var motion = new MechMotion(0, 0, 0) { X = 1000500f, Y = 1000000f, Z = 1000000f };
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var type = typeof(Mw2MechController);
                type.GetField("_motion", flags).SetValue(leftController, motion);
                type.GetField("_preCollisionVelocity", flags).SetValue(leftController, new Vector3(10, 0, 0));
                var method = type.GetMethod("CollideUnits", flags);
                bool first = (bool)method.Invoke(leftController, null);
                Check(first && Mathf.Abs(motion.X - 1001000f) < 0.1f && motion.VelX == 5 && motion.VelY == 0,
                    "Live-unit sphere response uses MGEO radius and saved relative speed without a root collider");
                // Raising Y by 1200 motion units, more than the 1000 contact distance, must leave
                // X unchanged and report no collision.
                motion.X = 1000500f; motion.Y = 1001200f;
                Check(!(bool)method.Invoke(leftController, null) && motion.X == 1000500f,
                    "Vertically separated units do not collide as horizontal boxes");
                motion.Y = 1000000f;
                // The flag is set on the other unit only, then cleared so later cases collide
                // again.
                other.UnitFlags |= 0x4000;
                Check(!(bool)method.Invoke(leftController, null),
                    "GP flag 0x4000 excludes other-unit sphere collision");
                other.UnitFlags &= ~0x4000;
                // Indices are swapped and the right controller is given a contact with the left
                // unit in this frame. The expected result keeps X at 1001000 and doubles VelX to
                // 10.
                self.GamepieceIndex = 10001; other.GamepieceIndex = 10000; motion.X = 1002000f;
                type.GetField("_contactUnit", flags).SetValue(rightController, self);
                type.GetField("_contactFrame", flags).SetValue(rightController, Time.frameCount);
                Check((bool)method.Invoke(leftController, null) && motion.X == 1001000f && motion.VelX == 10,
                    "Reciprocal contact retains the first position and doubles its response after the second native-style pass");
                // With the controller gone, the other unit's radius comes only from ModelRadius,
                // set to the same 5. The expected result matches the first case.
                UnityEngine.Object.DestroyImmediate(rightController);
                other.ModelRadius = 5f; self.GamepieceIndex = 10000; other.GamepieceIndex = 10001; motion.X = 1000500f;
                Check((bool)method.Invoke(leftController, null) && motion.X == 1001000f && motion.VelX == 5,
                    "Static GP unit without an animation/controller still collides using its MGEO radius");
            }
            finally { Object.DestroyImmediate(left); Object.DestroyImmediate(right); }
        }
        /// <summary>
        /// Checks PruneRadioForExit on an active message and four waiting voices, then that the
        /// exit latch refuses new speech and makes a second prune change nothing.
        /// </summary>
        private void CheckRadioExit()
        {
            var host = new GameObject("Radio exit integration fixture");
            try
            {
                // Mw2Audio.Instance is put back to whatever it held before, in case adding the
                // component replaced it.
                var previous = Mw2Audio.Instance; var audio = host.AddComponent<Mw2Audio>(); audio.enabled = false; Mw2Audio.Instance = previous;
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var type = typeof(Mw2Audio); var messageType = type.GetNestedType("RadioMessage", System.Reflection.BindingFlags.NonPublic);
                // Builds an instance of the private nested message type with only First and
                // Priority set.
                object Slot(int first, int priority) { var m = System.Activator.CreateInstance(messageType); messageType.GetField("First").SetValue(m, first); messageType.GetField("Priority").SetValue(m, priority); return m; }
                var voices = (System.Collections.IList)type.GetField("_voices", flags).GetValue(audio);
                // Active message First 1 at priority 79. Waiting voices First 2, 3 and 4 at
                // priorities 79, 79, 80, and First 0 at 100. Afterwards only voices 2 and 4 should
                // remain and the radio should no longer be active.
                type.GetField("_radioActive", flags).SetValue(audio, true); type.GetField("_activeMessage", flags).SetValue(audio, Slot(1, 79)); voices.Add(Slot(2, 79)); voices.Add(Slot(3, 79)); voices.Add(Slot(4, 80)); voices.Add(Slot(0, 100));
                audio.PruneRadioForExit();
                Check(voices.Count == 2 && (int)messageType.GetField("First").GetValue(voices[0]) == 2 && (int)messageType.GetField("First").GetValue(voices[1]) == 4 && !(bool)type.GetField("_radioActive", flags).GetValue(audio), "Radio exit removes low-priority active/waiting slots but preserves promoted head and priority 80");
                // QueuePair returning false means the speech was not queued after the exit.
                Check(!audio.QueuePair(new MW2.Formats.SoundTables.RadioPart { Sound = 1 }, null, -1), "Radio exit latch rejects subsequent queued speech");
                audio.PruneRadioForExit(); Check(voices.Count == 2, "Radio exit latch makes repeated pruning inert");
            }
            finally { Object.DestroyImmediate(host); }
        }
        /// <summary>
        /// Drives the director's private Update twice: first while order 1's condition does not
        /// hold, expecting it to stay Active without being current, then after order 0 succeeds,
        /// expecting order 1 to succeed with its start time kept.
        /// </summary>
        private void CheckConditionReevaluation()
        {
            var host = new GameObject("MTBL condition integration fixture");
            try
            {
                var director = host.AddComponent<Mw2MissionDirector>();
                director.enabled = false;
                var order = new TeamOrders { Team = 0, TimeLimit = -1 };
                order.Orders.Add(new MissionOrder { Mask = 1u << 9, AllConditions = false });
                // Order 1 has a time limit of 1 and a condition whose arguments name order 0.
                order.Orders.Add(new MissionOrder { Mask = 1u << 9, AllConditions = true, Mandatory = true, TimeLimit = 1, ConditionTypes = "S", ConditionA = new[] { 0 }, ConditionB = new[] { 0 } });
                director.Teams.Add(order);
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var states = (System.Collections.Generic.Dictionary<(int, int), Mw2MissionDirector.State>)typeof(Mw2MissionDirector).GetField("_states", flags).GetValue(director);
                var started = (System.Collections.Generic.Dictionary<(int, int), int>)typeof(Mw2MissionDirector).GetField("_started", flags).GetValue(director);
                // Order 1 is forced Active from second 0 while order 0 has no state yet.
                states[(0, 1)] = Mw2MissionDirector.State.Active; started[(0, 1)] = 0;
                // A clock of 2 is already past order 1's limit of 1 from a start of 0, so the
                // check also shows that no timeout fires while the condition fails.
                typeof(Mw2MissionDirector).GetField("_missionClock", flags).SetValue(director, 2f);
                var update = typeof(Mw2MissionDirector).GetMethod("Update", flags);
                update.Invoke(director, null);
                Check(director.StateOf(0, 1) == Mw2MissionDirector.State.Active && director.CurrentOrder(0) == -1 && started[(0, 1)] == 0,
                    "Active MTBL order pauses evaluation and AI selection when its dependency no longer holds");
                // Marking order 0 Succeeded satisfies the condition for the second update.
                states[(0, 0)] = Mw2MissionDirector.State.Succeeded;
                update.Invoke(director, null);
                Check(director.StateOf(0, 1) == Mw2MissionDirector.State.Succeeded && started[(0, 1)] == 0,
                    "MTBL condition recovery resumes evaluation with the original start second");
            }
            finally { Object.Destroy(host); }
        }
        /// <summary>
        /// Checks the private Critical routine on one section of item ids: sections holding only
        /// ids 9000 and 9500 lose one slot per call without unbounded retries. A mixed section
        /// loses exactly one item, and over 64 seeds both the weapon and the other slots are
        /// sometimes chosen.
        /// </summary>
        private void CheckStructuralCriticals()
        {
            var host = new GameObject("Structural critical integration fixture");
            // The global random state is saved here and restored in finally, because the loop
            // reseeds it.
            var saved = UnityEngine.Random.state;
            try
            {
                var combat = host.AddComponent<Mw2MechCombat>();
                combat.enabled = false;
                // Eight empty section lists; with the arguments used here the affected list is
                // SectionItems[1].
                combat.SectionItems = Enumerable.Range(0, 8).Select(_ => new System.Collections.Generic.List<int>()).ToArray();
                var critical = typeof(Mw2MechCombat).GetMethod("Critical", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // All-structural sections must terminate instead of recursively retrying.
                combat.SectionItems[1].AddRange(new[] { 9000, 9500 });
                // Two calls empty the two-slot section one item at a time.
                critical.Invoke(combat, new object[] { 2, 0, false, null });
                Check(combat.SectionItems[1].Count == 1, "Structural-only critical removes a slot without recursive overflow");
                critical.Invoke(combat, new object[] { 2, 0, false, null });
                Check(combat.SectionItems[1].Count == 0, "Single structural slot rerolls slot zero and is removed");
                bool structuralReroll = false, weaponReroll = false;
                // Each seed refills the section with the weapon id 100 and both other ids and
                // registers a matching unbroken weapon.
                for (int seed = 0; seed < 64; seed++)
                {
                    UnityEngine.Random.InitState(seed);
                    combat.SectionItems[1].AddRange(new[] { 100, 9000, 9500 });
                    var weapon = new Mw2MechCombat.MountedWeapon { Id = 100 };
                    combat.Weapons.Clear(); combat.Weapons.Add(weapon);
                    critical.Invoke(combat, new object[] { 2, 1, false, null });
                    // Exactly one item must go. The weapon must be broken exactly when id 100 was
                    // the item removed.
                    if (combat.SectionItems[1].Count != 2 || weapon.Broken == combat.SectionItems[1].Contains(100))
                        throw new System.Exception("Structural reroll did not remove exactly the selected native critical item");
                    // Records across seeds whether the weapon was ever broken and whether it was
                    // ever kept.
                    structuralReroll |= weapon.Broken; weaponReroll |= !weapon.Broken;
                    combat.SectionItems[1].Clear();
                }
                Check(structuralReroll && weaponReroll, "Structural reroll reaches both slot-zero weapons and structural slots over 64 seeds");
            }
            finally { UnityEngine.Random.state = saved; UnityEngine.Object.Destroy(host); }
        }
        /// <summary>
        /// Decodes two models from the game's MW2.PRJ archive and checks which ones yield collision
        /// triangles.
        /// </summary>
        private void CheckPointCollisionMeshes()
        {
            using var prj = new PrjArchive(Path.Combine(Plan.gameFolder, "MW2.PRJ"));
            // A 256-entry all-white palette, so colour plays no part in the mesh result.
            var white = Enumerable.Repeat(new Color32(255, 255, 255, 255), 256).ToArray();
            var point = PolyMeshBuilder.Build(PolyModel.Decode(prj.Read("POLY", "DUMMY"))[0], white);
            var cblok = PolyMeshBuilder.Build(PolyModel.Decode(prj.Read("POLY", "TL1CBLOK"))[0], white);
            try
            {
                // DUMMY builds to a single vertex with no collision triangles, while TL1CBLOK must
                // have some.
                Check(point.vertexCount == 1 && !PolyMeshBuilder.HasCollisionTriangles(point),
                    "Original DUMMY point keeps its render mesh without an invalid surface collider");
                Check(PolyMeshBuilder.HasCollisionTriangles(cblok),
                    "Original TL1CBLOK street retains triangle collision geometry");
            }
            finally { Object.Destroy(point); Object.Destroy(cblok); }
        }

    }
}
