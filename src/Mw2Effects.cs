/*
 * Runs explosion and debris effects on a tick clock of 181 ticks per second, built from frame
 * time. Spawn turns a hit code into an effect ID or a debris burst. StartSlot then claims an idle
 * pooled Slot for that ID and starts its light, sun flash, sound, model and texture animation. On
 * frames whose tick step is positive, Update ages lights, glows, thrown parts and slots, moves
 * debris, applies area damage and releases expired slots; smoke ages every frame. LateUpdate
 * rebuilds one ground-glow mesh, DrawSmoke (hooked to Camera.onPostRender while enabled) draws
 * smoke with GL quads, and debris slots and thrown object parts share the StepDebris integrator.
 */
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;
using UnityEngine.Rendering;

namespace MW2
{
    /// <summary>
    /// Explosion effects: pooled atlas slots with an optional model, flash light and sound, thrown debris, missile smoke
    /// and ground glows.
    /// </summary>
    public class Mw2Effects : MonoBehaviour
    {
        /// <summary>
        /// One pooled instance of an effect, set up ahead of time with Effect, Key, Model and
        /// Radius; the non-serialized fields hold its run state. StartSlot and Debris only claim
        /// idle slots whose Effect matches, so the number of slots per effect bounds how many
        /// copies can run at once.
        /// </summary>
        [System.Serializable]
        public class Slot
        {
            /// <summary>
            /// Effect ID that indexes Defs; StartSlot and Debris match on it, and Update reads
            /// Defs[Effect] to decide on area damage.
            /// </summary>
            public int Effect;
            /// <summary>
            /// Texture-animation key handed to Mw2TextureAnimator; StartSlot restarts it only when
            /// it is zero or above.
            /// </summary>
            public int Key;
            public GameObject Model;
            /// <summary>
            /// Fixed area-damage reach for effects other than 22 and 35, and the size StepDebris
            /// uses to place a debris slot's bottom.
            /// </summary>
            public float Radius;
            [System.NonSerialized] public bool Active;
            /// <summary>
            /// Ticks still to run; Update subtracts each step and releases the slot once this drops
            /// below 1.
            /// </summary>
            [System.NonSerialized] public int Left;
            /// <summary>
            /// While set, Update copies this transform's position onto the model every step.
            /// </summary>
            [System.NonSerialized] public Transform Follow;
            /// <summary>The unit that spawned it; area damage is credited to it.</summary>
            [System.NonSerialized] public Mw2MechCombat Owner;

            // A debris piece that has been thrown.
            [System.NonSerialized] public bool Moving;
            /// <summary>
            /// Game units per tick; StepDebris scales the move by Units before it touches the
            /// transform.
            /// </summary>
            [System.NonSerialized] public Vector3 Velocity;
            /// <summary>
            /// Degrees per tick about the model's local axes, passed to Transform.Rotate.
            /// </summary>
            [System.NonSerialized] public Vector3 Spin;
        }

        /// <summary>
        /// Set by OnEnable and cleared by OnDisable only while it still points at this component.
        /// </summary>
        public static Mw2Effects Instance;

        /// <summary>
        /// Indexed by effect ID; StartSlot ignores IDs at or past Count.
        /// </summary>
        public List<EffectDef> Defs = new List<EffectDef>();

        [Tooltip("PLNT +0x38 = 0: explosions move the sun to themselves (DAT_1008eb78).")]
        public bool SunFlashes = true;

        /// <summary>
        /// Needs at least 256 entries, or DrawSmoke draws nothing.
        /// </summary>
        public Color32[] Palette;

        /// <summary>
        /// Game units to Unity units: 100 game units make one Unity unit. Multiplying gives world
        /// distances and dividing turns them back.
        /// </summary>
        const float Units = 0.01f;

        /// <summary>
        /// Explosion and shot glows share this list, capped at 64 by StartLight and StartShotGlow.
        /// </summary>
        readonly List<Glow> _glows = new List<Glow>();
        readonly List<FlashLight> _lights = new List<FlashLight>();

        /// <summary>
        /// Palette indices that a smoke group steps through as it ages; Update picks one entry per
        /// frame from the group's age.
        /// </summary>
        static readonly int[] MissileTable = { 21, 21, 63, 63, 62, 62, 61, 61, 60, 60, 59, 59, 58, 58, 57, 57, 56, 56 };
        static readonly int[] DebrisTable = { 222, 221, 220, 219, 218, 217, 216, 215 };

        public List<Slot> Slots = new List<Slot>();

        /// <summary>
        /// Slot whose effect owns the current sun flash; Update keeps it active until
        /// _flashFadeLeft runs out, then ends the flash.
        /// </summary>
        Slot _flashSlot;
        int _flashFadeLeft;
        /// <summary>
        /// Last positive tick step, added to a light's life in StartLight; it starts at 1 so the
        /// first light still gets an extra tick.
        /// </summary>
        int _lastDt = 1;

        /// <summary>Gravity taken off falling debris every tick, in game units.</summary>
        public float PlanetGravity = 0.0296f;

        /// <summary>
        /// Parts thrown by ThrowPart, never more than 128; they leave on destruction, expiry, a
        /// fatal hit or ReclaimUnitParts.
        /// </summary>
        readonly List<PartPiece> _parts = new List<PartPiece>();

