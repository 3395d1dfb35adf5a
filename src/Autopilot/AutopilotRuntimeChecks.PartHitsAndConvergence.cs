/*
 * Runtime checks that build throwaway Unity scenes and assert how Mw2MechCombat picks part hits
 * and aims shots. They cover equal-distance hit order, sphere-based part hits, AI shot direction
 * and the player's cached convergence. Each method creates its objects under a root, drives
 * private members through reflection, reports each assertion through Check, and tears everything
 * down in a finally block. The player check also turns off every enabled scene collider and the
 * director's player flag, and puts both back afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using MW2.Formats;

namespace MW2.Autopilot
{
    public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
    {
        /// <summary>
        /// Places two identical box parts at the same point 10 units ahead of an observer, so a
        /// 20-unit forward ray meets both at the same distance. The test then changes their
        /// registration order by toggling activity and switching LODs, and checks which collider
        /// FirstHit reports after each step.
        /// </summary>
        void CheckPartTieOrder()
        {
            // Every fixture object is parented here so the single DestroyImmediate in finally
            // removes the whole fixture even when a Check or setup step throws.
            var root = new GameObject("Native equal-hit order fixture");
            try
            {
                var observerObj = new GameObject("Equal-hit observer");
                observerObj.transform.SetParent(root.transform);
                observerObj.transform.position = new Vector3(100000, 1000, 100000);
                var combat = observerObj.AddComponent<Mw2MechCombat>();
                var firstArm = new Mw2HitPart[2];
                for (int i = 0; i < 2; i++)
                {
                    var part = new GameObject("Equal part " + i);
                    part.transform.SetParent(root.transform);
                    part.transform.position = observerObj.transform.position + Vector3.forward * 10;
                    var collider = part.AddComponent<BoxCollider>();
                    firstArm[i] = part.AddComponent<Mw2HitPart>();
                    firstArm[i].SphereReady = true;
                    firstArm[i].ModelRadius = 1f;
                    firstArm[i].HitCollider = collider;
                }
                // With both parts equal, the later-added part (index 1) is expected to win, so the
                // most recently registered part takes the tie.
                Check(combat.FirstHit(observerObj.transform.position, Vector3.forward, 20, out var eqHit) &&
                    ReferenceEquals(eqHit.collider, firstArm[1].HitCollider),
                    "Equal part hits prefer the last collision-enabled model, matching native head insertion");
                // Calling SetActive(true) on an object that is already active changes nothing, so
                // the order must stay as before.
                firstArm[0].gameObject.SetActive(true);
                Check(combat.FirstHit(observerObj.transform.position, Vector3.forward, 20, out eqHit) &&
                    ReferenceEquals(eqHit.collider, firstArm[1].HitCollider),
                    "Enabling an already active part preserves native equal-hit order");
                // An off/on cycle re-registers part 0, which now becomes the newest entry and wins
                // the tie.
                firstArm[0].gameObject.SetActive(false);
                firstArm[0].gameObject.SetActive(true);
                Check(combat.FirstHit(observerObj.transform.position, Vector3.forward, 20, out eqHit) &&
                    ReferenceEquals(eqHit.collider, firstArm[0].HitCollider),
                    "Re-enabled part moves to the front of the equal-distance hit order");

                // Native root LOD changes replace the identical arm model by
                // destroying/creating it; equal-distance hit order follows that op.
                var lodObj = new GameObject("LOD tie owner");
                lodObj.transform.SetParent(root.transform);
                var lodGroup = lodObj.AddComponent<Mw2LodGroup>();
                // Two LOD levels, each with two parts sitting exactly on part 0's position, so
                // every LOD part ties with firstArm[0]. Level 0 uses representation 1 and level 1
                // uses representation 4, matching the Lod numbers passed to Show.
                var lodParts = new Mw2HitPart[2][];
                for (int level = 0; level < 2; level++)
                {
                    lodParts[level] = new Mw2HitPart[2];
                    var renderers = new Renderer[2];
                    for (int i = 0; i < 2; i++)
                    {
                        var part = new GameObject("LOD tie " + level + "/" + i);
                        part.transform.SetParent(lodObj.transform);
                        part.transform.position = firstArm[0].transform.position;
                        renderers[i] = part.AddComponent<MeshRenderer>();
                        var collider = part.AddComponent<BoxCollider>();
                        var hit = part.AddComponent<Mw2HitPart>();
                        hit.SphereReady = true;
                        hit.ModelRadius = 1f;
                        hit.HitCollider = collider;
                        hit.LodGroup = lodGroup;
                        hit.Representation = level == 0 ? 1 : 4;
                        lodParts[level][i] = hit;
                    }
                    lodGroup.Levels.Add(new Mw2LodGroup.Level {
                        Lod = level == 0 ? 1 : 4,
                        Renderers = renderers
                    });
                }
                // Part 0 is re-registered first and Show(4) runs afterwards, so the level-4 parts
                // are the newest. The last of them, lodParts[1][1], is expected to win.
                firstArm[0].gameObject.SetActive(false);
                firstArm[0].gameObject.SetActive(true);
                lodGroup.Show(4);
                Check(combat.FirstHit(observerObj.transform.position, Vector3.forward, 20, out eqHit) &&
                    ReferenceEquals(eqHit.collider, lodParts[1][1].HitCollider),
                    "LOD model replacement takes native registration priority over an older equal hit");
                // This time Show(4) asks for the LOD that is already shown. Only part 0's off/on
                // cycle should re-register anything, so part 0 wins again.
                firstArm[0].gameObject.SetActive(false);
                firstArm[0].gameObject.SetActive(true);
                lodGroup.Show(4);
                Check(combat.FirstHit(observerObj.transform.position, Vector3.forward, 20, out eqHit) &&
                    ReferenceEquals(eqHit.collider, firstArm[0].HitCollider),
                    "Keeping the same LOD does not spuriously re-register its collision models");
                // Detaching lodParts[1][1] with world position kept leaves it on the tie point but
                // outside the group. Switching to LOD 1 and back to 4 should re-register only
                // lodParts[1][0], which then beats the freshly re-enabled part 0.
                lodParts[1][1].transform.SetParent(root.transform, true);
                lodGroup.Show(1);
                firstArm[0].gameObject.SetActive(false);
                firstArm[0].gameObject.SetActive(true);
                lodGroup.Show(4);
                Check(combat.FirstHit(observerObj.transform.position, Vector3.forward, 20, out eqHit) &&
                    ReferenceEquals(eqHit.collider, lodParts[1][0].HitCollider),
                    "Former owner LOD changes do not re-register a detached part");
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Uses the real sphere bounds of an arm model read from the game archive, together with a
        /// tiny triangle collider at the sphere centre. The test checks that FirstHit reports the
        /// sphere's registration distance where the mesh itself is missed. It also checks that the
        /// query follows a moved transform, skips a disabled collider, and handles a ray starting
        /// inside the sphere.
        /// </summary>
        void CheckPartSpheres()
        {
            var root = new GameObject("Part sphere fixture");
            // Held outside the try block so finally can destroy it. A Mesh is an asset and is not
            // removed when root is destroyed.
            Mesh triangle = null;
            try
            {
                var combatObj = new GameObject("Part-sphere shooter");
                combatObj.transform.SetParent(root.transform);
                var combat = combatObj.AddComponent<Mw2MechCombat>();
                var targetObj = new GameObject("Part-sphere target");
                targetObj.transform.SetParent(root.transform);
                targetObj.transform.position = new Vector3(100000f, 1000f, 100000f);
                targetObj.AddComponent<Mw2MechCombat>();

                // The source model's compiled sphere centre/radius is used, so the
                // conservative sphere path registers that exact point/distance
                // even where the visible triangle misses.
                string prj = Path.Combine(Plan.gameFolder,"MW2.PRJ");
                using var archive=new PrjArchive(prj);
                // Decodes the named POLY entry, takes its first model and reduces it to a centre
                // and radius in model space.
                var atlasArm = PolyModel.SphereBounds(PolyModel.Decode(archive.Read("POLY","AT1_RARM"))[0]);
                var partObj = new GameObject("Atlas arm bounds / tiny triangle");
                partObj.transform.SetParent(targetObj.transform, false);

                // A real triangle gives Raycast a defined "miss" answer near the
                // arm, so the source radius (rather than an approximate Unity size)
                // must supply the native registration distance.
                triangle = new Mesh();
                // The triangle spans only 0.1 units around the sphere centre, far smaller than the
                // sphere radius in these checks.
                triangle.vertices = new[] {
                    atlasArm.Centre + new Vector3(-0.05f, -0.05f, 0),
                    atlasArm.Centre + new Vector3(0.05f, -0.05f, 0),
                    atlasArm.Centre + new Vector3(0,       0.05f, 0) };
                triangle.triangles = new[] { 0, 1, 2 };
                var collider = partObj.AddComponent<MeshCollider>();
                collider.sharedMesh = triangle;
                var part = partObj.AddComponent<Mw2HitPart>();
                part.SphereReady = true;
                part.HitCollider = collider;
                part.LocalCentre = atlasArm.Centre;
                part.ModelRadius = atlasArm.Radius;
                var origin = part.transform.TransformPoint(atlasArm.Centre);

                // The ray starts 5 radii in front of the centre and is offset sideways by 0.9
                // radius. It therefore passes inside the sphere but well clear of the tiny
                // triangle.
                var ray = new Ray(
                    origin + new Vector3(atlasArm.Radius * .9f, 0f, -atlasArm.Radius * 5),
                    Vector3.forward);
                // Pushes the transform setup into physics so collider.Raycast sees the mesh where
                // it actually sits.
                Physics.SyncTransforms();
                // Ten radii is long enough to reach past the whole sphere from a start point 5
                // radii before its centre.
                float regDist = atlasArm.Radius * 10;
                // The expected hit is origin.z minus the radius, the front of the sphere along z,
                // 4 radii from the ray start. The true surface point at the 0.9 radius offset
                // would lie deeper in. The first clause confirms that the mesh alone reports a
                // miss.
                Check(!collider.Raycast(ray, out _, regDist) &&
                    combat.FirstHit(ray.origin, ray.direction, regDist, out var hit) &&
                    ReferenceEquals(hit.collider, collider) &&
                    Mathf.Abs(hit.point.z - (origin.z - atlasArm.Radius)) < .02f,
                    "Part hit uses native conservative sphere distance where the triangle misses (real Atlas arm bounds)");

                // The part query must follow a current physics transform before
                // the next FixedUpdate.
                targetObj.transform.position += Vector3.right * 20f;
                origin = part.transform.TransformPoint(atlasArm.Centre);
                ray = new Ray(
                    origin + new Vector3(atlasArm.Radius * .9f, 0f, -atlasArm.Radius * 5),
                    Vector3.forward);
                Check(combat.FirstHit(ray.origin, ray.direction, regDist, out hit) &&
                    ReferenceEquals(hit.collider, collider),
                    "Part-sphere query follows the current transformed pose before a physics tick");
                // Re-enabled straight after the check so the next assertion uses an active
                // collider.
                collider.enabled = false;
                Check(!combat.FirstHit(ray.origin, ray.direction, regDist, out _),
                    "Disabled part collider is excluded from the native sphere adapter");
                collider.enabled = true;

                // The ray starts at the sphere centre with a 0.01 segment, yet the expected
                // distance is 0.1. The reported distance therefore comes from the clipping rule
                // and is not limited by the segment length.
                Check(combat.FirstHit(origin, Vector3.forward, 0.01f, out hit) &&
                    ReferenceEquals(hit.collider, collider) &&
                    Mathf.Abs(hit.distance - 0.1f) < 1e-5f,
                    "Inside-part sphere retains native ten-unit clipping even for a shorter segment");
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(root);
                // Unity's overloaded bool test skips the call both when the mesh was never created
                // and when it has already been destroyed.
                if (triangle) UnityEngine.Object.DestroyImmediate(triangle);
            }
        }

        /// <summary>
        /// Fires real AI shots through the private FireShot on a mech whose EYEO sits at the root
        /// and whose POFO is offset by (1,-1,0). It compares each projectile's velocity with fixed
        /// expected directions scaled by the weapon speed.
        /// </summary>
        void CheckAiShotConvergence()
        {
            var root = new GameObject("Native AI shot convergence fixture");
            // Created outside try so finally can pick out the projectiles whose owner is this
            // combat component.
            var combat = root.AddComponent<Mw2MechCombat>();
            GameObject target = null;
            try
            {
                root.transform.position = new Vector3(100000f, 1000f, 100000f);
                var eye = new GameObject("EYEO");
                eye.transform.SetParent(root.transform, false);
                var pof = new GameObject("POFO");
                pof.transform.SetParent(root.transform, false);
                pof.transform.localPosition = new Vector3(1f, -1f, 0f);
                var cockpit = root.AddComponent<Mw2Cockpit>();
                cockpit.Eye = eye.transform;
                var mounts = root.AddComponent<Mw2WeaponMounts>();
                mounts.Sections[0] = pof.transform;
                root.AddComponent<Mw2TorsoTwist>();

                // With no collidable hit, the shot takes its nominal point on the
                // EYEO line and forms its direction from POFO; an off-axis pilot
                // target does not steer it.
                target = new GameObject("Off-axis pilot target");
                target.transform.SetParent(root.transform, false);
                target.transform.localPosition = Vector3.right * 100f;
                // The target lies 100 units to the side with no collider, so the shot finds no
                // hit. Its expected direction has x and y opposite to POFO's offset and z near 1,
                // so it leans back toward the EYEO line straight ahead rather than toward the
                // target.
                combat.Target = target.AddComponent<Mw2MechCombat>();
                var def = WeaponTable.Get(Plan.gameFolder)[53];
                var weapon = new Mw2MechCombat.MountedWeapon { Def = def, Section = 0, Ammo = -1 };
                combat.Weapons.Add(weapon);
                // The field and method names below are resolved by string. If one is renamed,
                // GetField or GetMethod returns null and the following call throws a
                // NullReferenceException.
                const BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
                // _now is stepped between shots (1, then 2), presumably so each FireShot call sees
                // a new time value.
                typeof(Mw2MechCombat).GetField("_now",f).SetValue(combat,1);
                typeof(Mw2MechCombat).GetMethod("FireShot",f).Invoke(combat,new object[]{weapon});
                // Last picks the newest projectile this component owns, which is the one just
                // fired.
                var projectile = Mw2Projectile.Active.Last(p=>p.Owner==combat);
                Vector3 direction = new Vector3(-0.001998002f,0.001998002f,0.999001f);
                Check(Vector3.Distance(projectile.Velocity, direction * def.Speed) < 0.0001f,
                    "Actual AI projectile uses native EYEO-to-convergence from POFO and approximate normalization despite an off-axis pilot target");

                // Detached with its world position kept and given a collider 10 units straight
                // ahead, the target now produces a close hit. The expected direction changes
                // slightly from the first shot.
                target.transform.SetParent(null, true);
                target.transform.position = root.transform.position + Vector3.forward * 10f;
                target.AddComponent<BoxCollider>();
                typeof(Mw2MechCombat).GetField("_now",f).SetValue(combat,2);
                typeof(Mw2MechCombat).GetMethod("FireShot",f).Invoke(combat,new object[]{weapon});
                projectile = Mw2Projectile.Active.Last(p=>p.Owner==combat);
                direction = new Vector3(-0.0020526715f,0.0020526715f,0.99897367f);
                Check(Vector3.Distance(projectile.Velocity, direction * def.Speed) < 0.0001f,
                    "Actual AI shot applies native twenty-metre target-hit clamp and integer convergence smoothing");
            }
            finally
            {
                // ToArray takes a snapshot because destroying projectiles may change the Active
                // collection during the loop.
                foreach(var projectile in Mw2Projectile.Active.ToArray())
                    if(projectile!=null && ReferenceEquals(projectile.Owner,combat))
                        UnityEngine.Object.DestroyImmediate(projectile.gameObject);
                // The target was detached from root, so destroying root would not remove it.
                if(target!=null) UnityEngine.Object.DestroyImmediate(target);
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Builds a stand-alone player gun with its own EYEO, POFO, twist and controller, and
        /// replays a table of player shots against a preset convergence cache. It then checks that
        /// the player's physics update and TargetAtReticle refresh that cache, while a non-player
        /// call leaves it alone.
        /// </summary>
        void CheckPlayerShotConvergence(Mw2MissionDirector director)
        {
            // Gathered before the fixture exists, so only pre-existing scene colliders are
            // switched off and later restored.
            var scenery=UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c=>c.enabled).ToArray();
            var gun=new GameObject("Player gun");
            gun.transform.SetParent(new GameObject("Native player convergence fixture").transform);
            var combat=gun.AddComponent<Mw2MechCombat>();
            combat.IsPlayer=true;
            // The director's real player is marked non-player for the duration so the fixture is
            // the only player; finally restores its flag.
            var previousPlayer=director.Player.GetComponent<Mw2MechCombat>();
            bool previousIsPlayer=previousPlayer.IsPlayer;
            try
            {
                previousPlayer.IsPlayer=false;
                foreach(var c in scenery) c.enabled=false;
                var eye=new GameObject("EYEO");
                eye.transform.SetParent(gun.transform,false);
                // POFO sits one unit right of and one unit below EYEO, at the same depth.
                eye.transform.localPosition=new Vector3(10,20,-30);
                var pof=new GameObject("POFO");
                pof.transform.SetParent(gun.transform,false);
                pof.transform.localPosition=new Vector3(11,19,-30);
                var cockpit=gun.AddComponent<Mw2Cockpit>();
                cockpit.Eye=eye.transform;
                cockpit.EyeVerticalOffset=0;
                gun.AddComponent<Mw2WeaponMounts>().Sections[0]=pof.transform;
                var twist=gun.AddComponent<Mw2TorsoTwist>();
                twist.Pitch=-20;
                var controller=gun.AddComponent<Mw2MechController>();
                controller.KeyboardControl=false;
                controller.FollowCamera=false;
                controller.Collisions=false;
                controller.WalkingMp=0;
                // Keyboard input, camera follow, collisions, walking and gravity are all turned
                // off so the controller only runs its convergence logic when Update is invoked.
                controller.PlanetGravity=0;

                // A changed obstruction in front of the eye must not alter the
                // cached convergence used by the player's shots.
                var obstruction=new GameObject("Changed reticle obstruction");
                obstruction.transform.SetParent(gun.transform.parent);
                // Placed 10 units ahead of the eye so the eye's forward ray meets it, unlike the
                // table shots, which must ignore it.
                obstruction.transform.position=eye.transform.position+Vector3.forward*10;
                var obstructionCollider=obstruction.AddComponent<BoxCollider>();
                var obstructionCombat=obstruction.AddComponent<Mw2MechCombat>();
                combat.Target=obstructionCombat;
                var def=WeaponTable.Get(Plan.gameFolder)[53];
                var weapon=new Mw2MechCombat.MountedWeapon{Def=def,Section=0,Ammo=-1};
                combat.Weapons.Add(weapon);
                const BindingFlags f=BindingFlags.Instance|BindingFlags.NonPublic;
                // This is the same object the combat component holds, so later reads of
                // cached.Distance see changes made inside FireShot and Update.
                var cached=(AimConvergence)typeof(Mw2MechCombat).GetField("_aimConvergence",f).GetValue(combat);
                // The controller's fall state is read here so each table row can set Falling
                // directly.
                var fall=(MechFall)typeof(Mw2MechController).GetField("_fall",f).GetValue(controller);
                typeof(Mw2MechCombat).GetField("_now",f).SetValue(combat,2000);

                // These native cases cover 0°, right-45° and left-90° yaw with
                // level and pitched eyes, each with forward and drop/POFO phases
                // and several cached distances; every shot keeps its cache.
                const string native=@"0,0,0,2000,1,2000,7000,0,-0.342020154,0.9396926,-4.29185534,-25.0661659,80.6605,88
0,0,0,12345,1,12345,7000,0,-0.342020154,0.9396926,-0.6953188,-28.6627026,80.66049,88
0,0,0,50000,1,50000,7000,0,-0.342020154,0.9396926,-0.171674222,-29.1863441,80.66049,88
0,0,1,2000,1,2000,7000,0,-0.342020154,0.9396926,-4.29185534,-25.0661659,80.6605,88
0,0,1,12345,1,12345,7000,0,-0.342020154,0.9396926,-0.6953188,-28.6627026,80.66049,88
0,0,1,50000,1,50000,7000,0,-0.342020154,0.9396926,-0.171674222,-29.1863441,80.66049,88
0,20,0,2000,1,2000,7000,0,-0.342020154,0.9396926,-4.29185534,-25.0661659,80.6605,88
0,20,0,12345,1,12345,7000,0,-0.342020154,0.9396926,-0.6953188,-28.6627026,80.66049,88
0,20,0,50000,1,50000,7000,0,-0.342020154,0.9396926,-0.171674222,-29.1863441,80.66049,88
0,20,1,2000,1,2000,7000,0,0,1,-4.29268265,4.29268265,85.85366,88
0,20,1,12345,1,12345,7000,0,0,1,-0.7099637,0.7099637,87.64502,88
0,20,1,50000,1,50000,7000,0,0,1,-0.175824165,0.175824165,87.9120941,88
45,0,0,2000,1,2000,7000,0.664463043,-0.342020154,0.664463043,60.682,-28.8387814,65.6198044,88
45,0,0,12345,1,12345,7000,0.664463043,-0.342020154,0.664463043,63.33089,-32.21913,64.11249,88
45,0,0,50000,1,50000,7000,0.664463043,-0.342020154,0.664463043,63.70646,-32.6983948,63.89879,88
45,0,1,2000,1,2000,7000,0.664463043,-0.342020154,0.664463043,60.682,-28.8387814,65.6198044,88
45,0,1,12345,1,12345,7000,0.664463043,-0.342020154,0.664463043,63.33089,-32.21913,64.11249,88
45,0,1,50000,1,50000,7000,0.664463043,-0.342020154,0.664463043,63.70646,-32.6983948,63.89879,88
45,20,0,2000,1,2000,7000,0.664463043,-0.342020154,0.664463043,60.682,-28.8387814,65.6198044,88
45,20,0,12345,1,12345,7000,0.664463043,-0.342020154,0.664463043,63.33089,-32.21913,64.11249,88
45,20,0,50000,1,50000,7000,0.664463043,-0.342020154,0.664463043,63.70646,-32.6983948,63.89879,88
45,20,1,2000,1,2000,7000,0.707106769,-1.66447563E-07,0.707106769,65.4219742,4.978014,70.4,88
45,20,1,12345,1,12345,7000,0.707106769,-1.66447563E-07,0.707106769,69.59352,0.806468844,70.4,88
45,20,1,50000,1,50000,7000,0.707106769,-1.66447563E-07,0.707106769,70.20089,0.199104756,70.4,88
90,0,0,2000,1,2000,7000,0.9396926,-0.342020154,5.753768E-17,81.32663,-26.6935043,0,88
90,0,0,12345,1,12345,7000,0.9396926,-0.342020154,5.753768E-17,80.76285,-28.94862,0,88
90,0,0,50000,1,50000,7000,0.9396926,-0.342020154,5.753768E-17,80.68557,-29.2576923,0,88
90,0,1,2000,1,2000,7000,0.9396926,-0.342020154,5.753768E-17,81.32663,-26.6935043,0,88
90,0,1,12345,1,12345,7000,0.9396926,-0.342020154,5.753768E-17,80.76285,-28.94862,0,88
90,0,1,50000,1,50000,7000,0.9396926,-0.342020154,5.753768E-17,80.68557,-29.2576923,0,88
90,20,0,2000,1,2000,7000,0.9396926,-0.342020154,5.753768E-17,81.32663,-26.6935043,0,88
90,20,0,12345,1,12345,7000,0.9396926,-0.342020154,5.753768E-17,80.76285,-28.94862,0,88
90,20,0,50000,1,50000,7000,0.9396926,-0.342020154,5.753768E-17,80.68557,-29.2576923,0,88
90,20,1,2000,1,2000,7000,1,0,6.123032E-17,86.85714,4.571429,0,88
90,20,1,12345,1,12345,7000,1,0,6.123032E-17,87.8207,0.7171964,0,88
90,20,1,50000,1,50000,7000,1,0,6.123032E-17,87.95593,0.1762644,0,88";
                int checkedCases=0;
                // Trim also strips a carriage return when the source uses CRLF line endings, so
                // the last field still parses.
                foreach(var line in native.Split('\n')){
                    var v=line.Trim().Split(',').Select(s=>float.Parse(s,CultureInfo.InvariantCulture)).ToArray();
                    // Euler takes the pitch (v[1]) as the x angle and the yaw (v[0]) as the y
                    // angle.
                    eye.transform.localRotation=Quaternion.Euler(v[1],v[0],0);
                    fall.Falling=v[2]!=0;
                    typeof(AimConvergence).GetProperty("Distance").SetValue(cached,(int)v[3]);
                    // LongDistance is reset to 7000 on every row, matching the v[6] value that
                    // each row expects back.
                    typeof(AimConvergence).GetProperty("LongDistance").SetValue(cached,7000);
                    typeof(Mw2MechCombat).GetMethod("FireShot",f).Invoke(combat,new object[]{weapon});
                    var projectile=Mw2Projectile.Active.Last(p=>ReferenceEquals(p.Owner,combat));
                    var expected=new Vector3(v[10],v[11],v[12])*(def.Speed/v[13]);
                    // Throwing instead of calling Check stops at the first mismatching row and
                    // reports the row, the velocity and the cache values.
                    if(Vector3.Distance(projectile.Velocity,expected)>.0002f || cached.Distance!=(int)v[5] || cached.LongDistance!=(int)v[6])
                        throw new Exception("Original player fire adapter mismatch: "+line+"; got "+projectile.Velocity+"; cache "+cached.Distance+"/"+cached.LongDistance);
                    // Each shot is removed right after it is compared, so the table does not leave
                    // 36 projectiles behind.
                    UnityEngine.Object.DestroyImmediate(projectile.gameObject);
                    checkedCases++;
                }
                // The count equals the number of rows in the table, so this fails if the table
                // loses or gains a line.
                Check(checkedCases==36,"All 36 native player shots retain cached convergence and match actual EYEO/POFO emission despite changed scene geometry");

                // Returns eye, pitch and fall state to neutral and fills the cache with 50000. The
                // next checks can then tell whether anything wrote the cache.
                fall.Falling=false;
                eye.transform.localRotation=Quaternion.identity;
                twist.Pitch=0;
                typeof(AimConvergence).GetProperty("Distance").SetValue(cached,50000);
                typeof(AimConvergence).GetProperty("LongDistance").SetValue(cached,50000);
                // Enter the real player physics entry point (start from a cold
                // location), but publish no movement; the close obstruction
                // replaces the all-clear value with the near-hit clamp.
                typeof(Mw2MechController).GetMethod("Start",f).Invoke(controller,null);
                // Set after Start, presumably so Update runs with this clock value rather than
                // whatever Start leaves.
                typeof(Mw2MechController).GetField("_clock",f).SetValue(controller,36d);
                typeof(Mw2MechController).GetMethod("Update",f).Invoke(controller,null);
                // The obstruction 10 units ahead of the level eye should make Update write 2000 to
                // both cache fields.
                Check(cached.Distance==2000 && cached.LongDistance==2000,"Actual player physics updates the integer convergence cache without firing, including the native close-hit clamp");

                typeof(AimConvergence).GetProperty("Distance").SetValue(cached,50000);
                typeof(AimConvergence).GetProperty("LongDistance").SetValue(cached,50000);
                // Yawing the eye 90° turns its forward toward +x. Moving the obstruction 10 units
                // to +x keeps it on the EYEO ray but off the body's forward ray.
                eye.transform.localRotation=Quaternion.Euler(0,90,0);
                obstruction.transform.position=eye.transform.position+Vector3.right*10;
                typeof(Mw2MechCombat).GetField("_clock",f).SetValue(combat,100d);
                combat.TargetAtReticle();
                Check(cached.Distance==2000 && cached.LongDistance==2000,
                    "Target-at-reticle refreshes the same integer cache along EYEO rather than the body/twist forward ray");

                // Only the player updates this convergence cache.
                combat.IsPlayer=false;
                obstructionCollider.enabled=false;
                combat.UpdatePlayerConvergence(5000);
                Check(cached.Distance==2000 && cached.LongDistance==2000,"Non-player physics does not update the player's convergence path");
            }
            finally
            {
                previousPlayer.IsPlayer=previousIsPlayer;
                foreach(var projectile in Mw2Projectile.Active.ToArray())
                    if(projectile!=null && ReferenceEquals(projectile.Owner,combat))
                        UnityEngine.Object.DestroyImmediate(projectile.gameObject);
                // The fixture root was never stored in a variable, so it is reached through the
                // gun's parent; the obstruction is parented there too.
                UnityEngine.Object.DestroyImmediate(gun.transform.parent.gameObject);
                // The null check skips any collider destroyed while the check ran.
                foreach(var c in scenery) if(c!=null) c.enabled=true;
            }
        }
    }
}
