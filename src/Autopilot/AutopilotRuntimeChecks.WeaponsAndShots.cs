using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using MW2.Formats;

namespace MW2.Autopilot
{
    public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
    {
        /// <summary>
        /// Checks the weapon cycle on a fixture unit: the next weapon is sought in the current
        /// group first, wrapping round the list, and only then in the later groups 0..13. Broken,
        /// empty and unselectable weapons are passed over, and group fire puts the pilot's
        /// selection back.
        /// </summary>
        void CheckNativeWeaponCycle()
        {
            var root = new GameObject("Native weapon cycle fixture");
            const BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                root.transform.position = new Vector3(100000f, 1000f, 100000f);
                var combat = root.AddComponent<Mw2MechCombat>();
                // Group, definition flags, ammo and broken for each weapon. Flag 4 marks a
                // selectable weapon, and ammo 0 an empty one.
                var rows = new (int Group, int Flags, int Ammo, bool Broken)[] {
                    (0, 4, -1, false), (1, 4, 0, false), (0, 0, -1, false), (0, 4, -1, true),
                    (2, 4, -1, false), (0, 4, 5, false), (1, 4, -1, false) };
                foreach (var row in rows)
                    combat.Weapons.Add(new Mw2MechCombat.MountedWeapon {
                        Def = new WeaponDef { Name = "Cycle fixture", Flags = row.Flags, Burst = 1 },
                        Group = row.Group, Ammo = row.Ammo, Broken = row.Broken });
                combat.SelectedWeapon = 0;
                combat.SelectNextWeapon();
                Check(combat.SelectedWeapon == 5,
                    "Weapon cycle passes over other groups and broken or unselectable weapons to the next member of its group");
                combat.SelectNextWeapon();
                Check(combat.SelectedWeapon == 0, "Weapon cycle wraps round the weapon list within the current group");
                // Weapon 4 is the only member of group 2.
                combat.SelectedWeapon = 4;
                combat.SelectNextWeapon(false);
                Check(combat.SelectedWeapon == 4,
                    "Weapon cycle kept to its group leaves the selection alone when the group has no other member");
                combat.SelectNextWeapon();
                Check(combat.SelectedWeapon == 0,
                    "Weapon cycle moves on to the first selectable weapon of the next group, wrapping past group 13");
                // 99 is clamped to the last weapon, in group 1, whose other member is empty.
                combat.SelectedWeapon = 99;
                combat.SelectNextWeapon();
                Check(combat.SelectedWeapon == 4,
                    "Weapon cycle clamps an out-of-range selection and skips an empty group member");
                combat.SelectedWeapon = 0;
                typeof(Mw2MechCombat).GetMethod("SelectNextGroup", f).Invoke(combat, null);
                Check(combat.SelectedWeapon == 6,
                    "Group cycle takes the first selectable weapon of the next group, passing over an empty one");
                Check(combat.SelectGroup(2) && combat.SelectedWeapon == 4 && !combat.SelectGroup(3) && combat.SelectedWeapon == 4,
                    "Group keys pick only groups 0 to 2");
                // Group fire starts from the next weapon of weapon 0's group, weapon 5, and fires
                // every ready selectable member of group 0: weapons 5 and 0, not 2 or 3.
                combat.SelectedWeapon = 0;
                typeof(Mw2MechCombat).GetMethod("FireGroup", f).Invoke(combat, null);
                Check(combat.Weapons.Select(w => w.State).SequenceEqual(new[] { 2, 1, 1, 1, 1, 2, 1 }) && combat.SelectedWeapon == 0,
                    "Group fire bursts every ready selectable member of the next weapon's group and restores the selection");
            }
            finally { DestroyImmediate(root); }
        }