        // Missile and debris smoke: twenty tinted points per group, drifting and fading through a palette table.
        readonly List<SmokeGroup> _smoke = new List<SmokeGroup>();
        /// <summary>
        /// Static, so every instance shares one material, created on first draw.
        /// </summary>
        static Material _smokeMaterial;

        Material _glowMaterial;
        Mesh _glowMesh;

        /// <summary>
        /// A Life of -1 marks a shot glow that follows Shot; otherwise Time counts up to Life and
        /// drives Scale.
        /// </summary>
        sealed class Glow
        {
            public Vector3 Point;
            public int Life;
            public int Time;
            public float Scale;
            public Transform Shot;
            /// <summary>
            /// Default explosion-glow tint; shot glows set their own colour.
            /// </summary>
            public Color Color = new Color(150 / 255f, 128 / 255f, 0);
        }

        /// <summary>
        /// Point light that UpdateLights destroys once Time passes Life.
        /// </summary>
        sealed class FlashLight
        {
            public Mw2PointLight Light;
            public int Life;
            public int Time;
        }

        /// <summary>
        /// Born is the tick the part was thrown, used for the 1810-tick expiry; Health starts at
        /// 16.
        /// </summary>
        sealed class PartPiece
        {
            public Transform Node;
            public Mw2LodGroup Lods;
            public Vector3 Velocity;
            public Vector3 Spin;
            public Vector3 LocalCentre;
            public float Radius;
            public bool Moving;
            public int Born;
            public float Health;
        }

        /// <summary>
        /// Twenty points held as offsets from Origin, which moves every frame, so the whole group
        /// drifts together.
        /// </summary>
        class SmokeGroup
        {
            public Vector3 Origin;
            public Vector3 Drift;
            public readonly Vector3[] Offsets = new Vector3[20];
            public int Born;
            public int Life;
            public int Color;
            public int[] Table;
            public float AgeScale;
            public float TableScale;

            /// <summary>Starts a smoke group within the camera's far plane; its colour starts at the head of its table.</summary>
            public static void Start(Mw2Effects fx, Vector3 start, Vector3 delta, bool debris)
            {
                // Smoke farther from the main camera than its far plane is never created.
                var main = Camera.main;
                if (main == null || Vector3.Distance(start, main.transform.position) > main.farClipPlane)
                {
                    return;
                }

                if (!Mw2Options.Particles)
                {
                    return;
                }

                // Born uses the tick clock, so age and Life are measured in ticks.
                var g = new SmokeGroup { Origin = start, Born = fx._now };
                // Missile paths are cut into 16 steps and debris into 20. The offsets run from
                // step×2 to step×21, so missile points reach past the end of delta. Example:
                // missile delta (16,0,0) gives step (1,0,0), points from x=2 to x=21 and a drift
                // of (2,0,0) per frame; debris delta (20,0,0) gives step (1,0,0) and a drift of
                // (10,0,0).
                var step = delta / (debris ? 20f : 16f);
                g.Drift = delta / (debris ? 2f : 8f);

                // Missile jitter: %10-5, %50-25, %10-5; debris: %4-2, %50-25, %4-2.
                for (var i = 0; i < 20; i++)
                {
                    var jitter = debris
                        ? new Vector3(UnityEngine.Random.Range(0, 4) - 2, UnityEngine.Random.Range(0, 50) - 25, UnityEngine.Random.Range(0, 4) - 2)
                        : new Vector3(UnityEngine.Random.Range(0, 10) - 5, UnityEngine.Random.Range(0, 50) - 25, UnityEngine.Random.Range(0, 10) - 5);
                    // Jitter is whole game units and is turned into world units before it is
                    // added.
                    g.Offsets[i] = step * (i + 2) + jitter * Units;
                }

                if (debris)
                {
                    g.Life = 46;
                    g.Table = DebrisTable;
                    g.AgeScale = 45;
                    // Update computes its table index as age / AgeScale × Length × TableScale. For
                    // debris that is age/45×7, so age 45 reaches index 7, the last; for missiles
                    // it is age/90×17, and age 90 reaches index 17.
                    g.TableScale = 7 / (float)DebrisTable.Length;
                }
                else
                {
                    g.Life = 91;
                    g.Table = MissileTable;
                    g.AgeScale = 90;
                    g.TableScale = 17 / (float)MissileTable.Length;
                }

                // Colour is valid from the first draw, before Update has aged the group.
                g.Color = g.Table[0];
                fx._smoke.Add(g);
            }
        }

        double _clock;
        int _now;

        void OnEnable()
        {
            Instance = this;
            // Every camera's post-render calls DrawSmoke, which only draws for Camera.main.
            Camera.onPostRender += DrawSmoke;
        }

        void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            Camera.onPostRender -= DrawSmoke;
        }

