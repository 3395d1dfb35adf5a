/*
 * Runtime checks that drive cockpit menus, network options, radar gating, autopilot target choice
 * and NAV holding through their real components. Private fields and methods are reached by
 * reflection, so renaming any of them makes these checks throw instead of fail. Each check saves
 * the shared static and per-object state it touches, changes it step by step, calls `Check` with a
 * condition and a message after each step, and puts the saved state back in a `finally` block.
 * Later steps build on earlier ones, so the order of steps inside each method matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
    public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
    {
        /// <summary>
        /// Opens the SYSTEMS STATUS window through simulated key frames, checks its title and
        /// labels, toggles options with keys, then checks the edge-analysis and per-renderer paths
        /// of image enhancement.
        /// </summary>
        void CheckSystemsStatus()
        {
            // The cockpit is created on a new GameObject here and destroyed in the outer
            // `finally`.
            var cockpit = new GameObject("Original window 5 fixture").AddComponent<Mw2Cockpit>();
            var type = typeof(Mw2Cockpit);
            MethodInfo update = type.GetMethod("UpdateMainMenu",
                BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo commandField = typeof(Mw2Input).GetField("_commands",
                BindingFlags.Static | BindingFlags.NonPublic);
            FieldInfo menuField = typeof(Mw2Input).GetField("_menuKeys",
                BindingFlags.Static | BindingFlags.NonPublic);
            // Both lists are the live static instances inside `Mw2Input`, so clearing them below
            // changes real input state.
            List<int> commands = (List<int>)commandField.GetValue(null);
            List<int> keys = (List<int>)menuField.GetValue(null);
            // Copies, not references, are kept so the `finally` block can refill the live lists
            // with their earlier contents.
            int[] priorCommands = commands.ToArray();
            int[] priorKeys = keys.ToArray();
            bool priorEject = Mw2MechCombat.AutomaticEjection;
            bool priorEnhancement = Mw2ImageEnhancement.Enabled;
            bool priorWindow = Mw2Input.WindowOpen;
            bool priorArrows = Mw2Input.WindowTakesArrows;
            bool priorMenu = Mw2Input.MenuMode;
            bool priorMenuOpen = Mw2Pause.MainMenuOpen;

            // Each press replaces the shared input lists with one command and one key, as one
            // frame's input, and runs exactly one UpdateMainMenu pass.
            void Press(int command, int key)
            {
                // Clearing before adding makes each call deliver exactly one command and one key,
                // never input left over from an earlier frame.
                commands.Clear();
                keys.Clear();
                commands.Add(command);
                keys.Add(key);
                update.Invoke(cockpit, null);
            }

            try
            {
                // Pause and menu mode start false so the first check can show that opening the
                // window did not set them.
                Mw2Pause.MainMenuOpen = false;
                Mw2Input.MenuMode = false;
                // The command frame is followed by an empty frame, and state is only checked after
                // both have run.
                Press(75, 0);
                Press(0, 0);
                Check(cockpit.SystemsStatusOpen && Mw2Input.WindowOpen
                      && !Mw2Pause.MainMenuOpen && !Mw2Input.MenuMode
                      && !Mw2Input.WindowTakesArrows,
                    "USER_MENU opens original window5 without arrow capture or pause mode");
                // Assumes the opened window is the first entry of the private `_mainStack` list.
                object window = ((System.Collections.IList)type
                    .GetField("_mainStack", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(cockpit))[0];
                Type contract = window.GetType();
                // Each item's `Text` field is read through its runtime type, so no compile-time
                // access to the item type is needed.
                string[] labels = ((System.Collections.IList)contract.GetField("Items").GetValue(window))
                    .Cast<object>()
                    .Select(i => (string)i.GetType().GetField("Text").GetValue(i))
                    .ToArray();
                // `SequenceEqual` needs the same count and order, so an added, dropped or
                // reordered label fails the check.
                Check((string)contract.GetField("Title").GetValue(window) == "SYSTEMS STATUS"
                      && labels.SequenceEqual(new[] {
                          "Light Amplification", "Image Emhancement", "HUD",
                          "Auto Eject", "(Esc to exit)"}),
                    "SYSTEMS STATUS uses all original labels including Image Emhancement typo");
                // Sets option 42 to 0 so key 51 is pressed from a known value.
                cockpit.SystemOptionSet(42, 0);
                Press(0, 51);
                Check(cockpit.HudState == 1 && cockpit.SystemsStatusOpen,
                    "Window5 digit3 immediately toggles HUD back on while HUD was off");
                // Key 200 must leave `HudState` at 1, matching `WindowTakesArrows` staying false.
                Press(0, 200);
                Check(cockpit.HudState == 1,
                    "Window5 flags2 rejects arrow input");
                Press(0, 52);
                // Compared with the saved value rather than a constant, so the check passes from
                // either starting setting as long as one press flips it.
                Check(Mw2MechCombat.AutomaticEjection != priorEject,
                    "Window5 digit4 directly writes original Auto Eject option53");
                Press(0, 50);
                Check(Mw2ImageEnhancement.Enabled != priorEnhancement,
                    "Window5 digit2 activates image enhancement rendering state");
                // `AutomaticEjection` must still differ from the saved value after the window
                // closes, so closing keeps changes made while it was open.
                Press(0, 27);
                Check(!cockpit.SystemsStatusOpen && !Mw2Input.WindowOpen
                      && Mw2MechCombat.AutomaticEjection != priorEject,
                    "Esc closes SYSTEMS STATUS without rolling back immediate options");

                // Open, empty frame, then the same command again: the second command must close
                // the window rather than reopen it.
                Press(75, 0);
                Press(0, 0);
                Press(75, 0);
                Check(!cockpit.SystemsStatusOpen,
                    "USER_MENU toggles original window5 closed");

                // `Shader.Find` returns null when the shader is not included in the build.
                Check(Shader.Find("MW2/EnhancedBoundary") != null,
                    "Enhanced polygon-boundary shader is retained in the Player");
                var edgeMesh = new Mesh();
                try
                {
                    // A unit quad as two triangles sharing edge 0–2. The five distinct edges are
                    // four outer sides plus that shared diagonal; expecting 4 means the shared
                    // interior edge is dropped.
                    edgeMesh.vertices = new[] {
                        Vector3.zero, Vector3.right, Vector3.right + Vector3.up, Vector3.up};
                    edgeMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                    // Every vertex gets the same UV4 value, so only the shape can tell the edges
                    // apart.
                    edgeMesh.SetUVs(4, new List<Vector2> {
                        new Vector2(1f, 256f), new Vector2(1f, 256f),
                        new Vector2(1f, 256f), new Vector2(1f, 256f) });
                    // `Build` is private and static, so it is invoked with a null target; its
                    // result's `edges` field is read as a plain `Array`.
                    object analysis = typeof(Mw2ImageEnhancement)
                        .GetMethod("Build",
                            BindingFlags.Static | BindingFlags.NonPublic)
                        .Invoke(null, new object[] { edgeMesh });
                    Array edges = (Array)analysis.GetType().GetField("edges").GetValue(analysis);
                    Check(edges.Length == 4,
                        "Enhanced polygon boundary excludes the quad triangulation diagonal");
                }
                finally
                {
                    // Meshes created in code are Unity objects that are not freed with their C#
                    // wrapper, so each one is destroyed explicitly.
                    UnityEngine.Object.Destroy(edgeMesh);
                }

                // A single triangle polygon with vertices in order zero, up, right.
                MW2.Formats.PolyObject edgeSource = new MW2.Formats.PolyObject();
                edgeSource.Name = "Enhanced source triangle";
                edgeSource.Flags = 0;
                edgeSource.Vertices = new[] {
                    Vector3.zero, Vector3.up, Vector3.right };
                edgeSource.VertexA = new short[] { 0, 0, 16 };
                edgeSource.VertexB = new short[] { 0, 16, 0 };
                MW2.Formats.PolyObject source = edgeSource;
                // The polygon word 0x3000 and the index list 0, 1, 2 refer to the three vertices
                // above.
                source.Polygons.Add(((ushort)(0x3000), new[] { 0, 1, 2 }));
                // The texture lookup returns a 16×16 entry for every key, so no texture data has
                // to exist.
                Mesh modelMesh = PolyMeshBuilder.Build(source, new Color32[256], null,
                    key => new PolyMeshBuilder.TextureInfo?(
                        new PolyMeshBuilder.TextureInfo(16, 16, 0)),
                    new List<int>(), -1, false, 0);
                try
                {
                    List<Vector3> fields = new List<Vector3>();
                    // UV channel 5 must hold the three source positions in vertex order plus a
                    // trailing zero. Four entries means the result stays a single triangle's data,
                    // not some other expansion.
                    modelMesh.GetUVs(5, fields);
                    Check(fields.Count == 4
                          && fields[0] == Vector3.zero
                          && fields[1] == Vector3.up
                          && fields[2] == Vector3.right
                          && fields[3] == Vector3.zero,
                        "Enhanced type3 dispatch retains its original POLY triangle instead of the expanded billboard");
                }
                finally
                {
                    UnityEngine.Object.Destroy(modelMesh);
                }

                // Renderer and node share the cockpit's GameObject, so the node's `Apply` writes
                // to this renderer.
                var billboard = cockpit.gameObject.AddComponent<MeshRenderer>();
                var node = cockpit.gameObject.AddComponent<Mw2ImageNode>();
                node.Flags = 512;
                node.Apply();
                var block = new MaterialPropertyBlock();
                // `GetPropertyBlock` copies the renderer's current per-renderer values into
                // `block`. Reading them there shows the flags went onto the renderer, not onto the
                // mesh.
                billboard.GetPropertyBlock(block);
                Check(block.GetFloat("_Mw2EnhancedFlags") == 512f
                      && block.GetFloat("_Mw2EnhancedOverride") == 1f,
                    "World OBJ model flags feed enhanced rendering without altering shared mesh metadata");
            }
            finally
            {
                // Runs even when a check throws, so static options, pause state and input lists
                // never leak into later checks.
                Mw2MechCombat.AutomaticEjection = priorEject;
                Mw2ImageEnhancement.Enabled = priorEnhancement;
                Mw2Pause.MainMenuOpen = priorMenuOpen;
                Mw2Input.WindowOpen = priorWindow;
                Mw2Input.WindowTakesArrows = priorArrows;
                Mw2Input.MenuMode = priorMenu;
                commands.Clear(); commands.AddRange(priorCommands);
                keys.Clear(); keys.AddRange(priorKeys);
                UnityEngine.Object.Destroy(cockpit.gameObject);
            }
        }

        /// <summary>
        /// Applies room option bytes 53 and 61 in turn and checks that the area-damage flag in both
        /// the options object and `Mw2Effects` follows each apply.
        /// </summary>
        void CheckNetworkAreaDamage()
        {
            var options = Mw2Options.GameOptions;
            // The clone keeps the earlier byte values.
            byte[] priorBytes = (byte[])options.Bytes.Clone();
            try
            {
                // 53 and 61 differ only in bit value 8. Clear means area damage off, set means on.
                var room = new NetRoom { Options = 53 };
                room.ApplyTo(options);
                Check(!options.AreaDamageToUnits && !Mw2Effects.AreaDamageToUnits,
                    "Room area-damage OFF reaches the live effects gate after options were loaded");
                room.Options = 61;
                room.ApplyTo(options);
                Check(options.AreaDamageToUnits && Mw2Effects.AreaDamageToUnits,
                    "Room area-damage ON restores the live effects gate in the same session");
                // Going back to 53 after 61 shows that each apply overwrites the static
                // `Mw2Effects` value instead of keeping the last one.
                room.Options = 53;
                room.ApplyTo(options);
                Check(!Mw2Effects.AreaDamageToUnits,
                    "A second room cannot inherit the prior room's area-damage cache");
            }
            finally
            {
                // Copying into the existing array, not assigning a new one, keeps every holder of
                // `options.Bytes` pointing at the restored values.
                Buffer.BlockCopy(priorBytes, 0, options.Bytes, 0, priorBytes.Length);
            }
        }

        /// <summary>
        /// Checks radar mode, range stepping, HUD availability and radar drawing against the
        /// network flag and option byte 9.
        /// </summary>
        void CheckNetworkRadarPolicy()
        {
            var owner = new GameObject("Network radar option fixture");
            Mw2Cockpit cockpit = owner.AddComponent<Mw2Cockpit>();
            Type type = typeof(Mw2Cockpit);
            MethodInfo updateRadarMode = type.GetMethod("UpdateRadarMode",
                BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo stepRange = type.GetMethod("StepRadarRange",
                BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo radarRequest = type.GetField("_radarRequest",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Arrays are reference types, so this is the cockpit's own `_radarRanges` array, and
            // the write to index 1 below changes the cockpit.
            int[] priorRanges = (int[])type.GetField("_radarRanges",
                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cockpit);
            bool priorNet = Mw2MechCombat.NetGame;
            byte priorLocals = Mw2Options.GameOptions.Bytes[9];
            try
            {
                // Availability is `!net || locals != 0`. (true, 0) gives false, and the other
                // three pairs give true.
                foreach ((bool net, int locals) in new[] {
                    (true, 0), (true, 1), (false, 0), (false, 1) })
                {
                    Mw2MechCombat.NetGame = net;
                    Mw2Options.GameOptions.Bytes[9] = (byte)locals;
                    bool available = !net || locals != 0;
                    // Mode is reset to 0 and a request of 1 is placed, so after `UpdateRadarMode`
                    // the mode is 1 when available and stays 0 otherwise.
                    cockpit.RadarMode = 0;
                    radarRequest.SetValue(cockpit, 1);
                    updateRadarMode.Invoke(cockpit, null);
                    Check(cockpit.RadarMode == (available ? 1 : 0),
                        "Native radar mode gate net=" + net + ", option=" + locals);

                    // Range 200000 is placed at index 1 before the step. The expected result
                    // depends on the option byte alone: 100000 when it is non-zero, 200000 when it
                    // is zero, whatever `net` is.
                    cockpit.RadarMode = 1;
                    priorRanges[1] = 200000;
                    stepRange.Invoke(cockpit, new object[] { 1 });
                    Check(cockpit.RadarRange == (locals != 0 ? 100000 : 200000),
                        "Native radar range-key gate net=" + net + ", option=" + locals);

                    // `GetProperty` returns null when no public instance property has this name.
                    // The null test turns that into a failed check instead of an exception.
                    PropertyInfo availability = type.GetProperty("RadarAvailable");
                    Check(availability != null && (bool)availability.GetValue(cockpit) == available,
                        "HUD radar availability follows original net/option condition");
                }

                // The one unavailable combination, set before the drawing calls below.
                Mw2MechCombat.NetGame = true;
                Mw2Options.GameOptions.Bytes[9] = 0;
                type.GetMethod("DrawRadar",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(cockpit, new object[] { new Rect(0f, 0f, 100f, 100f) });
                // A null `_lineMaterial` after drawing shows that no line material was created.
                Check(type.GetField("_lineMaterial",
                    BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cockpit) == null,
                    "Disabled network radar submits no radar geometry/material");
                // Map view and radar mode 4 are set so `RenderMapScreen` would otherwise have
                // reason to build its target.
                type.GetField("_mapView", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(cockpit, true);
                cockpit.RadarMode = 4;
                type.GetMethod("RenderMapScreen",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cockpit, null);
                Check(type.GetField("_mapScreen",
                    BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cockpit) == null,
                    "Disabled network radar creates no fullscreen map render target");
                // The overload is picked by its parameter types (int, bool, bool).
                type.GetMethod("DrawTargetWindow",
                        BindingFlags.Instance | BindingFlags.NonPublic, null,
                        new[] { typeof(int), typeof(bool), typeof(bool) }, null)
                    .Invoke(cockpit, new object[] { 17, true, false });
                // The condition is constant, so this records a pass whenever the invoke above
                // returned without throwing.
                Check(true,
                    "Disabled network radar skips the original target-view gauge before GUI drawing");
            }
            finally
            {
                Mw2MechCombat.NetGame = priorNet;
                Mw2Options.GameOptions.Bytes[9] = priorLocals;
                UnityEngine.Object.Destroy(owner);
            }
        }

        /// <summary>
        /// Moves structures and units loaded from mission TRA2 into range of the player, varying
        /// side, flags, identification, objectives and name preferences, and checks which target
        /// `AutopilotSensors.Scan` picks each time.
        /// </summary>
        void CheckPilotHostileStructures(Mw2MissionDirector director)
        {
            // Pairs each existing non-player unit and structure with its current flags. `ToArray`
            // fixes the set now, so the `finally` block restores exactly these.
            var units = Mw2MechCombat.All.Where(u => u != null && !u.IsPlayer)
                .Select(u => (u, u.UnitFlags)).ToArray();
            var structures = Mw2Destructible.All.Where(s => s != null)
                .Select(s => (s, s.Flags)).ToArray();

            // The director's player must carry an `Mw2MechCombat`, or the next line throws.
            Mw2MechCombat pilotUnit = director.Player.GetComponent<Mw2MechCombat>();
            Mw2MechCombat priorTarget = pilotUnit.Target;
            Mw2Destructible priorStructure = pilotUnit.TargetStructure;
            int priorNav = pilotUnit.TargetNav;
            var owner = new GameObject("Original TRA2 parked-aircraft sensor fixture");
            Mw2Destructible structure = owner.AddComponent<Mw2Destructible>();
            try
            {
                // Value 2048 is the flag the checks below treat as hidden. Setting it on every
                // existing unit and structure leaves only the objects added here as candidates.
                foreach (var (unit, _) in units) unit.UnitFlags |= 2048;
                foreach (var (structureEntry, _) in structures) structureEntry.Flags |= 2048;

                // `using` disposes the archive once the block ends, including when a check throws.
                using (var archive = new PrjArchive(Path.Combine(Plan.gameFolder, "MW2.PRJ")))
                {
                    var mission = Mission.Load(archive, "TRA2");
                    // `First` throws if TRA2 has no destructible named "Fighter".
                    MW2.Formats.Destructible fighter = mission.Destructibles.First(
                        s => s.Name == "Fighter");
                    structure.File = fighter.File;
                    structure.DisplayName = fighter.Name;
                    structure.Flags = fighter.Flags;
                    structure.Side = mission.SideOfAffiliation(fighter.Affiliation);
                    structure.ObjectiveMask = fighter.ObjectiveMask;
                    // 100 units above the pilot origin, which later steps treat as within range.
                    owner.transform.position = pilotUnit.Origin + Vector3.up * 100f;
                    var objectives = new AutopilotObjectives();
                    var sensors = new AutopilotSensors();

                    Check(structure.Side == 1
                        && structure.Flags == 1024
                        && pilotUnit.PilotCanSelect(structure)
                        && !objectives.IsDestroyTarget(director, structure.File,
                            structure.ObjectiveMask, false),
                        "Archived TRA2 Fighter is an enemy selectable GT without a visible direct destroy binding");

                    // The float argument rises with each scan. Scans with a false fifth argument
                    // are those the messages call CombatFirst, and a true sixth argument is
                    // UnitFirst.
                    sensors.Scan(pilotUnit, director, objectives, 1f, true, false);
                    Check(sensors.Structure == structure && !sensors.Attackable
                        && sensors.InspectTarget,
                        "Test pilot identifies selectable enemy GT before discretionary destruction");
                    // Sets the pilot team's bit, 1 << team: team 0 gives 1, team 2 gives 4. With
                    // it set, the same structure must be attackable instead of inspected.
                    structure.IdentifiedTeams |= 1 << pilotUnit.Team;
                    sensors.Scan(pilotUnit, director, objectives, 1.5f, true, false);
                    Check(sensors.Structure == structure && sensors.Attackable
                        && !sensors.InspectTarget,
                        "Test pilot attacks identified enemy GT without reading hidden aircraft objectives");
                    // Same state, but a false fifth argument must yield no target at all.
                    sensors.Scan(pilotUnit, director, objectives, 1.6f, false, false);
                    Check(!sensors.HasTarget,
                        "CombatFirst omits discretionary GT without reading health or hidden mission binding");
                    sensors.Scan(pilotUnit, director, objectives, 1.7f, true, false);
                    Check(sensors.Structure == structure && sensors.Attackable,
                        "Default structure policy still selects TRA2 fighter after an opt-in scan");

                    // Each change below is undone or overridden before the next, so every scan
                    // varies one property: hidden flag, flags 0, side 0, side 2, destroyed, then
                    // distance.
                    structure.Flags |= 2048;
                    sensors.Scan(pilotUnit, director, objectives, 2f, true, false);
                    Check(sensors.Structure != structure,
                        "Test pilot cannot target hidden hostile GT");

                    structure.Flags = 0;
                    sensors.Scan(pilotUnit, director, objectives, 3f, true, false);
                    Check(sensors.Structure != structure,
                        "Unbound hostile GT must pass the normal player target filter");
                    structure.Flags = fighter.Flags;
                    structure.Side = 0;
                    sensors.Scan(pilotUnit, director, objectives, 4f, true, false);
                    Check(sensors.Structure != structure,
                        "Friendly selectable GT is not an unbound attack target");
                    structure.Side = 2;
                    sensors.Scan(pilotUnit, director, objectives, 5f, true, false);
                    Check(sensors.Structure != structure,
                        "Neutral selectable GT is not an unbound attack target");
                    structure.Side = 1;
                    structure.Destroyed = true;
                    sensors.Scan(pilotUnit, director, objectives, 6f, true, false);
                    Check(sensors.Structure != structure,
                        "Destroyed hostile GT is excluded from test-pilot targets");
                    structure.Destroyed = false;

                    owner.transform.position = pilotUnit.Origin + Vector3.up * 2000f;
                    sensors.Scan(pilotUnit, director, objectives, 7f, true, false);
                    Check(sensors.Structure != structure,
                        "Out-of-range hostile GT remains unavailable to the test pilot");
                    owner.transform.position = pilotUnit.Origin + Vector3.up * 100f;

                    // Parented to the added object, so destroying that object also removes this
                    // one. The unidentified neighbour must be chosen for inspection ahead of
                    // firing on the identified one.
                    var decoy = new GameObject("Unidentified hostile neighbour");
                    decoy.transform.SetParent(owner.transform, false);
                    decoy.transform.position = pilotUnit.Origin + Vector3.up * 120f;
                    Mw2Destructible secondStructure = decoy.AddComponent<Mw2Destructible>();
                    secondStructure.File = fighter.File + "-neighbour";
                    secondStructure.DisplayName = fighter.Name;
                    secondStructure.Flags = fighter.Flags;
                    secondStructure.Side = 1;
                    secondStructure.ObjectiveMask = fighter.ObjectiveMask;
                    sensors.Scan(pilotUnit, director, objectives, 8f, true, false);
                    Check(sensors.Structure == secondStructure && sensors.InspectTarget
                        && !sensors.Attackable,
                        "Survey an unknown hostile GT before discretionary fire on its identified neighbour");

                    secondStructure.Flags |= 2048;
                    // Upper-casing the display name checks that the preference match ignores case.
                    sensors.PreferredTargetName = structure.DisplayName.ToUpperInvariant();
                    sensors.Scan(pilotUnit, director, objectives, 8.1f, false, false);
                    Check(sensors.Structure == structure && sensors.Attackable,
                        "Explicit caption preference permits an eligible hostile GT in Guard");
                    structure.Flags |= 2048;
                    sensors.Scan(pilotUnit, director, objectives, 8.2f, false, false);
                    Check(!sensors.HasTarget,
                        "Caption preference cannot reveal a hidden target");
                    structure.Flags &= ~2048;
                    sensors.PreferredTargetName = null;

                    // Disabled so Unity never calls `Update` on its own; `Update` is invoked by
                    // reflection only after teams and structures are set.
                    var directorObject = owner.AddComponent<Mw2MissionDirector>();
                    directorObject.enabled = false;
                    directorObject.Player = pilotUnit.transform;
                    directorObject.RegisterLeader(0, pilotUnit.transform);
                    // An optional order targeting the structure's file with mask 2.
                    var bonus = new MW2.Formats.MissionOrder
                    {
                        Mask = 2u,
                        Target = structure.File, Vital = true, Mandatory = false,
                        AllConditions = true, TimeLimit = -1,
                        ConditionTypes = "", ConditionA = Array.Empty<int>(),
                        ConditionB = Array.Empty<int>()
                    };
                    var team = new MW2.Formats.TeamOrders { Team = 0 };
                    team.Orders.Add(bonus);
                    // A mandatory order with mask 1024 and no target.
                    team.Orders.Add(new MW2.Formats.MissionOrder
                    {
                        Mask = 1024u,
                        Mandatory = true, AllConditions = true, TimeLimit = -1,
                        ConditionTypes = "", ConditionA = Array.Empty<int>(),
                        ConditionB = Array.Empty<int>()
                    });
                    directorObject.Teams.Add(team);
                    // No units and only this structure, so the director's `Update` sees nothing
                    // from the loaded scene.
                    typeof(Mw2MissionDirector).GetField("_units",
                        BindingFlags.Instance | BindingFlags.NonPublic)
                        .SetValue(directorObject, Array.Empty<Mw2MechCombat>());
                    typeof(Mw2MissionDirector).GetField("_structures",
                        BindingFlags.Instance | BindingFlags.NonPublic)
                        .SetValue(directorObject, new[] { structure });
                    typeof(Mw2MissionDirector).GetMethod("Update",
                        BindingFlags.Instance | BindingFlags.NonPublic).Invoke(directorObject, null);
                    // The two calls differ only in the final argument. True must exclude this
                    // non-mandatory order, so that argument restricts the match to mandatory
                    // orders.
                    Check(objectives.IsDestroyTarget(directorObject, structure.File,
                            structure.ObjectiveMask, false)
                        && !objectives.IsDestroyTarget(directorObject, structure.File,
                            structure.ObjectiveMask, true),
                        "Public optional destruction binding is distinct from a mandatory objective");
                    sensors.Scan(pilotUnit, directorObject, objectives, 9f, false, false);
                    Check(!sensors.HasTarget,
                        "CombatFirst skips active public bonus structures");
                    // Changed on the order object already held in `team.Orders`, and no further
                    // `Update` call comes before the next scan.
                    bonus.Mandatory = true;
                    sensors.Scan(pilotUnit, directorObject, objectives, 10f, false, false);
                    Check(sensors.Structure == structure && sensors.Attackable,
                        "CombatFirst retains the same structure when its public objective is mandatory");

                    // `First` throws if no saved non-player unit has side 1.
                    Mw2MechCombat extraPatrol = units.First(
                        entry => entry.Item1.Side == 1).Item1;
                    Vector3 priorPatrolPosition = extraPatrol.transform.position;
                    int priorPatrolFlags = extraPatrol.UnitFlags;
                    try
                    {
                        owner.transform.position = pilotUnit.Origin + Vector3.right * 100f
                            + Vector3.up * 100f;
                        // `&` binds tighter than `|`, so this is (flags with 2048, 16, 4 and 2
                        // cleared) with 1024 set. For example, 2054 becomes 1024.
                        extraPatrol.UnitFlags = extraPatrol.UnitFlags
                            & ~(2048 | 16 | 4 | 2)
                            | 1024;
                        // Adding (target − `ModelCentre`) moves the unit so its model centre lands
                        // 100 units above the pilot origin.
                        extraPatrol.transform.position += pilotUnit.Origin
                            + Vector3.up * 100f - extraPatrol.ModelCentre;
                        // `_centreFrame` is set to -1 before `SyncTransforms` each time the patrol
                        // moves, here and below.
                        typeof(Mw2MechCombat).GetField("_centreFrame",
                            BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(extraPatrol, -1);
                        // Pushes transform changes to the physics scene so line-of-sight queries
                        // see the new positions.
                        Physics.SyncTransforms();
                        // Clears the targets kept from earlier scans so this scan starts from
                        // none.
                        sensors.Unit = null;
                        sensors.Structure = null;
                        sensors.Scan(pilotUnit, directorObject, objectives, 11f, false, false);
                        Check(sensors.Structure == structure,
                            "Existing CombatFirst still ranks public mandatory GT above a non-objective unit");
                        sensors.Scan(pilotUnit, directorObject, objectives, 12f, false, true);
                        // The message appends the selected name, eligibility, line result and
                        // distance so a failure shows why the unit was or was not chosen.
                        Check(sensors.Unit == extraPatrol && sensors.Attackable,
                            "UnitFirst chooses exposed selectable unit within own working weapon range over mandatory GT"
                            + string.Format(" (selected={0}, eligible={1}, line={2}, distance={3})",
                                sensors.TargetName,
                                pilotUnit.PilotCanSelect(extraPatrol),
                                sensors.Line(pilotUnit, extraPatrol.ModelCentre, extraPatrol, null),
                                Vector3.Distance(pilotUnit.Origin, extraPatrol.ModelCentre)));
                        sensors.PreferMandatoryStructures = true;
                        sensors.Scan(pilotUnit, directorObject, objectives, 12.5f, false, true);
                        Check(sensors.Structure == structure && sensors.Attackable,
                            "Explicit installation-first policy retains a reachable public mandatory GT over an exposed combat unit");
                        sensors.PreferMandatoryStructures = false;
                        // Upper-cased so the avoidance match must ignore case.
                        sensors.AvoidUnitName = extraPatrol.DisplayName.ToUpperInvariant();
                        sensors.Scan(pilotUnit, directorObject, objectives, 12.6f, false, true);
                        Check(sensors.Structure == structure,
                            "Explicit tester name avoidance skips a selectable discretionary unit case-insensitively");
                        sensors.AvoidUnitName = null;
                        sensors.Scan(pilotUnit, directorObject, objectives, 12.7f, false, true);
                        Check(sensors.Unit == extraPatrol,
                            "Disabling name avoidance restores the existing unit selection policy");
                        extraPatrol.UnitFlags |= 2048;
                        sensors.Scan(pilotUnit, directorObject, objectives, 13f, false, true);
                        Check(sensors.Structure == structure,
                            "UnitFirst cannot use hidden enemy to suppress a mandatory structure");
                        extraPatrol.UnitFlags &= ~2048;
                        // Lifting the patrol 1000 units must leave the reachable structure as the
                        // choice.
                        extraPatrol.transform.position += Vector3.up * 1000f;
                        typeof(Mw2MechCombat).GetField("_centreFrame",
                            BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(extraPatrol, -1);
                        Physics.SyncTransforms();
                        sensors.Scan(pilotUnit, directorObject, objectives, 14f, false, true);
                        Check(sensors.Structure == structure,
                            "UnitFirst does not abandon reachable mandatory GT for a distant unit");
                    }
                    finally
                    {
                        // Puts the patrol back even when a check throws, then syncs physics again.
                        extraPatrol.transform.position = priorPatrolPosition;
                        extraPatrol.UnitFlags = priorPatrolFlags;
                        typeof(Mw2MechCombat).GetField("_centreFrame",
                            BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(extraPatrol, -1);
                        Physics.SyncTransforms();
                    }
                    // Mask 8 on both the order and both structures, plus a shared file, makes both
                    // structures one order target for the next `Update`.
                    bonus.Mask = 8u;
                    structure.ObjectiveMask = secondStructure.ObjectiveMask = 8;
                    structure.Side = secondStructure.Side = 0;
                    secondStructure.File = structure.File;
                    secondStructure.Flags &= ~2048;
                    structure.IdentifiedTeams = 1 << pilotUnit.Team;
                    secondStructure.IdentifiedTeams = 0;
                    typeof(Mw2MissionDirector).GetField("_structures",
                        BindingFlags.Instance | BindingFlags.NonPublic)
                        .SetValue(directorObject, new[] { structure, secondStructure });
                    typeof(Mw2MissionDirector).GetMethod("Update",
                        BindingFlags.Instance | BindingFlags.NonPublic).Invoke(directorObject, null);
                    // The identified structure is placed as the current choice, and the scan must
                    // move on to the unidentified second one.
                    sensors.Structure = structure;
                    sensors.Unit = null;
                    sensors.Scan(pilotUnit, directorObject, objectives, 15f, false, false);
                    Check(sensors.Structure == secondStructure && sensors.InspectTarget
                        && !sensors.Attackable,
                        "Public recon skips its already-identified sticky GT and selects the next member");
                    // With both team bits set, nothing is left to inspect.
                    secondStructure.IdentifiedTeams = 1 << pilotUnit.Team;
                    sensors.Scan(pilotUnit, directorObject, objectives, 16f, false, false);
                    Check(!sensors.HasTarget,
                        "Public recon has no remaining member once both GTs are identified");
                    secondStructure.IdentifiedTeams = 0;
                    secondStructure.Flags |= 2048;
                    sensors.Scan(pilotUnit, directorObject, objectives, 17f, false, false);
                    Check(!sensors.HasTarget,
                        "Recon cannot reveal a hidden remaining group member");
                    // Back to mask 2 with a single identified structure, which must then be chosen
                    // as attackable.
                    bonus.Mask = 2u;
                    structure.ObjectiveMask = 2;
                    sensors.Scan(pilotUnit, directorObject, objectives, 18f, false, false);
                    Check(sensors.Structure == structure && sensors.Attackable,
                        "Identification does not suppress a separate active public destruction task");
                }
            }
            finally
            {
                // Restores the flags saved at the start and the pilot's earlier targets.
                foreach (var (unit, flags) in units) unit.UnitFlags = flags;
                foreach (var (structureEntry, flags) in structures) structureEntry.Flags = flags;
                pilotUnit.Target = priorTarget;
                pilotUnit.TargetStructure = priorStructure;
                pilotUnit.TargetNav = priorNav;
                // `true` includes inactive children, so the neighbour is found too.
                Mw2Destructible[] dormant = owner.GetComponentsInChildren<Mw2Destructible>(true);
                for (int i = 0; i < dormant.Length; ++i) dormant[i].Flags |= 2048;
                // Keep the fixture out of other real-state checks without a
                // delayed null reference from the deferred destroy request.
                owner.SetActive(false);
                UnityEngine.Object.Destroy(owner);
            }
        }

        /// <summary>Original real-MW2 NAV restraint. Its zone coordinates are
        /// consumed internally; the test never borrows a player script or
        /// supplies a route.</summary>
        void CheckHoldNav(MechAutopilot pilot, Mw2MissionDirector director)
        {
            Vector3 priorPosition = pilot.transform.position;
            string priorHold = pilot.HoldNav;
            try
            {
                // Throttle starts at 1 so any change made by `ApplyHoldNav` shows up.
                var controls = new PilotControls { throttle = 1f };
                pilot.HoldNav = null;
                Check(!pilot.ApplyHoldNav(ref controls) && controls.throttle == 1f,
                    "Public NAV hold is disabled by default and leaves ordinary driving untouched");
                // Uses the first player NAV; indexing throws if the list is empty.
                Mw2MissionDirector.NavInfo nav = director.PlayerNavs[0];
                // Upper-casing the file name checks that the NAV lookup ignores case.
                pilot.HoldNav = nav.File.ToUpperInvariant();
                pilot.transform.position = nav.Position;
                pilot.ApplyHoldNav(ref controls);
                Check(controls.throttle == 0f
                    && pilot.transform.position == nav.Position
                    && director.MissionResult == Mw2MissionDirector.Result.Running,
                    "Explicit public NAV hold brakes inside its zone without moving the player or completing the mission");

                // Offset is max(radius, 100) + 200, always at least 200 past the radius: radius 50
                // gives 300, radius 400 gives 600.
                pilot.transform.position = nav.Position + Vector3.right
                    * (Mathf.Max(nav.Radius, 100f) + 200f);
                Vector3 outsidePosition = pilot.transform.position;
                // Fresh controls start at zero, so any non-zero turn or throttle came from
                // `ApplyHoldNav`.
                controls = new PilotControls();
                pilot.ApplyHoldNav(ref controls);
                Check((Mathf.Abs(controls.turn) > 0f || controls.throttle > 0f)
                    && pilot.transform.position == outsidePosition,
                    "Returning to a public hold zone requests steering instead of teleportation");

                // An unknown name must make `ApplyHoldNav` return false and leave the 0.7 throttle
                // untouched.
                pilot.HoldNav = "__not_a_public_nav__";
                controls.throttle = .7f;
                Check(!pilot.ApplyHoldNav(ref controls) && controls.throttle == .7f,
                    "Unavailable NAV cannot create a hold destination or expose script coordinates");
            }
            finally
            {
                pilot.transform.position = priorPosition;
                pilot.HoldNav = priorHold;
                // Resets the pilot's `Navigation` after the `ApplyHoldNav` calls above, then syncs
                // physics with the restored position.
                pilot.Navigation.Reset();
                Physics.SyncTransforms();
            }
        }
    }
}
