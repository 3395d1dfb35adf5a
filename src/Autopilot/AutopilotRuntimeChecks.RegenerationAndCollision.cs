/*
 * Runtime self-checks that build throwaway fixtures, drive game components through their real
 * entry points, and record each result through Check or by throwing an exception that names the
 * failing case. Private members such as BlowOffSection, UpdateParts, _motion and Apply are reached
 * by reflection, so renaming them breaks these checks at run time rather than at compile time. The
 * regeneration checks snapshot a mech with NetRemember, damage or alter it, then call
 * NetRegenerate and compare against the snapshot. The other checks replay tables of cases through
 * ground height queries, path-driven box placement and FirstHit casts. Every method destroys its
 * fixture in a finally block, so a failed check leaves no objects in the scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
    public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
    {
        /// <summary>
        /// Clones a live non-player mech that has a hit map so the real model hierarchy is
        /// exercised without changing a unit in play; First throws if no such mech exists.
        /// </summary>
        void CheckNetworkRegeneration(Mw2MissionDirector scene)
        {
            Mw2MechCombat source = Mw2MechCombat.All.First(u =>
                u != null && !u.IsPlayer && u.GetComponent<Mw2HitMap>() != null);
            GameObject root = Instantiate(source.gameObject);
            Transform[] nodes = null;
            // The global random state is saved and restored in finally, so any random draws made
            // by the damage and detach calls do not shift the sequence seen by later checks.
            UnityEngine.Random.State random = UnityEngine.Random.state;
            try
            {
                root.name = "Real model network regeneration fixture";
                root.transform.position = new Vector3(250000f, 1000f, 250000f);
                // Every behaviour on the clone is switched off so its own Update logic cannot
                // change the hierarchy while the check calls methods directly.
                foreach (Behaviour b in root.GetComponents<Behaviour>()) b.enabled = false;
                Mw2MechCombat c = root.GetComponent<Mw2MechCombat>();
                Mw2HitMap map = root.GetComponent<Mw2HitMap>();
                Mw2LodGroup lods = root.GetComponent<Mw2LodGroup>();
                // Includes inactive children (true) but leaves out the root. The parents and local
                // poses are captured before NetRemember, so they form a reference that does not
                // depend on the snapshot under test. The array keeps each node reference even
                // after a node is detached, so index i always pairs a node with its recorded
                // values.
                nodes = root.GetComponentsInChildren<Transform>(true)
                    .Where(t => t != root.transform).ToArray();
                Transform[] parents = nodes.Select(t => t.parent).ToArray();
                Vector3[] positions = nodes.Select(t => t.localPosition).ToArray();
                Quaternion[] rotations = nodes.Select(t => t.localRotation).ToArray();
                // NetRemember must run before any damage, because NetRegenerate restores whatever
                // state was recorded here.
                c.NetRemember();
                MethodInfo blow = typeof(Mw2MechCombat).GetMethod("BlowOffSection",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                map.RaiseDamage(12, 4);
                blow.Invoke(c, new object[] { (int)Mw2MechCombat.Section.LeftArm });
                // Detachment is detected as some node leaving the root's hierarchy. Without it,
                // the restore checks below would pass even if nothing had been restored.
                Check(nodes.Any(t => !t.IsChildOf(root.transform)),
                    "Real arm detaches through existing section-loss effects path");
                c.NetRegenerate();
                Check(nodes.Select((t, i) => t.parent == parents[i]).All(x => x),
                    "Network regeneration restores every original node parent including detached descendants");
                // A squared distance below 0.000001 means a position error under 0.001 units, and
                // rotations must agree within 0.001 degrees.
                Check(nodes.Select((t, i) => (t.localPosition - positions[i]).sqrMagnitude < 0.000001f
                    && Quaternion.Angle(t.localRotation, rotations[i]) < 0.001f).All(x => x),
                    "Network regeneration restores original node local positions and rotations");
                Check(map.Nodes.All(t => map.LevelOf(t) == 0),
                    "Regeneration resets inherited node damage levels");
                // Takes the LOD level now shown and a renderer in it that is not part of Shell,
                // then hides it directly. This checks that regeneration itself re-enables the
                // renderer, rather than leaving that to the next LOD switch.
                var lod = lods.Levels.First(l => l.Lod == lods.Current);
                Renderer hidden = lod.Renderers.First(r => r != null && !lods.Shell.Contains(r));
                lods.Hide(hidden);
                c.NetRegenerate();
                Check(hidden.enabled, "Regeneration re-shows a hidden part without requiring an LOD change");
                // Only runs when an effects singleton exists. Calling its private UpdateParts
                // after regeneration lets any debris records left from the earlier detach act on
                // the parts; each restored part must keep its parent and position.
                if (Mw2Effects.Instance != null)
                {
                    MethodInfo updateParts = typeof(Mw2Effects).GetMethod("UpdateParts",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    updateParts.Invoke(Mw2Effects.Instance, new object[] { 181 });
                    Check(nodes.Select((t, i) => t.parent == parents[i]
                        && (t.localPosition - positions[i]).sqrMagnitude < 0.000001f).All(x => x),
                        "Old debris records cannot move restored parts after regeneration");
                }
                // A second detach and regenerate cycle shows that one NetRemember snapshot can be
                // reused.
                blow.Invoke(c, new object[] { (int)Mw2MechCombat.Section.LeftArm });
                c.NetRegenerate();
                Check(nodes.All(t => t.IsChildOf(root.transform)),
                    "Repeated detach/regenerate restores the same node tree");
            }
            finally
            {
                UnityEngine.Random.state = random;
                // Detached nodes are no longer under root, so destroying root would not remove
                // them; they are destroyed one by one first. nodes stays null if an exception
                // occurred before the snapshot.
                if (nodes != null)
                    foreach (Transform t in nodes)
                        if (t != null && !t.IsChildOf(root.transform))
                            DestroyImmediate(t.gameObject);
                DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Uses a bare object carrying only combat and controller components, with inventory and
        /// heat sinks copied from another non-player mech.
        /// </summary>
        void CheckNetworkEquipmentRegeneration(Mw2MissionDirector scene)
        {
            Mw2MechCombat source = Mw2MechCombat.All.First(u =>
                u != null && u != scene.Player.GetComponent<Mw2MechCombat>() && u.SectionItems != null);
            GameObject root = new GameObject("Network equipment regeneration fixture");
            Mw2MechCombat c = root.AddComponent<Mw2MechCombat>();
            Mw2MechController controller = root.AddComponent<Mw2MechController>();
            try
            {
                c.SectionItems = source.SectionItems
                    .Select(items => new List<int>(items)).ToArray();
                c.HeatSinks = source.HeatSinks;
                controller.JumpMp = 4;
                // Array copies taken before NetRemember give an expected inventory that no later
                // change to the live lists can alter.
                int[][] expected = c.SectionItems.Select(items => items.ToArray()).ToArray();
                c.NetRemember();
                // Each following line corrupts one piece of state that NetRegenerate must put
                // back: items, cooling, speed, leg loss, a gauge, jump capability and an active
                // fall.
                c.SectionItems[(int)Mw2MechCombat.Section.CenterTorso].Clear();
                c.HeatSinks = 0;
                c.SpeedFactor = 0.2f;
                c.LegLost = true;
                c.GaugeDamage[(int)Mw2MechCombat.Gauge.Speedo] = 1;
                controller.JumpMp = 0;
                controller.JumpDisabled = true;
                controller.StartFall(1024);
                c.NetRegenerate();
                // Compares item order per section index, so a reordered but complete list still
                // fails.
                Check(c.SectionItems.Select((items, i) => items.SequenceEqual(expected[i])).All(x => x),
                    "Network regeneration restores original critical-item inventories after section loss");
                Check(c.HeatSinks == source.HeatSinks && c.SpeedFactor == 1f && !c.LegLost,
                    "Network regeneration restores cooling and leg/actuator mobility");
                Check(c.GaugeDamage.All(value => value == 0),
                    "Network regeneration restores undamaged cockpit gauges");
                // After regeneration the unit must be in power-up at the Gyros stage, and neither
                // shut down nor powered down.
                Check(c.PoweringUp && c.PowerState == (int)Mw2MechCombat.Power.Gyros
                    && !c.ShutDown && !c.PoweredDown,
                    "Network regeneration restarts normal state0 rather than bypassing power-up");
                // Expects jump MP back to 4 and fuel refilled to 1810, with the fall started above
                // cleared.
                Check(controller.JumpMp == 4 && !controller.JumpDisabled
                    && controller.JumpFuel == 1810 && !controller.FallenOver,
                    "Network regeneration restores jump MP/fuel and clears the old fallen physics state");
            }
            finally { DestroyImmediate(root); }
        }


        /// <summary>
        /// Stacks forty thin Wall boxes. Box i is centred at 1 + 0.1i − 0.025 m and is 0.05 m tall,
        /// so the tops sit at 1.0, 1.1, … 4.9 m above the root.
        /// </summary>
        void CheckGroundCandidateCapacity()
        {
            GameObject root = new GameObject("Native forty-surface ground fixture");
            try
            {
                root.transform.position = new Vector3(100000f, 0f, 100000f);
                BoxCollider[] walls = new BoxCollider[40];
                for (int i = 0; i < walls.Length; i++)
                {
                    GameObject w = new GameObject("Ground candidate " + i);
                    w.transform.SetParent(root.transform, false);
                    w.transform.localPosition = new Vector3(0f, (100 + i * 10) * 0.01f - 0.025f, 0f);
                    walls[i] = w.AddComponent<BoxCollider>();
                    walls[i].size = new Vector3(1f, 0.05f, 1f);
                    w.AddComponent<Mw2Surface>().CollisionType = (int)Mw2GroundCollisionType.Wall;
                }
                // Forces physics to see the new transforms before the raycast; otherwise the boxes
                // may not be found.
                Physics.SyncTransforms();
                // A 32-slot buffer with forty boxes in the ray's path always leaves at least eight
                // boxes out of the results.
                RaycastHit[] buffer = new RaycastHit[32];
                int hits = Physics.RaycastNonAlloc(root.transform.position + Vector3.up * 1100f,
                    Vector3.down, buffer, 21100f, 0x3FFFFFFF, QueryTriggerInteraction.Ignore);
                // Takes whichever box the capped query omitted and makes it the only Ground
                // surface. Ground.Height passes only if it searches beyond 32 hits.
                BoxCollider failOpen = walls.First(b => !buffer.Take(hits).Any(h => h.collider == b));
                failOpen.GetComponent<Mw2Surface>().CollisionType =
                    (int)Mw2GroundCollisionType.Ground;
                // The expected height is the top face of that box, for example 2.3 m above the
                // root if box 13 was the one omitted.
                float highest = failOpen.bounds.max.y;
                Check(hits == 32 && Mathf.Abs(Mw2Ground.Height(root.transform.position) - highest) < 0.0001f,
                    "Ground query finds the only walkable surface even when forty hits put it outside the original 32-hit buffer");
                // Queries from 20 m higher, so the walkable box lies far below the query point and
                // must still be returned as the highest surface below it.
                Check(Mathf.Abs(Mw2Ground.Height(root.transform.position + Vector3.up * 20f) - highest) < 0.0001f,
                    "Expanded ground query preserves native highest-below fallback outside the near-height window");
            }
            finally { DestroyImmediate(root); }
        }

        /// <summary>
        /// Builds a 4 × 2 × 8 box mesh whose renderer bounds are the BoxSources for a child
        /// collider. The check then verifies that path placement keeps that collider as a
        /// world-axis box enclosing the rotated mesh.
        /// </summary>
        void CheckPathWorldBoxes()
        {
            GameObject root = new GameObject("Native path world-box fixture");
            Mesh mesh = null;
            try
            {
                mesh = new Mesh();
                Vector3[] v = new Vector3[8];
                // Bit 0 of i picks x = ±2, bit 1 picks y = ±1 and bit 2 picks z = ±4, giving all
                // eight corners.
                for (int i = 0; i < 8; i++)
                    v[i] = new Vector3((i & 1) == 0 ? -2 : 2, (i & 2) == 0 ? -1 : 1,
                        (i & 4) == 0 ? -4 : 4);
                mesh.vertices = v;
                mesh.triangles = new[] {
                    0, 1, 2, 2, 1, 3, 4, 6, 5, 5, 6, 7, 0, 4, 1, 1, 4, 5,
                    2, 3, 6, 6, 3, 7, 0, 2, 4, 4, 2, 6, 1, 5, 3, 3, 5, 7 };
                mesh.RecalculateBounds();
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = root.AddComponent<MeshRenderer>();
                GameObject child = new GameObject("World-axis collision box");
                child.transform.SetParent(root.transform);
                BoxCollider bc = child.AddComponent<BoxCollider>();
                Mw2Surface surface = child.AddComponent<Mw2Surface>();
                surface.CollisionType = (int)Mw2GroundCollisionType.Ground;
                surface.AxisBox = bc;
                surface.BoxSources = new[] { renderer };
                // The path task is disabled so it cannot move the object on its own; Apply is
                // invoked directly for each case.
                Mw2PathTask task = root.AddComponent<Mw2PathTask>();
                task.enabled = false;
                BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
                // Fields per case: c[0] is yaw in degrees, c[1..3] the path position, c[4..9] the
                // expected min/max pairs for x, y and z, c[10] whether the edge ray hits, and
                // c[11] its distance. Expected values are scaled by 0.01. For example, yaw 90
                // swaps the extents to x ±4 and z ±2, and yaw 45 gives (2+4)/√2 ≈ 4.2426 on both
                // axes.
                string[] cases = {
                    "0,-1000,2000,-4000,-1200,-800,1900,2100,-4400,-3600,0,2000",
                    "0,0,2000,-3000,-200,200,1900,2100,-3400,-2600,0,2000",
                    "0,1000,2000,-2000,800,1200,1900,2100,-2400,-1600,0,2000",
                    "30,-1000,2000,-4000,-1373.20508,-626.7949,1900,2100,-4446.41,-3553.58984,0,2000",
                    "30,0,2000,-3000,-373.205078,373.205078,1900,2100,-3446.41016,-2553.58984,0,2000",
                    "30,1000,2000,-2000,626.7949,1373.20508,1900,2100,-2446.41016,-1553.58984,0,2000",
                    "45,-1000,2000,-4000,-1424.264,-575.735962,1900,2100,-4424.264,-3575.73584,1,575.73584",
                    "45,0,2000,-3000,-424.264069,424.264069,1900,2100,-3424.26416,-2575.73584,1,575.73584",
                    "45,1000,2000,-2000,575.735962,1424.264,1900,2100,-2424.26416,-1575.736,1,575.73584",
                    "90,-1000,2000,-4000,-1400,-600,1900,2100,-4200,-3800,1,800",
                    "90,0,2000,-3000,-400,400,1900,2100,-3200,-2800,1,800",
                    "90,1000,2000,-2000,600,1400,1900,2100,-2200,-1800,1,800",
                    "137,-1000,2000,-4000,-1419.07007,-580.929932,1900,2100,-4428.941,-3571.05884,1,571.0591",
                    "137,0,2000,-3000,-419.0701,419.0701,1900,2100,-3428.94116,-2571.05884,1,571.058838",
                    "137,1000,2000,-2000,580.929932,1419.07007,1900,2100,-2428.94116,-1571.05884,1,571.058838" };
                int checkedCases = 0;
                foreach (string line in cases)
                {
                    float[] c = line.Split(',').Select(s => float.Parse(s,
                        CultureInfo.InvariantCulture)).ToArray();
                    Vector3 position = new Vector3(c[1], c[2], c[3]);
                    // Two identical points and angles keep the pose fixed wherever
                    // motion.Update(100) lands within the segment.
                    PathTable path = new PathTable {
                        Points = new[] { position, position },
                        Angles = new[] { new Vector3(0f, c[0], 0f), new Vector3(0f, c[0], 0f) },
                        Ticks = new[] { 1000, 1000 }
                    };
                    PathMotion motion = new PathMotion(new PathTask { Mode = 2,
                        Rotate = false, Path = path }, 0);
                    motion.Update(100);
                    // Injects the prepared motion into the private field, then runs the same Apply
                    // used at run time.
                    typeof(Mw2PathTask).GetField("_motion", f).SetValue(task, motion);
                    typeof(Mw2PathTask).GetMethod("Apply", f).Invoke(task, null);
                    Vector3 expectedMin = new Vector3(c[4], c[6], c[8]) * 0.01f;
                    Vector3 expectedMax = new Vector3(c[5], c[7], c[9]) * 0.01f;
                    // The collider must stay unrotated even though the path yaws the object, so
                    // only its bounds carry the rotation.
                    if (Vector3.Distance(bc.bounds.min, expectedMin) > 0.001f
                        || Vector3.Distance(bc.bounds.max, expectedMax) > 0.001f
                        || Quaternion.Angle(bc.transform.rotation, Quaternion.identity) > 0.001f)
                        throw new Exception("Native transformed world box mismatch: " + line);
                    // The ray starts 4 m along +x and 10 m before the box centre in z. It hits
                    // only when the box half-width reaches 4 m. At yaw 90 it hits the z face at
                    // −32 m from −40 m, a distance of 8 m, which matches the 800 in that row.
                    Vector3 start = new Vector3(c[1] + 400f, c[2], c[3] - 1000f) * 0.01f;
                    bool hit = bc.Raycast(new Ray(start, Vector3.forward), out RaycastHit info, 20f);
                    if (hit != (c[10] != 0f) || (hit && Mathf.Abs(info.distance - c[11] * 0.01f) > 0.001f))
                        throw new Exception("Native world-axis box edge-ray mismatch: " + line);
                    checkedCases++;
                }
                // A mismatch throws inside the loop, so this count confirms that all 15 rows ran.
                Check(checkedCases == 15, "All 15 native path-rotated world boxes and edge rays match through actual PTBL Apply");
            }
            finally
            {
                DestroyImmediate(root);
                if (mesh != null) DestroyImmediate(mesh);
            }
        }

        /// <summary>
        /// An observer casts forward 20 m at a scenery box (2 m cube) and a hit part (radius 1)
        /// placed ahead of it. The check then toggles them on and off in scripted sequences and
        /// compares FirstHit's collider and distance.
        /// </summary>
        void CheckMixedTieOrder()
        {
            GameObject root = new GameObject("Native mixed scenery/part fixture");
            try
            {
                GameObject observerObject = new GameObject("Mixed observer");
                observerObject.transform.SetParent(root.transform);
                observerObject.transform.position = new Vector3(1000f, 1000f, 1000f);
                Mw2MechCombat observer = observerObject.AddComponent<Mw2MechCombat>();

                GameObject sceneryObject = new GameObject("Mixed GT box");
                sceneryObject.transform.SetParent(root.transform);
                sceneryObject.SetActive(false);
                BoxCollider groundBox = sceneryObject.AddComponent<BoxCollider>();
                groundBox.size = Vector3.one * 2f;
                Mw2Surface groundSurface = sceneryObject.AddComponent<Mw2Surface>();
                groundSurface.AxisBox = groundBox;

                GameObject partObject = new GameObject("Mixed GP sphere");
                partObject.transform.SetParent(root.transform);
                partObject.SetActive(false);
                BoxCollider partBox = partObject.AddComponent<BoxCollider>();
                Mw2HitPart part = partObject.AddComponent<Mw2HitPart>();
                part.SphereReady = true;
                part.ModelRadius = 1f;
                part.HitCollider = partBox;

                int checkedCount = 0;
                // Fields per row: [1] scenery collision type, [2] scenery offset in hundredths,
                // [3] step (0 resets placement), [4] target (7 scenery, else part), [5] action,
                // [6] expected hit, [7] expected collider, [8] expected distance in hundredths. In
                // row "0,0,20,0,7,1,1,7,420" the scenery centre is at 5.2 m, so its near face is
                // hit at 4.2 m.
                foreach (string line in @"0,0,-20,0,7,1,1,7,380
0,0,-20,1,8,1,1,7,380
0,0,-20,2,8,1,1,7,380
0,0,-20,3,8,0,1,7,380
0,0,-20,4,8,1,1,7,380
0,0,-20,5,7,2,1,7,380
0,0,-20,6,7,0,1,8,400
0,0,-20,7,7,1,1,7,380
0,0,0,0,7,1,1,7,400
0,0,0,1,8,1,1,8,400
0,0,0,2,8,1,1,8,400
0,0,0,3,8,0,1,7,400
0,0,0,4,8,1,1,8,400
0,0,0,5,7,2,1,8,400
0,0,0,6,7,0,1,8,400
0,0,0,7,7,1,1,7,400
0,0,20,0,7,1,1,7,420
0,0,20,1,8,1,1,8,400
0,0,20,2,8,1,1,8,400
0,0,20,3,8,0,1,7,420
0,0,20,4,8,1,1,8,400
0,0,20,5,7,2,1,8,400
0,0,20,6,7,0,1,8,400
0,0,20,7,7,1,1,8,400
0,1,-20,0,7,1,1,7,380
0,1,-20,1,8,1,1,7,380
0,1,-20,2,8,1,1,7,380
0,1,-20,3,8,0,1,7,380
0,1,-20,4,8,1,1,7,380
0,1,-20,5,7,2,1,7,380
0,1,-20,6,7,0,1,8,400
0,1,-20,7,7,1,1,7,380
0,1,0,0,7,1,1,7,400
0,1,0,1,8,1,1,8,400
0,1,0,2,8,1,1,8,400
0,1,0,3,8,0,1,7,400
0,1,0,4,8,1,1,8,400
0,1,0,5,7,2,1,8,400
0,1,0,6,7,0,1,8,400
0,1,0,7,7,1,1,7,400
0,1,20,0,7,1,1,7,420
0,1,20,1,8,1,1,8,400
0,1,20,2,8,1,1,8,400
0,1,20,3,8,0,1,7,420
0,1,20,4,8,1,1,8,400
0,1,20,5,7,2,1,8,400
0,1,20,6,7,0,1,8,400
0,1,20,7,7,1,1,8,400
1,0,-20,0,8,1,1,8,400
1,0,-20,1,7,1,1,7,380
1,0,-20,2,7,1,1,7,380
1,0,-20,3,7,0,1,8,400
1,0,-20,4,7,1,1,7,380
1,0,-20,5,8,2,1,7,380
1,0,-20,6,8,0,1,7,380
1,0,-20,7,8,1,1,7,380
1,0,0,0,8,1,1,8,400
1,0,0,1,7,1,1,7,400
1,0,0,2,7,1,1,7,400
1,0,0,3,7,0,1,8,400
1,0,0,4,7,1,1,7,400
1,0,0,5,8,2,1,7,400
1,0,0,6,8,0,1,7,400
1,0,0,7,8,1,1,8,400
1,0,20,0,8,1,1,8,400
1,0,20,1,7,1,1,8,400
1,0,20,2,7,1,1,8,400
1,0,20,3,7,0,1,8,400
1,0,20,4,7,1,1,8,400
1,0,20,5,8,2,1,8,400
1,0,20,6,8,0,1,7,420
1,0,20,7,8,1,1,8,400
1,1,-20,0,8,1,1,8,400
1,1,-20,1,7,1,1,7,380
1,1,-20,2,7,1,1,7,380
1,1,-20,3,7,0,1,8,400
1,1,-20,4,7,1,1,7,380
1,1,-20,5,8,2,1,7,380
1,1,-20,6,8,0,1,7,380
1,1,-20,7,8,1,1,7,380
1,1,0,0,8,1,1,8,400
1,1,0,1,7,1,1,7,400
1,1,0,2,7,1,1,7,400
1,1,0,3,7,0,1,8,400
1,1,0,4,7,1,1,7,400
1,1,0,5,8,2,1,7,400
1,1,0,6,8,0,1,7,400
1,1,0,7,8,1,1,8,400
1,1,20,0,8,1,1,8,400
1,1,20,1,7,1,1,8,400
1,1,20,2,7,1,1,8,400
1,1,20,3,7,0,1,8,400
1,1,20,4,7,1,1,8,400
1,1,20,5,8,2,1,8,400
1,1,20,6,8,0,1,7,420
1,1,20,7,8,1,1,8,400".Split('\n'))
                {
                    int[] value = line.Trim().Split(',').Select(int.Parse).ToArray();
                    // Step 0 deactivates both objects before moving them, so each sequence starts
                    // from the same state. The part sits at 5 m, and its expected 4 m distance
                    // matches ModelRadius rather than the 0.5 m half-size of its unit box.
                    if (value[3] == 0)
                    {
                        sceneryObject.SetActive(false);
                        partObject.SetActive(false);
                        groundSurface.CollisionType = value[1];
                        sceneryObject.transform.position = observerObject.transform.position
                            + Vector3.forward * ((500 + value[2]) * 0.01f);
                        partObject.transform.position = observerObject.transform.position
                            + Vector3.forward * 5f;
                    }
                    GameObject target = value[4] == 7 ? sceneryObject : partObject;
                    // Action 2 neither activates nor deactivates the target. It shifts the target
                    // 1 m right, syncs physics, then moves it back, so physics sees a transform
                    // change without any change of activation.
                    if (value[5] == 2)
                    {
                        Vector3 restore = target.transform.position;
                        target.transform.position = restore + Vector3.right;
                        Physics.SyncTransforms();
                        target.transform.position = restore;
                    }
                    else target.SetActive(value[5] == 1);
                    bool found = observer.FirstHit(observerObject.transform.position,
                        Vector3.forward, 20f, out Mw2ShotHit hit);
                    // Distances are compared within 1 mm, and the collider must be the exact
                    // expected one.
                    BoxCollider expected = value[7] == 7 ? groundBox : partBox;
                    if (found != (value[6] != 0) || (found && (hit.collider != expected
                        || Mathf.Abs(hit.distance - value[8] * 0.01f) > 0.001f)))
                        throw new Exception("Original mixed-list cast mismatch: " + line
                            + "; got " + (found ? hit.collider.name + " at " + hit.distance
                            : "miss"));
                    checkedCount++;
                }
                // Ninety-six rows, each of which would have thrown on mismatch.
                Check(checkedCount == 96, "All 96 native mixed scenery/part lifecycle casts match actual FirstHit identity and distance");

                sceneryObject.SetActive(false);
                partObject.SetActive(false);
                // A second box, created active, sits exactly where the scenery box is, so both
                // produce equal hit distances. Scenery activated afterwards is expected to win the
                // tie.
                GameObject secondGround = new GameObject("Second coincident GT");
                secondGround.transform.SetParent(root.transform);
                secondGround.transform.position = sceneryObject.transform.position;
                BoxCollider secondBox = secondGround.AddComponent<BoxCollider>();
                secondBox.size = groundBox.size;
                Mw2Surface secondSurface = secondGround.AddComponent<Mw2Surface>();
                secondSurface.CollisionType = (int)Mw2GroundCollisionType.Wall;
                secondSurface.AxisBox = secondBox;
                sceneryObject.SetActive(true);
                Check(observer.FirstHit(observerObject.transform.position, Vector3.forward,
                        20f, out Mw2ShotHit tieHit) && tieHit.collider == groundBox,
                    "Equal scenery hits follow activation order across unordered Physics results");
                // Toggling off and on counts as a fresh activation, which should now make the
                // second box the winner.
                secondGround.SetActive(false);
                secondGround.SetActive(true);
                Check(observer.FirstHit(observerObject.transform.position, Vector3.forward,
                        20f, out tieHit) && tieHit.collider == secondBox,
                    "Re-enabled scenery takes priority over an equal earlier scenery hit");
            }
            finally { DestroyImmediate(root); }
        }
    }
}