        /// <summary>Explosion at a point: the payload and its flag bits pick the atlas entry; hits may light the ground and
        /// large ones add smoke.</summary>
        public void Spawn(int code, Vector3 point, Transform hitUnit = null, Transform muzzle = null, Mw2MechCombat owner = null, bool visible = true)
        {
            if (code < 0)
            {
                return;
            }

            // The low byte is the payload and the higher bits are flags that pick a variant.
            // Payloads 36 and above are dropped, and payloads not named in the switch pass through
            // unchanged.
            var payload = code & 0xFF;
            if (payload >= 36)
            {
                return;
            }

            // When set, a follow-up Spawn(0x10B) adds a debris burst whose pieces trail smoke.
            bool smoke = false;
            switch (payload)
            {
                // Light gun hits.
                case 0:
                case 1:
                case 2:
                    // Missiles: 0x2002 -> effect 16, 0x0402 -> 9.
                    if ((code & 0x2000) != 0)
                    {
                        // Maps 0, 1 and 2 to 14, 15 and 16.
                        payload += 14;
                    }
                    else if ((code & 0x400) != 0)
                    {
                        payload = 9;
                    }
                    break;

                case 3:
                case 34:
                case 35:
                    // Hit payloads: 0x400 -> 12, 0x2000 -> 17, 0x200 -> 19, with smoke.
                    if ((code & 0x400) != 0)
                    {
                        payload = 12;
                    }
                    else if ((code & 0x2000) != 0)
                    {
                        payload = 17;
                    }
                    else if ((code & 0x200) != 0)
                    {
                        payload = 19;
                    }
                    smoke = true;
                    break;

                case 4:
                    // 4 is the BOOM payload (large); 0x400 -> 12, 0x2000 -> 17, 0x200 -> 20.
                    if ((code & 0x400) != 0)
                    {
                        payload = 12;
                    }
                    else if ((code & 0x2000) != 0)
                    {
                        payload = 17;
                    }
                    else if ((code & 0x200) != 0)
                    {
                        payload = 20;
                    }
                    smoke = true;
                    break;

                case 5:
                    // 0x100 -> 8, 0x400 -> 9, 0x2000 -> 18.
                    if ((code & 0x100) != 0)
                    {
                        payload = 8;
                        break;
                    }
                    if ((code & 0x400) != 0)
                    {
                        payload = 9;
                        break;
                    }
                    if ((code & 0x2000) != 0)
                    {
                        payload = 18;
                        break;
                    }
                    break;

                case 6:
                    // Spot flash 0x400 -> 21.
                    if ((code & 0x400) != 0)
                    {
                        payload = 21;
                        break;
                    }
                    break;

                case 11:
                    // Debris burst: 16 pieces for 0x1000, 4 for 0x300, else 8.
                    Debris(point, ((code & 0x1000) != 0) ? 16 : ((code & 0x300) != 0) ? 4 : 8);
                    return;
            }

            // Hit payloads 3, 6, 34 and 35 also light the ground.
            var kind = code & 0xFF;
            bool light = kind == 3 || kind == 34 || kind == 35 || kind == 6;

            // visible only suppresses the ground light and the model's renderers; sound, flash and
            // area damage still run.
            StartSlot(payload, code, point, hitUnit, muzzle, owner, light, visible);
            if (smoke)
            {
                // 0x10B has payload 11 with flag 0x100 set and 0x1000 clear, so it throws 4 debris
                // pieces.
                Spawn(0x10B, point, owner: owner);
            }
        }

        void StartSlot(int id, int code, Vector3 point, Transform hitUnit, Transform muzzle, Mw2MechCombat owner, bool light = false, bool visible = true)
        {
            // The remapped ID can still reach 35, so a short Defs list silently drops effects.
            if (id >= Defs.Count)
            {
                return;
            }

            var def = Defs[id];
            // An effect with neither a flash nor a model returns here, before any sound or light.
            if (!def.Flash && !def.UsesModel)
            {
                return;
            }

            Slot slot = null;
            var overlap = 0;
            // One pass both picks the first idle matching slot (one with a model when the def
            // needs it) and counts active nearby copies. Only active slots with a model count. The
            // third copy within 5 units ends the call at once, even when a free slot was already
            // found.
            foreach (var s in Slots)
            {
                // The atlas is matched by its effect (payload) ID. Bullet shots (23-33) are exempt from the overlap cap.
                if (s.Effect != id)
                {
                    continue;
                }

                if (!s.Active)
                {
                    if (slot == null && (!def.UsesModel || s.Model != null))
                    {
                        slot = s;
                    }
                }
                else if (id < 23 || id > 33)
                {
                    // More than two running copies of the same effect close to the point stop a new one.
                    if ((def.Flags & 2) == 0 && s.Model != null && Vector3.Distance(s.Model.transform.position, point) < 5)
                    {
                        if (++overlap > 2)
                        {
                            return;
                        }
                    }
                }
            }

            if (slot == null)
            {
                return;
            }

            // Left may be raised to 181 below for a tracking effect with no target.
            slot.Active = true;
            slot.Left = def.Duration;

            if (light && visible)
            {
                // The light outlives the effect by one tick step, so it is still lit on the step
                // that releases the slot.
                StartLight(point, def.Duration + _lastDt);
            }

            if (def.Flash && SunFlashes)
            {
                // The fade is based on def.Duration even when Left is later set to 181.
                StartFlash(slot, point, def.Duration);
            }

            // Clears run state left over from the slot's previous use.
            slot.Follow = null;
            slot.Moving = false;
            slot.Owner = owner;

            // SoundChance -1 always plays; otherwise it is a percentage. Example: 30 passes for
            // Range(0,100) values 0 to 29, that is 30 of 100.
            if (def.Sound > 0 && (def.SoundChance == -1 || UnityEngine.Random.Range(0, 100) < def.SoundChance))
            {
                if (Mw2Audio.Instance != null)
                {
                    Mw2Audio.Instance.Play(def.Sound, point);
                }
            }

            if (slot.Model == null)
            {
                return;
            }

            var t = slot.Model.transform;

            // Tracking explosions follow the struck unit.
            if ((def.Flags & 1) != 0)
            {
                if (hitUnit != null)
                {
                    slot.Follow = hitUnit;
                    // The model starts at the unit's position instead of the hit point, and Update
                    // keeps it there.
                    point = hitUnit.position;
                }
                else
                {
                    // No hit target: the effect runs for 181 ticks.
                    slot.Left = 181;
                }
            }

            // Bullet shot models (23-33) stand at the shooter's barrel.
            if (muzzle != null && id >= 23 && id <= 33)
            {
                // Shot models take the muzzle's rotation too; every other model is placed upright
                // at the point.
                t.SetPositionAndRotation(muzzle.position, muzzle.rotation);
            }
            else
            {
                t.SetPositionAndRotation(point, Quaternion.identity);
            }

            // Hit markers show only where the struck thing is in view: a hidden hit draws nothing,
            // though the effect still runs its course.
            slot.Model.SetActive(true);
            // Inactive children are included, so nested renderers also obey visible.
            foreach (var r in slot.Model.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = visible;
            }

            var anim = Mw2TextureAnimator.Instance;
            // Restarts the texture animation at frame 0 and sets its speed from the def's texture
            // mode.
            if (anim != null && slot.Key >= 0)
            {
                anim.Restart(slot.Key, 0);
                anim.SetSpeed(slot.Key, def.TextureMode);
            }
        }

