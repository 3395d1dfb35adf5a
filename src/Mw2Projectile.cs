using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;
namespace MW2 { public class Mw2Projectile : MonoBehaviour {
	private const float Units = 0.01f;
	// The last missile the player launched, which the camera can follow.
	public static Mw2Projectile LastPlayerMissile;
	private Mw2MechCombat _owner;
	private Mw2MechCombat _homing;
	private WeaponDef _def;
	private Vector3 _velocity, _accel;
	private int _life;
	private int _bornFrame;
	private bool _proximity;
	[System.NonSerialized] public float KillDistance = -1;
	public static readonly List<Mw2Projectile> Active = new List<Mw2Projectile>();
	/// <summary>
	/// Tick clock running at 181 ticks per second.
	/// </summary>
	private static double s_clock;
	// All projectiles advance off *one* dt per frame: the first projectile to update stamps the
	// shared clock, the rest read the same delta. With a per-call delta, a projectile born during
	// the iteration would stamp the clock mid-tick and compute a wrong dt.
	private static int s_now, s_dt;
	private static int s_frame = -1;
	private ShotSlotPool _pool;
	private int _slot = -1;
	private int _poolGeneration;
	private IShotView _view;
	void OnEnable() { Active.Add(this); }
	void OnDisable() { Active.Remove(this); ReleaseSlot(); }
	private void ReleaseSlot()
	{
		if (_slot < 0) return;
		// A changed generation means the pool was reset and the slot now belongs to another shot,
		// so it must not be released.
		if (_pool.Generation == _poolGeneration) _pool.Release(_slot);
		_slot = -1;
	}
	private void Retire()
	{
		_view?.Gone(transform.position);
		ReleaseSlot();
		Active.Remove(this);
		if (s_followed == this) s_followed = null;
		Destroy(gameObject);
	}
	/// Sets the proximity trip: the projectile bursts on its next move.
	public void Detonate() { _proximity = true; }
	private static Mw2Projectile s_followed;
	/// <summary>
	/// Unity's bool conversion turns a destroyed missile into null.
	/// </summary>
	public static Mw2Projectile Followed { get { return s_followed ? s_followed : null; } }
	public static bool FollowLastMissile() { s_followed = LastPlayerMissile ? LastPlayerMissile : null; return s_followed != null; }
	public WeaponDef Def => _def;
	public Mw2MechCombat Owner => _owner;
	public Vector3 Velocity => _velocity;
	/// <summary>
	/// Heading comes from velocity in XZ; below 1e-9 it falls back to the transform's yaw.
	/// </summary>
	public Quaternion CameraRotation { get { return Quaternion.Euler(0, _velocity.sqrMagnitude > 1e-9f ? Mathf.Atan2(_velocity.x, _velocity.z) * Mathf.Rad2Deg : transform.eulerAngles.y, 0); } } // the missile's own heading
	/// Launches a shot: builds its view, meshes, light and glow, and starts its trail slot.
	public static void Spawn(Mw2MechCombat owner, WeaponDef def, Vector3 muzzle, Vector3 direction, int lifeTicks, Mw2MechCombat homing, Mw2ShotModels models, int slot)
	{
		var go = new GameObject(def.Name);
		go.transform.SetParent(models.transform, false);
		var projectile = go.AddComponent<Mw2Projectile>();
		projectile._pool = models.Pool;
		projectile._slot = slot;
		projectile._poolGeneration = models.Pool.Generation;
		// Any non-missile player shot clears the followable missile.
		if (owner != null && owner.IsPlayer) LastPlayerMissile = def.IsMissileType ? projectile : null;
		projectile._owner = owner;
		projectile._def = def;
		projectile._homing = homing;
		projectile._life = lifeTicks;
		projectile._bornFrame = Time.frameCount;
		projectile._view = Mw2WeaponView.Shot(def, owner, muzzle, direction, def.Speed * lifeTicks * Units);
		// A view that does not draw the original gets no meshes, light or glow here.
		var weapon = projectile._view != null && !projectile._view.DrawsOriginal;
		projectile._velocity = direction * def.Speed;
		// Gravity comes from the owner's controller, else 0.0296, and is scaled by the weapon's
		// Gravity.
		var gravity = owner != null && owner.TryGetComponent<Mw2MechController>(out var controller) ? controller.PlanetGravity : 0.0296f;
		projectile._accel = new Vector3(0, -gravity * def.Gravity, 0);
		// The shot starts two model radii ahead of the muzzle unless the weapon opts out.
		var spawnOffset = 0f;
		if (models != null) foreach (var part in models.Parts)
		{
			if (part.Type != def.ProjectileType || part.Mesh == null) continue;
			// The offset is the largest scaled mesh radius of matching parts, measured even when
			// no mesh is built.
			spawnOffset = Mathf.Max(spawnOffset, part.Mesh.bounds.extents.magnitude * Mathf.Max(part.Scale.x, Mathf.Max(part.Scale.y, part.Scale.z)));
			if (weapon) continue;
			var part0 = new GameObject(part.Mesh.name);
			part0.transform.SetParent(go.transform, false);
			part0.transform.localScale = part.Scale;
			part0.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
			var renderer = part0.AddComponent<MeshRenderer>();
			// The array is cloned so Live substitution leaves the shared part materials untouched.
			var materials = (Material[]) part.Materials.Clone();
			if (Mw2TextureAnimator.Instance != null) for (var i = 0; i < materials.Length; i++) materials[i] = Mw2TextureAnimator.Instance.Live(materials[i]);
			renderer.sharedMaterials = materials;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}
		var spawn = muzzle;
		if (def.IsMissileType) // one random offset along the side and up axes
		{
			// Random.Range's max is exclusive, so jitter spans -1.00..0.99. The same amount is
			// used on both axes.
			var jitter = (Random.Range(0, 200) - 100) * Units;
			// Side is direction turned 90° in XZ. For a vertical direction it is zero and stays
			// unnormalised.
			var side = new Vector3(direction.z, 0, -direction.x);
			if (side.sqrMagnitude > 1e-6f) side.Normalize();
			var up = Vector3.Cross(direction, side);
			spawn += jitter * side + jitter * up;
		}
		if ((def.Flags & 64) == 0) spawn += direction * (2f * spawnOffset); // flag 64: no spawn offset
		go.transform.position = spawn;
		projectile.Face();
		// The pool holds positions in engine units, hence the division by 0.01.
		if (slot >= 0) models.Pool.Start(slot, new AiLeadPoint.Vector(spawn.x / Units, spawn.y / Units, spawn.z / Units)); // first trail point
		var glowColor = (Color32?) null;
		if (models != null) foreach (var glow in models.Glows)
			if (glow.Type == def.ProjectileType) { glowColor = glow.Rgb; break; }
		if (Mw2Options.MultipleLights && !weapon)
		{
			var light = go.AddComponent<Mw2PointLight>();
			light.Radius = 100;
			// Channels are divided by 128, so 128 gives 1.0 and larger values exceed it.
			light.Color = glowColor.HasValue ? new Color(glowColor.Value.r / 128f, glowColor.Value.g / 128f, glowColor.Value.b / 128f) : new Color(0.2f, 0.2f, 0.2f);
		}
		if (Mw2Effects.Instance != null && !weapon) Mw2Effects.Instance.StartShotGlow(go.transform, glowColor);
		projectile._view?.Started(go.transform);
	}
	private void Face() { if (_velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(_velocity.normalized, Vector3.up); }
	void Update()
	{
		var frame = Time.frameCount;
		if (s_frame != frame)
		{
			s_frame = frame;
			s_clock += Time.deltaTime * 181.0;
			var ticks = (int) s_clock; s_dt = ticks - s_now; s_now = ticks;
		}
		if (_bornFrame == frame || s_dt <= 0) return; // no move on the frame of birth, nor on a zero-tick frame
		Move(s_dt);
	}
	private void Move(int dt)
	{
		_life -= dt; // one life tick per engine integer tick, not per frame
		var posU = transform.position;
		// Retires when there is no slot or the pool was reset since spawn.
		if (_slot < 0 || _pool.Generation != _poolGeneration) { Retire(); return; }
		// The hit test covers the step already taken, from the previous trail point to the current
		// position.
		var oldEuclid = _pool.Previous(_slot);
		var oldPos = new Vector3(oldEuclid.X, oldEuclid.Y, oldEuclid.Z) * Units;
		_pool.Advance(_slot, new AiLeadPoint.Vector(posU.x / Units, posU.y / Units, posU.z / Units));
		// The detonation handler runs *before* the move step on the next tick.
		if (_proximity) { Burst(posU); return; }
		var travel = posU - oldPos;
		var travelDistance = travel.magnitude;
		// No hit test without an owner or on a step under 1e-5.
		if (travelDistance > 1e-5f && _owner != null && _owner.FirstHit(oldPos, travel / travelDistance, travelDistance, out var shotHit)) { Hit(shotHit.point, shotHit.collider.GetComponentInParent<Mw2MechCombat>(), shotHit.collider.GetComponentInParent<Mw2Destructible>(), shotHit.collider); return; }
		// newpos = posU + (velocity + accel*0.5*dt)*0.01*dt, then velocity += accel*dt.
		var posG = posU + (_velocity + _accel * (dt * 0.5f)) * (dt * Units);
		_velocity += _accel * dt;
		var floor = posG.y < 0 ? Mw2Ground.Height(posG) : 0f; // ground is only tested below height 0
		// The shot must be 0.25 below the floor. Contact is interpolated to floor height: oldPos.y
		// -1, posU.y -3, floor -2 gives t = 0.5.
		if (posG.y < 0 && posG.y < floor - 0.25f) { var contact = posU; if (Mathf.Abs(travel.y) >= 1e-9f) contact = Vector3.LerpUnclamped(oldPos, posU, (floor - oldPos.y) / travel.y); Hit(contact, null, null, null); return; } // ground contact
		// Life is checked after the hit tests, so an expiring shot can still hit.
		if (_life < 1) { Retire(); return; } // life expired
		transform.position = posG;
		Face();
		if (_def.IsMissileType && Mw2Effects.Instance != null) Mw2Effects.Instance.Smoke(posU, posG - posU);
		if (_homing != null) Steer(posG);
	}
	private void Steer(Vector3 pos)
	{
		// Losing the target also zeroes the acceleration, gravity included.
		if (_homing.Destroyed) { _homing = null; _accel = Vector3.zero; return; }
		var toTarget = (_homing.ModelCentre - pos) / Units;
		var distance = toTarget.magnitude;
		if (distance <= 100) _proximity = true; // proximity trip within 100 units
		if (distance < 1e-3f) return;
		toTarget /= distance;
		if (distance < 3000) toTarget *= 0.95f; // near the target: *0.95 of the normalised direction
		// Replaces gravity with unit desired minus unit current direction, so the magnitude is at
		// most 2.
		_accel = toTarget - _velocity.normalized;
	}
	// Proximity burst: marks and heats the homing target, then spawns the impact effect.
	private void Burst(Vector3 point)
	{
		// Only a living homing target is marked and heated; otherwise the burst carries no unit
		// flags.
		var unit = _homing != null && !_homing.Destroyed ? _homing : null;
		var flags = 0;
		if (unit != null) { if ((_def.Flags & 128) != 0) MarkNarc(unit); if (_def.HeatToTarget != 0) unit.AddHeat(_def.HeatToTarget); flags = 256 | (unit.IsPlayer ? 0x4000 : 0); }
		var effects = Mw2Effects.Instance;
		var drawEffect = _view == null || _view.Hit(point, -_velocity);
		if (effects != null) effects.Spawn(_def.ImpactEffect | flags, point, unit != null ? unit.transform : null, null, _owner, drawEffect);
		Retire();
	}
	private void MarkNarc(Mw2MechCombat unit)
	{
		unit.Narced = true;
		var audio = Mw2Audio.Instance;
		// Only one message plays: the owner's if the player fired, else the target's if it is the
		// player.
		if (audio != null && _owner != null && _owner.IsPlayer) { audio.Computer(36, -1); return; }
		if (audio != null && unit.IsPlayer) audio.Computer(37, -1);
	}
	// Hit dispatch: mechs (flag 256) take the damage and heat; structures (flag 512) take the damage;
	// other parts may absorb the hit (no effect flag); everything else gets the ground effect (flag 1024).
	private void Hit(Vector3 point, Mw2MechCombat unit, Mw2Destructible structure, Collider part)
	{
		var effects = Mw2Effects.Instance;
		// HitPart is asked only when neither a mech nor a structure was hit; true suppresses every
		// effect flag.
		var noEffect = unit == null && structure == null && effects != null && effects.HitPart(part, _def.Damage);
		// A destroyed mech takes no damage but still gets the mech effect flag. The damage source
		// is 10 units back along the flight path.
		if (unit != null && !unit.Destroyed) { if ((_def.Flags & 128) != 0) MarkNarc(unit); unit.ApplyDamage(_def.Damage, point, point - _velocity.normalized * 10f, _owner, part); if (_def.HeatToTarget != 0) unit.AddHeat(_def.HeatToTarget); }
		else if (structure != null) structure.ApplyDamage(_def.Damage, _owner);
		var flags = unit != null ? 0x100 | (unit.IsPlayer ? 0x4000 : 0) : structure != null ? 0x200 : noEffect ? 0 : 0x400;
		var drawEffect = _view == null || _view.Hit(point, -_velocity);
		if (effects != null) effects.Spawn(_def.ImpactEffect | flags, point, unit != null ? unit.transform : null, null, _owner, drawEffect);
		Retire();
	}
} }