        /// <summary>
        /// Checks missile lock on a fixture AI unit: 362 ticks inside the ±16° cone, time outside
        /// undoing the progress, an AI unit keeping a lock it has made, a narced target locked at
        /// once, and the taunt roll of the AI's fired-lock warning.
        /// </summary>
        void CheckNativeAiLock()
        {
            var root = new GameObject("Native AI lock fixture");
            const BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                var gunObject = new GameObject("Lock gun");
                gunObject.transform.SetParent(root.transform);
                gunObject.transform.SetPositionAndRotation(new Vector3(100000f, 1000f, 100000f), Quaternion.identity);
                var gun = gunObject.AddComponent<Mw2MechCombat>();
                var ai = gunObject.AddComponent<Mw2MechAI>();
                // Disabled so that only the passes made here run.
                ai.enabled = false;
                gunObject.GetComponent<Mw2MechController>().enabled = false;
                ai.PilotStyleId = 0;
                var lockDef = new WeaponDef { Name = "Lock fixture", Flags = 4, LockOn = true, RangeMeters = 500, Burst = 1 };
                gun.Weapons.Add(new Mw2MechCombat.MountedWeapon { Def = lockDef, Ammo = -1 });
                gun.SelectedWeapon = 0;
                // The target stands 100 straight ahead at the same height: bearing and pitch 0,
                // inside the range. Only the gun turns below, since unit centres are kept per
                // frame.
                var targetObject = new GameObject("Lock target");
                targetObject.transform.SetParent(root.transform);
                targetObject.transform.position = gunObject.transform.position + Vector3.forward * 100f;
                var target = targetObject.AddComponent<Mw2MechCombat>();
                gun.Target = target;
                var update = typeof(Mw2MechCombat).GetMethod("UpdateLock", f);
                var timer = typeof(Mw2MechCombat).GetField("_lockTimer", f);
                void Pass(int dt) { update.Invoke(gun, new object[] { dt }); }
                void Face(float yaw) { gunObject.transform.rotation = Quaternion.Euler(0f, yaw, 0f); }

                Pass(1);
                Check(gun.TargetInCone && gun.LockAcquiring && !gun.Locked && (int)timer.GetValue(gun) == 362,
                    "Entering the lock cone starts a 362-tick acquisition without a lock");
                Pass(362);
                Check(!gun.Locked && (int)timer.GetValue(gun) == 0, "Acquisition counts its ticks down to 0 before locking");
                Pass(1);
                Check(gun.Locked, "The lock is made on the pass after the acquisition time has run out");
                // Turned 90°, the target lies far outside the ±16° cone.
                Face(90f);
                Pass(1);
                Check(gun.Locked, "A locked AI unit whose pilot style taunts keeps its lock outside the cone");

                gun.IsPlayer = true;
                Pass(1);
                Check(!gun.Locked && !gun.TargetInCone && gun.LockAcquiring,
                    "Without the AI rule the lock is cleared at once outside the cone while acquisition lingers");
                // The timer stood at 0 and has climbed to 1; 361 more take it past 361.
                Pass(361);
                Check(!gun.LockAcquiring, "Acquisition is lost once the time outside the cone climbs past 361");
                Face(0f);
                Pass(1);
                Pass(200);
                Face(90f);
                Pass(199);
                Check(gun.LockAcquiring, "Ticks outside the cone undo acquisition progress tick for tick");
                Pass(1);
                Check(!gun.LockAcquiring, "Acquisition ends when the undone ticks exceed the progress made");
                target.Narced = true;
                Pass(1);
                Check(gun.Locked && gun.TargetInCone && (int)timer.GetValue(gun) == 0,
                    "A narced target is locked at once, outside the cone and without the timer");
                target.Narced = false;
                Face(0f);
                lockDef.LockOn = false;
                Pass(1);
                Check(!gun.Locked && !gun.LockAcquiring && !gun.TargetInCone, "A weapon without lock-on neither locks nor acquires");

                // The fired-lock warning passes when the roll is under the style's taunt percent;
                // out-of-range style ids are clamped.
                int taunt = AiTables.Styles[2].TauntPercent, last = AiTables.Styles[AiTables.Styles.Length - 1].TauntPercent;
                gun.Locked = false;
                bool under = gun.TryAiLock(2, taunt - 1) && gun.Locked;
                gun.Locked = false;
                bool at = gun.TryAiLock(2, taunt) || gun.Locked;
                Check(under && !at && gun.TryAiLock(99, last - 1) && !gun.TryAiLock(99, last),
                    "AI fired-lock warning passes only for a roll under the clamped pilot style's taunt percent");
            }
            finally { DestroyImmediate(root); }
        }

        /// <summary>
        /// Checks the segment a flying shot tests each tick: it runs from the slot's last trail
        /// point to where the shot is now, so a box passed between ticks is hit, the step about
        /// to be taken is tested only on the next tick, and a reused slot keeps the previous
        /// shot's last point unless shots start afresh.
        /// </summary>
        void CheckProjectileSegments()
        {
            var root = new GameObject("Native projectile segment fixture");
            var ownerObject = new GameObject("Segment shooter");
            ownerObject.transform.SetParent(root.transform);
            var owner = ownerObject.AddComponent<Mw2MechCombat>();
            bool freshStart = ShotSlotPool.FreshStart;
            const BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                ShotSlotPool.FreshStart = false;
                bool At(AiLeadPoint.Vector v, float x, float y, float z) { return v.X == x && v.Y == y && v.Z == z; }
                // A pool of its own with one slot, so the level's slots are not touched.
                var pool = new ShotSlotPool();
                pool.Bind(0, 7, true);
                pool.Start(pool.Take(7), new AiLeadPoint.Vector(1, 2, 3));
                pool.Advance(0, new AiLeadPoint.Vector(4, 5, 6));
                Check(pool.Take(7) == -1, "A shot slot is not handed out again while its shot flies");
                pool.Release(0);
                pool.Start(pool.Take(7), new AiLeadPoint.Vector(7, 8, 9));
                Check(At(pool.Previous(0), 4, 5, 6), "A reused slot starts its shot's segment at the previous shot's last trail point");
                ShotSlotPool.FreshStart = true;
                pool.Start(0, new AiLeadPoint.Vector(7, 8, 9));
                Check(At(pool.Previous(0), 7, 8, 9), "With fresh starts every shot's segment begins at its own start point");
                ShotSlotPool.FreshStart = false;
                int generation = pool.Generation;
                pool.Reset();
                Check(pool.Generation == generation + 1 && pool.Take(7) == -1, "Resetting the pool unbinds every slot and moves its generation on");

                root.transform.position = new Vector3(1000f, 1200f, 1000f);
                Vector3 start = root.transform.position;
                var models = Mw2ShotModels.Instance;
                var source = WeaponTable.Get(Plan.gameFolder)[53];
                // A shot of the same type with a known speed, 200 units or 2 m a tick, no gravity
                // and no spawn offset (flag 64).
                var def = new WeaponDef { Name = "Segment shot", Flags = 64, Speed = 200, ProjectileType = source.ProjectileType, ImpactEffect = source.ImpactEffect, LifetimeTicks = 1000 };
                GameObject Box(string name, Vector3 centre, Vector3 size)
                {
                    var box = new GameObject(name);
                    box.transform.SetParent(root.transform);
                    box.transform.position = centre;
                    box.AddComponent<BoxCollider>().size = size;
                    return box;
                }
                // The slot's trail point is set by hand, so the segment does not depend on what
                // the slot flew before.
                Mw2Projectile Launch(Vector3 previous, Vector3 current, out int slot)
                {
                    slot = models.Take(def.ProjectileType);
                    if (slot < 0) throw new Exception("The level has no free shot slot for the projectile segment fixture");
                    Mw2Projectile.Spawn(owner, def, current, Vector3.forward, def.LifetimeTicks, null, models, slot);
                    var shot = Mw2Projectile.Active.Last(p => ReferenceEquals(p.Owner, owner));
                    shot.transform.position = current;
                    models.Pool.Advance(slot, new AiLeadPoint.Vector(previous.x / 0.01f, previous.y / 0.01f, previous.z / 0.01f));
                    return shot;
                }
                var move = typeof(Mw2Projectile).GetMethod("Move", f);

                // The shot is already 10 beyond the box at 5, which lies wholly between its last
                // trail point and where it is now.
                var passed = Box("Passed box", start + Vector3.forward * 5f, Vector3.one);
                var first = Launch(start, start + Vector3.forward * 10f, out _);
                move.Invoke(first, new object[] { 1 });
                Check(!Mw2Projectile.Active.Contains(first),
                    "A shot hits a box passed between ticks: its segment runs from the slot's last trail point to where it is now");
                passed.SetActive(false);

                // The shot sits inside a box, and a second box lies within its next 2 m step.
                var around = Box("Box around the shot", start, Vector3.one);
                Box("Box ahead of the shot", start + Vector3.forward, new Vector3(1f, 1f, 0.5f));
                var second = Launch(start, start, out int secondSlot);
                Vector3 before = second.transform.position;
                move.Invoke(second, new object[] { 1 });
                Check(Mw2Projectile.Active.Contains(second)
                      && At(models.Pool.Previous(secondSlot), before.x / 0.01f, before.y / 0.01f, before.z / 0.01f)
                      && Vector3.Distance(second.transform.position, start + Vector3.forward * 2f) < 0.001f,
                    "A shot that has not moved since its last trail point makes no hit test, even inside a box, and its next step waits for the next tick");
                around.SetActive(false);
                move.Invoke(second, new object[] { 1 });
                Check(!Mw2Projectile.Active.Contains(second), "The next tick tests the step just taken and hits the box it crossed");
            }
            finally
            {
                ShotSlotPool.FreshStart = freshStart;
                // Shots are not children of root, so they are destroyed separately.
                foreach (var projectile in Mw2Projectile.Active.ToArray())
                    if (projectile != null && ReferenceEquals(projectile.Owner, owner))
                        DestroyImmediate(projectile.gameObject);
                DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Checks shots against native wall boxes: the slab test clips them to the segment, starts
        /// a segment begun inside at distance 0, gives the face normal against the travel, and
        /// leaves out disabled boxes and the unit's own; other surface types use the collider
        /// casts.
        /// </summary>
        void CheckNativeBoxSegments()
        {
            var root = new GameObject("Native box segment fixture");
            try
            {
                root.transform.position = new Vector3(1000f, 1200f, 1000f);
                var observerObject = new GameObject("Box segment observer");
                observerObject.transform.SetParent(root.transform, false);
                var observer = observerObject.AddComponent<Mw2MechCombat>();
                GameObject Wall(string name, Transform parent, Vector3 position, out BoxCollider box, out Mw2Surface surface)
                {
                    var wall = new GameObject(name);
                    wall.transform.SetParent(parent, false);
                    wall.transform.position = position;
                    box = wall.AddComponent<BoxCollider>();
                    box.size = Vector3.one * 2f;
                    surface = wall.AddComponent<Mw2Surface>();
                    surface.CollisionType = (int)Mw2GroundCollisionType.Wall;
                    surface.AxisBox = box;
                    return wall;
                }
                Vector3 from = root.transform.position;
                // The wall box spans 9 to 11 ahead of the observer.
                var wallObject = Wall("Native wall box", root.transform, from + Vector3.forward * 10f, out var wallBox, out var wallSurface);
                Check(!observer.FirstHit(from, Vector3.forward, 8.5f, out _), "A native box beyond the segment's end is missed");
                Check(observer.FirstHit(from, Vector3.forward, 9.5f, out var hit) && hit.collider == wallBox
                      && Mathf.Abs(hit.distance - 9f) < 0.001f && Vector3.Distance(hit.point, from + Vector3.forward * 9f) < 0.001f
                      && hit.normal == Vector3.back,
                    "A segment reaching into a native box hits its entry face, with the normal against the travel");
                Vector3 side = wallObject.transform.position + Vector3.right * 5f;
                Check(observer.FirstHit(side, Vector3.left, 20f, out hit) && Mathf.Abs(hit.distance - 4f) < 0.001f && hit.normal == Vector3.right,
                    "A segment crossing the far x face of a native box gets the +x normal");
                Vector3 inside = wallObject.transform.position;
                Check(observer.FirstHit(inside, Vector3.forward, 20f, out hit) && hit.collider == wallBox && hit.distance == 0f
                      && Vector3.Distance(hit.point, inside) < 0.001f,
                    "A segment begun inside a native box hits it at distance 0");
                wallSurface.CollisionType = 2;
                Check(observer.FirstHit(inside, Vector3.forward, 20f, out hit) && hit.collider == wallBox && Mathf.Abs(hit.distance - 1f) < 0.001f,
                    "Other surface types use the collider casts, which meet a box begun inside only at its far face");
                wallSurface.CollisionType = (int)Mw2GroundCollisionType.Wall;
                wallBox.enabled = false;
                Check(!observer.FirstHit(from, Vector3.forward, 20f, out _), "A disabled native box is left out");
                wallBox.enabled = true;
                Wall("Own native box", observerObject.transform, from + Vector3.forward * 3f, out _, out _);
                Check(observer.FirstHit(from, Vector3.forward, 20f, out hit) && hit.collider == wallBox,
                    "A unit's own native boxes are never hit");
            }
            finally { DestroyImmediate(root); }
        }
    }
}