        /// <summary>A flash light at the explosion (when multiple lights are on) and a ground glow beneath it.</summary>
        void StartLight(Vector3 point, int life)
        {
            // The object exists only to carry the light; without multiple lights it is destroyed
            // at once, but the ground glow is still queued.
            var go = new GameObject("MW2 explosion light");
            go.transform.SetParent(transform, false);
            go.transform.position = point;

            if (Mw2Options.MultipleLights)
            {
                var light = go.AddComponent<Mw2PointLight>();
                light.Radius = 200;
                light.Color = new Color(0.6f, 0.6f, 0.2f);
                _lights.Add(new FlashLight { Light = light, Life = life });
            }
            else
            {
                Destroy(go);
            }

            if (_glows.Count >= 64)
            {
                return;
            }

            // The glow sits at ground height under the point, not at the explosion's own height.
            _glows.Add(new Glow { Point = new Vector3(point.x, Mw2Ground.Height(point), point.z), Life = life });
        }

        /// <summary>A shot's glow from launch to its explosion: a ground glow, dark cyan by default, following the model.</summary>
        public void StartShotGlow(Transform shot, Color32? rgb)
        {
            // Unlike StartLight, a shot glow is not queued at all when multiple lights are off.
            if (!Mw2Options.MultipleLights || _glows.Count >= 64)
            {
                return;
            }

            var c = rgb ?? new Color32(0, 64, 64, 255);
            // Life -1 puts the glow in follow mode, and its fixed Scale of 2000 gives quad corners
            // 20 Unity units out and axis tips 30 units out.
            _glows.Add(new Glow
            {
                Shot = shot,
                Life = -1,
                Scale = 2000,
                Color = new Color(c.r / 255f, c.g / 255f, c.b / 255f),
            });
        }

        void StartFlash(Slot slot, Vector3 point, int duration)
        {
            // Without an atmosphere there is no flash, and _flashSlot stays unchanged.
            var a = Mw2Atmosphere.Instance;
            var cam = Camera.main;
            if (a == null)
            {
                return;
            }

            // A new flash replaces the current one only when it is nearer the camera.
            if (a.Flashing && cam != null)
            {
                var p = cam.transform.position;
                // Squared horizontal distances only; height is ignored. On a tie the current flash
                // is kept.
                var d = new Vector2(p.x - point.x, p.z - point.z).sqrMagnitude;
                var f = a.FlashPosition;
                if (new Vector2(f.x - p.x, f.z - p.z).sqrMagnitude <= d)
                {
                    return;
                }
            }

            a.Flash(point);
            _flashSlot = slot;
            // Rounds the duration down to an even tick count, for example 7 becomes 6.
            _flashFadeLeft = (duration >> 1) << 1;
        }

        void UpdateLights(int dt)
        {
            // Walks backwards so RemoveAt never skips an entry. Lights go once Time exceeds Life,
            // while glows below go once Time reaches Life.
            for (var i = _lights.Count - 1; i >= 0; i--)
            {
                var l = _lights[i];
                l.Time += dt;
                if (l.Life < l.Time)
                {
                    if (l.Light != null)
                    {
                        Destroy(l.Light.gameObject);
                    }

                    _lights.RemoveAt(i);
                }
            }

            for (var i = _glows.Count - 1; i >= 0; i--)
            {
                var g = _glows[i];
                if (g.Life < 0)
                {
                    // A shot still in flight: the glow follows the model until it is destroyed.
                    if (g.Shot == null)
                    {
                        _glows.RemoveAt(i);
                        continue;
                    }

                    // The glow lies on the ground below the shot.
                    var sp = g.Shot.position;
                    // Shot glows are pinned to height 0, not to the ground height used for
                    // explosion glows.
                    g.Point = new Vector3(sp.x, 0, sp.z);
                    continue;
                }

                g.Time += dt;
                if (g.Time >= g.Life)
                {
                    _glows.RemoveAt(i);
                    continue;
                }

                // Scale = 5000 - |(Life - Time*2)*5000/Life|: grows to full size at mid-life, then shrinks.
                g.Scale = 5000 - Mathf.Abs((g.Life - g.Time * 2) * 5000f / g.Life);
            }
        }

        void LateUpdate()
        {
            // Graphics.DrawMesh draws only for the current frame, so skipping here hides every
            // glow that frame.
            if (_glows.Count == 0 || !Mw2Options.MultipleLights)
            {
                return;
            }

            if (_glowMesh == null)
            {
                _glowMesh = new Mesh { name = "MW2 explosion glow" };
                _glowMesh.MarkDynamic();
                // Built once: alpha blending, no culling, no depth write, and the transparent
                // queue, so the patches lie over the ground without hiding each other.
                _glowMaterial = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
                _glowMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                _glowMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                _glowMaterial.SetInt("_Cull", (int)CullMode.Off);
                _glowMaterial.SetInt("_ZWrite", 0);
                _glowMaterial.renderQueue = 3000;
            }

            // A half-alpha ground patch of the light's colour around each glow, fading to its edge.
            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();
            foreach (var g in _glows)
            {
                // Skips follow-mode glows whose shot is already gone.
                if (g.Life >= 0 || g.Shot != null)
                {
                    var center = g.Shot != null ? new Vector3(g.Shot.position.x, 0, g.Shot.position.z) : g.Point;

                    var c = new Color(g.Color.r, g.Color.g, g.Color.b, 128 / 255f);
                    var c2 = new Color(g.Color.r, g.Color.g, g.Color.b, 0);
                    // o1 places the diagonal corners and o2 the axis tips, half as far again. With
                    // Scale 2000 that is 20 and 30 Unity units.
                    var o1 = g.Scale * Units;
                    var o2 = (g.Scale / 2f + g.Scale) * Units;

                    // Four quads around the centre, each reaching out to a point o2 along one axis.
                    foreach (var quad in new[]
                    {
                        new[] { center, center + new Vector3(o1, 0, -o1), center + new Vector3(o2, 0, 0), center + new Vector3(o1, 0, o1) },
                        new[] { center, center + new Vector3(-o1, 0, -o1), center + new Vector3(0, 0, -o2), center + new Vector3(o1, 0, -o1) },
                        new[] { center, center + new Vector3(-o1, 0, o1), center + new Vector3(-o2, 0, 0), center + new Vector3(-o1, 0, -o1) },
                        new[] { center, center + new Vector3(o1, 0, o1), center + new Vector3(0, 0, o2), center + new Vector3(-o1, 0, o1) },
                    })
                    {
                        var b = verts.Count;
                        for (var k = 0; k < 4; k++)
                        {
                            verts.Add(quad[k]);
                            colors.Add(k == 0 ? c : c2);
                        }

                        // Two triangles fan from the centre vertex across each kite.
                        tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                        tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
                    }
                }
            }

            _glowMesh.Clear();
            _glowMesh.SetVertices(verts);
            _glowMesh.SetColors(colors);
            _glowMesh.SetTriangles(tris, 0);
            // Vertices are already in world space under an identity matrix, so huge bounds keep
            // the mesh from being culled.
            _glowMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000);
            Graphics.DrawMesh(_glowMesh, Matrix4x4.identity, _glowMaterial, 0);
        }

        /// <summary>A normally distributed value scaled by 1024.</summary>
        internal static float Gauss()
        {
            // Box–Muller transform: two uniform values give one standard normal sample, which is
            // then multiplied by 1024.
            var u = 1f - UnityEngine.Random.value;
            var v = UnityEngine.Random.value;
            return Mathf.Sqrt(-2f * Mathf.Log(u)) * Mathf.Cos(2f * Mathf.PI * v) * 1024f;
        }

        /// <summary>A random throw: sideways speeds around zero, an upward bias, scaled down as gravity grows; a random spin.</summary>
        void Throw(out Vector3 velocity, out Vector3 spin)
        {
            // At the default gravity scale is 1024, so each sideways speed has a standard
            // deviation of 4 game units per tick and the upward speed averages 4. Doubling
            // PlanetGravity halves both.
            var scale = 1024f * (PlanetGravity / 0.0296f);
            velocity = new Vector3(Gauss() / scale * 4f, (Gauss() + 1024f) / scale * 4f, Gauss() / scale * 4f);
            // Each spin axis gets a standard deviation of 0.5 degrees per tick.
            spin = new Vector3(Gauss() * 0.5f / 1024f, Gauss() * 0.5f / 1024f, Gauss() * 0.5f / 1024f);
        }

        /// <summary>Throws an object part off as falling debris; false when too many pieces are already out.</summary>
        public bool ThrowPart(Transform node, Mw2LodGroup lods, float radius, Vector3 localCentre)
        {
            // Moving debris slots and moving parts count toward the same 128 limit; the part list
            // itself is also capped at 128, settled parts included.
            var inFlight = 0;
            foreach (var s in Slots)
            {
                if (s.Active && s.Moving)
                {
                    inFlight++;
                }
            }
            foreach (var p in _parts)
            {
                if (p.Moving)
                {
                    inFlight++;
                }
            }

            if (_parts.Count >= 128 || inFlight >= 128)
            {
                return false;
            }

            // Born stamps the current tick for the 1810-tick expiry in UpdateParts.
            var piece = new PartPiece { Node = node, Lods = lods, Radius = radius, LocalCentre = localCentre, Moving = true, Born = _now, Health = 16 };
            Throw(out piece.Velocity, out piece.Spin);

            // The node floats free in the world while it falls.
            node.SetParent(null, true);

            // The mesh's own collider takes hits while the piece is out.
            var mesh = Mw2LodGroup.NodeMesh(node, lods);
            if (mesh != null && mesh.TryGetComponent<MeshCollider>(out var mc))
            {
                mc.enabled = true;
            }

            _parts.Add(piece);
            return true;
        }

        /// <summary>Drops the given nodes from the thrown parts.</summary>
        internal void ReclaimUnitParts(System.Collections.Generic.HashSet<Transform> nodes)
        {
            // Removes the entries without hiding them or stopping their colliders.
            _parts.RemoveAll(p => nodes.Contains(p.Node));
        }

        /// <summary>Hits on a thrown part's collider: true when a piece was struck; each hit takes off its health.</summary>
        public bool HitPart(Collider collider, float damage)
        {
            if (collider == null)
            {
                return false;
            }

            // Walks backwards, dropping destroyed nodes on the way. IsChildOf also matches the
            // node itself, and only the first matching part takes the damage.
            for (var i = _parts.Count - 1; i >= 0; i--)
            {
                var p = _parts[i];
                if (p.Node == null)
                {
                    _parts.RemoveAt(i);
                }
                else if (collider.transform.IsChildOf(p.Node))
                {
                    DamagePart(i, damage);
                    return true;
                }
            }

            return false;
        }

        void UpdateParts(int dt)
        {
            for (var i = _parts.Count - 1; i >= 0; i--)
            {
                var p = _parts[i];
                if (p.Node == null)
                {
                    _parts.RemoveAt(i);
                    continue;
                }

                // 1810 ticks is 10 seconds at 181 ticks per second; settled parts stay until then
                // unless destroyed first.
                if (_now - p.Born > 1810)
                {
                    HidePart(p);
                    _parts.RemoveAt(i);
                    continue;
                }

                if (!p.Moving)
                {
                    continue;
                }

                // The centre is rebuilt from LocalCentre each step because the node rotates as it
                // falls.
                var centre = p.Node.TransformPoint(p.LocalCentre);
                if (StepDebris(p.Node, centre, ref p.Velocity, ref p.Spin, p.Radius, dt))
                {
                    // A settled part stops moving but stays in the list, where it can still be hit
                    // until it expires.
                    p.Moving = false;
                }
            }
        }

        /// <summary>Takes damage off a thrown part; once its health is gone it explodes at its centre and is hidden and
        /// dropped.</summary>
        void DamagePart(int index, float damage)
        {
            var p = _parts[index];
            p.Health -= damage;
            // Health that is exactly 0 survives. Starting from 16, one hit of 16 leaves the part
            // in place and any further damage destroys it.
            if (p.Health >= 0)
            {
                return;
            }

            var centre = p.Node.TransformPoint(p.LocalCentre);

            // Payload 7 falls through Spawn's switch unchanged, so this runs effect 7 at the
            // part's centre with no ground light.
            Spawn(7, centre);

            HidePart(p);
            _parts.RemoveAt(index);
        }

        void HidePart(PartPiece p)
        {
            // Only the node's own renderers and those of its direct children go dark.
            foreach (var r in p.Node.GetComponentsInChildren<Renderer>(true))
            {
                // Deeper descendants keep their renderers, but every collider in the subtree is
                // switched off below.
                if (r.transform == p.Node || r.transform.parent == p.Node)
                {
                    if (p.Lods != null)
                    {
                        p.Lods.Hide(r);
                    }
                    else
                    {
                        r.enabled = false;
                    }
                }
            }

            foreach (var c in p.Node.GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
            }
        }

        void Debris(Vector3 point, int count)
        {
            // Needs an entry at index 11 for the debris duration.
            if (Defs.Count <= 11)
            {
                return;
            }

            var made = 0;
            foreach (var s in Slots)
            {
                // Fills up to count idle effect-11 slots that have models; when the pool is short,
                // fewer pieces fly.
                if (made >= count)
                {
                    break;
                }

                if (s.Effect != 11 || s.Active || s.Model == null)
                {
                    continue;
                }

                s.Active = true;
                s.Left = Defs[11].Duration;
                s.Follow = null;
                s.Moving = true;

                Throw(out s.Velocity, out s.Spin);
                s.Model.transform.SetPositionAndRotation(point, Quaternion.identity);
                s.Model.SetActive(true);
                made++;
            }
        }

        void Update()
        {
            // The double keeps the fractional tick between frames. At 60 fps each frame adds about
            // 3.02 ticks, so dt is usually 3 with an occasional 4; at very high frame rates dt can
            // be 0 and the whole block below is skipped.
            _clock += Time.deltaTime * 181d;
            var now = (int)_clock;
            var dt = now - _now;
            _now = now;

            if (!Mw2Options.Particles)
            {
                // Turning particles off also removes smoke that is already running.
                _smoke.Clear();
            }

            if (dt > 0)
            {
                _lastDt = dt;
                if (_flashFadeLeft > 0)
                {
                    _flashFadeLeft -= dt;
                }

                UpdateLights(dt);
                UpdateParts(dt);

                // Per slot the order is: move debris, follow the unit, apply area damage, then
                // count down, so damage still lands on the step that ends the effect.
                foreach (var s in Slots)
                {
                    if (!s.Active)
                    {
                        continue;
                    }

                    if (s.Moving && s.Model != null)
                    {
                        MoveDebris(s, dt);
                    }

                    if (s.Follow != null && s.Model != null)
                    {
                        s.Model.transform.position = s.Follow.position;
                    }

                    if (s.Model != null && s.Effect < Defs.Count && Defs[s.Effect].AreaDamage)
                    {
                        AreaDamage(s, dt);
                    }

                    // The slot stays active while at least one tick is left.
                    s.Left -= dt;
                    if (s.Left >= 1)
                    {
                        continue;
                    }

                    // The flash-holding slot stays active, and its model visible, past its own end
                    // until the fade count reaches zero; only then is the flash ended.
                    if (s == _flashSlot)
                    {
                        // The slot holding the sun flash waits for the fade to end.
                        if (_flashFadeLeft > 0)
                        {
                            continue;
                        }

                        _flashSlot = null;
                        if (Mw2Atmosphere.Instance != null)
                        {
                            Mw2Atmosphere.Instance.EndFlash();
                        }
                    }

                    s.Active = false;
                    s.Moving = false;
                    s.Follow = null;
                    if (s.Model != null)
                    {
                        s.Model.SetActive(false);
                    }

                    var anim = Mw2TextureAnimator.Instance;
                    // Stops the texture animation and rewinds it to frame 0 so the next use starts
                    // clean.
                    if (anim != null && s.Key > 0)
                    {
                        anim.SetSpeed(s.Key, 0);
                        anim.Restart(s.Key, 0);
                    }
                }
            }

            for (var i = _smoke.Count - 1; i >= 0; i--)
            {
                var g = _smoke[i];
                // Age is counted in ticks, but the drift below is applied once per frame.
                var age = _now - g.Born;
                if (age >= g.Life)
                {
                    _smoke.RemoveAt(i);
                    continue;
                }

                // Each frame adds the fixed drift plus a random rise of 0 to 9 game units.
                g.Origin += g.Drift + new Vector3(0, UnityEngine.Random.Range(0, 10) * Units, 0);
                // Example: debris at age 30 gives 30/45 × 8 × 7/8 ≈ 4.67, so entry 4.
                var index = (int)(age / g.AgeScale * g.Table.Length * g.TableScale);
                g.Color = g.Table[Mathf.Clamp(index, 0, g.Table.Length - 1)];
            }
        }

        public static bool AreaDamageToUnits => Mw2Options.GameOptions.AreaDamageToUnits;

        /// <summary>Damage and heat within an effect's reach. Effects 22 and 35 are growing rings that always reach units;
        /// others reach units only when the game option allows it.</summary>
        void AreaDamage(Slot s, int dt)
        {
            var def = Defs[s.Effect];
            var centre = s.Model.transform.position;
            // Effects 22 and 35 widen with elapsed ticks at 28 and 24 game units per tick.
            // Example: effect 22 after 10 ticks reaches 10 × 28 × 0.01 = 2.8 Unity units.
            var reach = s.Effect == 22 ? (def.Duration - s.Left) * 28f * Units
                : s.Effect == 35 ? (def.Duration - s.Left) * 24f * Units
                : s.Radius;
            // Damage and heat scale with the tick step, so the per-tick rates hold whatever the
            // frame rate.
            float damage = dt * def.DamagePerTick;
            float heat = dt * def.HeatPerTick;

            if (AreaDamageToUnits || s.Effect == 22 || s.Effect == 35)
            {
                foreach (var unit in Mw2MechCombat.All.ToArray())
                {
                    if (unit == null || unit.Destroyed)
                    {
                        continue;
                    }

                    // A unit without a controller counts as 5 units wide. It is hit when its
                    // Origin lies within its size plus the reach.
                    var size = unit.TryGetComponent<Mw2MechController>(out var controller) ? controller.CollisionRadius : 5f;
                    if (Vector3.Distance(unit.Origin, centre) < size + reach)
                    {
                        unit.AreaHit(damage, heat, s.Owner);
                    }
                }
            }

            var targets = Mw2Destructible.All;
            // Destructibles are measured from their bounds centre, placed in the world through
            // BoundsFrame.
            for (var i = targets.Count - 1; i >= 0; i--)
            {
                var target = targets[i];
                if (target == null || target.Destroyed || target.BoundsFrame == null)
                {
                    continue;
                }

                if (Vector3.Distance(target.BoundsFrame.TransformPoint(target.BoundsCentre), centre) < target.Radius + reach)
                {
                    target.ApplyDamage(damage, s.Owner);
                }
            }

            for (var i = _parts.Count - 1; i >= 0; i--)
            {
                var p = _parts[i];
                if (p.Node == null)
                {
                    _parts.RemoveAt(i);
                    continue;
                }

                // Squared distances against the squared sum of radius and reach. DamagePart may
                // remove index i, which the backwards walk tolerates.
                if ((p.Node.TransformPoint(p.LocalCentre) - centre).sqrMagnitude <= (p.Radius + reach) * (p.Radius + reach))
                {
                    DamagePart(i, damage);
                }
            }
        }

        /// <summary>Moves a debris slot one step and trails smoke behind it until it settles.</summary>
        void MoveDebris(Slot s, int dt)
        {
            var t = s.Model.transform;
            var centre = t.position;
            // A debris slot uses its model's pivot as its centre.
            if (StepDebris(t, centre, ref s.Velocity, ref s.Spin, s.Radius, dt))
            {
                s.Moving = false;
                return;
            }

            // One smoke group along each step of the move.
            Mw2Effects.SmokeGroup.Start(this, centre, t.position - centre, true);
        }

        /// <summary>The falling-part integrator shared by debris slots and thrown object parts: the piece's bottom falls
        /// under gravity; a landing bounces at half the fall speed, on a coin flip halves it again and reverses and halves
        /// the sideways speed, and reverses and halves the spin. True once the piece settles.</summary>
        bool StepDebris(Transform t, Vector3 centre, ref Vector3 velocity, ref Vector3 spin, float radius, int dt)
        {
            // Works in game units on the piece's bottom, taken as half the radius below the
            // centre. Example: centre y 1.0 and radius 0.4 give 100 − 20 = 80.
            float y = centre.y / Units - radius / Units / 2f;
            var vy = velocity.y;
            var wasAbove = vy > 0;
            // Position after dt ticks under constant gravity: y + vy·dt − g·dt²/2.
            var py = y + (vy - PlanetGravity * dt * 0.5f) * dt;
            vy -= PlanetGravity * dt;

            var settled = false;

            // The ground is only checked once the updated speed is level or falling.
            float surface = vy <= 0 ? Mw2Ground.Height(centre) / Units : float.NegativeInfinity;
            if (vy <= 0 && py <= surface)
            {
                // A landing on the way up settles the piece.
                if (wasAbove)
                {
                    settled = true;
                }

                // So does a landing too slow to bounce again.
                if (vy > -0.5524862f)
                {
                    settled = true;
                }

                // The bottom snaps to the ground and bounces up at half speed. Example: vy −4
                // becomes 2, and on the coin flip 1, with the sideways speeds halved and reversed.
                py = surface;
                vy = -(vy / 2);
                if (UnityEngine.Random.Range(0, 2) != 0)
                {
                    vy /= 2;
                    velocity.x = -(velocity.x / 2);
                    velocity.z = -(velocity.z / 2);
                }

                spin = -(spin / 2);
            }

            velocity.y = vy;
            // Vertically the transform moves by the bottom's change, py − y, so a landing sets the
            // bottom exactly on the surface.
            t.position += new Vector3(velocity.x * dt, py - y, velocity.z * dt) * Units;
            t.Rotate(spin * dt, Space.Self);
            return settled;
        }

        /// <summary>Missile smoke: twenty points start along the missile's path and drift along a vector fixed at start,
        /// fading through the missile table over 90 ticks.</summary>
        public void Smoke(Vector3 start, Vector3 delta)
        {
            Mw2Effects.SmokeGroup.Start(this, start, delta, false);
        }

        void DrawSmoke(Camera cam)
        {
            // Only Camera.main draws smoke, and only when the palette has all 256 entries.
            if (_smoke.Count == 0 || cam != Camera.main || Palette == null || Palette.Length < 256)
            {
                return;
            }

            if (_smokeMaterial == null)
            {
                _smokeMaterial = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
                _smokeMaterial.SetInt("_Cull", (int)CullMode.Off);
            }

            // Each smoke point is a camera-facing quad whose size is kept in screen pixels, tinted from the palette.
            _smokeMaterial.SetPass(0);
            GL.PushMatrix();
            GL.LoadProjectionMatrix(cam.projectionMatrix);
            GL.modelview = cam.worldToCameraMatrix;
            GL.Begin(GL.QUADS);

            // World size of one pixel per unit of depth on a 480-pixel-high view. Example: at a
            // 60° field of view this is 2 × tan 30° / 480 ≈ 0.0024, so a 5-pixel quad at depth 100
            // is about 1.2 units across.
            var depthScale = 2 * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / 480f;
            var right = cam.transform.right;
            var up = cam.transform.up;

            foreach (var g in _smoke)
            {
                // Groups with their origin behind the camera are skipped whole; each remaining
                // point is then sized by its own depth.
                var depth = Vector3.Dot(g.Origin - cam.transform.position, cam.transform.forward);
                if (depth <= 0)
                {
                    continue;
                }

                // Nearer smoke draws wider, down to two pixels from 20000 units on.
                var metres = depth / Units;
                // Width drops 0.00025 pixels per game unit of depth from 5 and bottoms out at 2.
                // Example: depth 40 Unity units is 4000 game units, which gives 4 pixels.
                var width = metres <= 20000f ? Mathf.Max(2f, 5f - metres * 0.00025f) : 2f;

                // Palette index 208 is drawn as 223; every other index is drawn as it is.
                var color = g.Color == 208 ? 223 : g.Color;
                GL.Color(Palette[color]);
                foreach (var o in g.Offsets)
                {
                    var p = g.Origin + o;
                    var pointDepth = Vector3.Dot(p - cam.transform.position, cam.transform.forward);
                    if (pointDepth <= 0)
                    {
                        continue;
                    }

                    // Each quad spreads right and down from its point, so the point is its
                    // top-left corner.
                    var size = width * depthScale * pointDepth;
                    var dx = right * size;
                    var dy = up * size;
                    GL.Vertex(p);
                    GL.Vertex(p + dx);
                    GL.Vertex(p + dx - dy);
                    GL.Vertex(p - dy);
                }
            }

            // All groups go out in one GL quad batch under the camera's own matrices, pushed and
            // popped around the draw.
            GL.End();
            GL.PopMatrix();
        }
    }
}
