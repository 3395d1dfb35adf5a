namespace MW2
{
    using System.Collections.Generic;
    using static MW2.Formats.WeaponLook;
    using UnityEngine;
    using Rendering = UnityEngine.Rendering;

    /// <summary>
    /// The beam a modded weapon draws. It starts at the gun and grows
    /// out to where it hits; when the weapon stops, it stays there and
    /// goes out. A weapon that lets go at once looks the same: the
    /// beam runs to where it hits and goes out.
    /// </summary>
    public class Mw2ModLaser : MonoBehaviour
    {
        /// <summary>
        /// The most beams drawn at once, for the whole game. A game
        /// that fires more goes without them.
        /// </summary>
        public const int MaxFlashes = 48;

        /// <summary>
        /// The most light sources at once, for the whole game; every
        /// beam's lights count for it.
        /// </summary>
        public const int MaxLights = 32;

        /// <summary>
        /// How long a beam keeps growing at most, when what fired it
        /// has gone wrong; so a beam is never left behind running.
        /// </summary>
        private const float SafetySeconds = 15f;

        /// <summary>
        /// One pulse of the beam: its mesh, its lights, and when it
        /// starts.
        /// </summary>
        private sealed class Flash
        {
            public Mw2ModLaser Owner;
            public float Start = -1f;
            public bool Growing;
            public GameObject Go;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public readonly List<Mw2ModLight> Lights = new List<Mw2ModLight>();
            public float Seed;
            public bool Done;
        }

        /// <summary>
        /// Shared by every beam. Eviction at MaxFlashes goes by this list, oldest first, while each
        /// beam walks only its own _mine.
        /// </summary>
        private static readonly List<Flash> s_flashes = new List<Flash>();
        private static int s_lights;
        private static Material s_material;
        private static MaterialPropertyBlock s_block;

        private readonly List<Flash> _mine = new List<Flash>();
        private LaserLook _look;
        private Vector3 _from;
        private Vector3 _direction;
        private Vector3 _head;
        private Mw2ModWeaponView.Muzzle _muzzle;
        private Transform _shot;
        private bool _ended;
        private bool _instant;
        private float _fired;
        /// <summary>
        /// The time the beam ended, and below zero until then. The pulses that have not started are
        /// timed from it.
        /// </summary>
        private float _origin = -1f;

        public static Mw2ModLaser Fire(
            LaserLook look,
            Mw2ModWeaponView.Muzzle from,
            Vector3 direction,
            float reach,
            Transform shot,
            Mw2MechCombat owner)
        {
            // A direction shorter than about 0.0001, or no muzzle, gives no beam and returns null.
            if (direction.sqrMagnitude < 1e-8f || from == null)
            {
                return null;
            }

            direction.Normalize();
            Vector3 from_point = from.Position;

            var go = new GameObject("mod laser");
            Mw2ModLaser laser = go.AddComponent<Mw2ModLaser>();

            laser._look = look;
            laser._muzzle = from;
            laser._from = from_point;
            laser._direction = direction;
            laser._shot = shot;
            laser._fired = Time.time;
            // Only this exact word makes a beam instant. Any other Reach grows.
            laser._instant = look.Reach == "instant";

            if (laser._instant)
            {
                // It reaches where it hits at once, so there is
                // nothing to sweep out towards it.
                laser._head = Aim(owner, from_point, direction, reach);
                // Ending here, before any flash exists, leaves no flash growing, so every pulse is
                // timed from this moment in LateUpdate.
                laser.End(laser._head);
            }
            else
            {
                // Growing out: until the shot hits, or runs to the
                // end of the weapon's reach.
                laser._head = shot != null ? shot.position : from_point;

                Flash first = laser.Add();
                first.Start = laser._fired;
                first.Growing = true;
            }

            // Makes the count up to Pulses. A growing beam already has its first flash; an instant
            // one starts from none. With Pulses at 0, an instant beam has no flash and is
            // destroyed by the LateUpdate below.
            for (int i = laser._mine.Count; i < look.Pulses; i++)
            {
                laser.Add();
            }

            // One frame drawn here, so it does not appear from the
            // origin for a frame after being made.
            laser.LateUpdate();
            return laser;
        }

        /// <summary>
        /// Stop at <paramref name="point"/>, and go out.
        /// </summary>
        public void End(Vector3 point)
        {
            if (_ended)
            {
                return;
            }

            _ended = true;
            _head = point;
            _origin = Time.time;
        }

        /// <summary>
        /// How far a shot really goes: it stops at the first target it
        /// hits, or where it first goes under the ground below the
        /// zero level, whichever comes first; otherwise it goes its
        /// full length.
        /// </summary>
        internal static Vector3 Aim(Mw2MechCombat owner, Vector3 from, Vector3 direction, float reach)
        {
            var end = reach;

            bool Below(float i)
            {
                Vector3 p = from + direction * i;
                // A point counts only if it is under the zero level and more than 0.25 below the
                // ground height there, so a beam skimming the surface does not stop on it.
                return p.y < 0f && p.y < Mw2Ground.Height(p) - 0.25f;
            }

            // A target hit shortens end first, so the ground search only runs up to that hit.
            if (owner != null && owner.FirstHit(from, direction, reach, out Mw2ShotHit hit))
            {
                end = Mathf.Min(end, hit.distance);
            }

            // Then the ground: coarse steps up to the end, then the
            // crossing is narrowed down.
            const float probe = 4f;
            // The first point checked is 4 m out. A dip below ground narrower than one 4 m step
            // can be passed over.
            for (float i = probe; i < end; i += probe)
            {
                if (!Below(i))
                {
                    continue;
                }

                float lo = i - probe;
                float hi = i;
                // Twelve halvings of a 4 m step narrow the crossing to about 1 mm (4 / 4096).
                for (int step = 0; step < 12; step++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Below(mid))
                    {
                        hi = mid;
                    }
                    else
                    {
                        lo = mid;
                    }
                }

                // hi is always a point found below, so the beam ends just under the surface, not
                // just above it.
                end = hi;
                break;
            }

            return from + direction * end;
        }

        /// <summary>
        /// Another flash. They overlap when pulses come faster than
        /// they grow apart, or while the last is still going out.
        /// </summary>
        private Flash Add()
        {
            // Each flash gets its own _Seed, so overlapping pulses of one beam hand the shader
            // different values.
            var f = new Flash { Owner = this, Seed = Mw2WeaponLooks.RandomValue() * 50f };

            f.Go = new GameObject("mod laser flash");
            f.Go.transform.SetParent(transform, false);

            f.Mesh = new Mesh { name = "mod laser" };
            f.Mesh.MarkDynamic();
            f.Go.AddComponent<MeshFilter>().sharedMesh = f.Mesh;

            f.Renderer = f.Go.AddComponent<MeshRenderer>();
            f.Renderer.sharedMaterial = Material();
            f.Renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            f.Renderer.receiveShadows = false;
            // Hidden until Draw has built its mesh, so an empty mesh is never shown.
            f.Renderer.enabled = false;

            _mine.Add(f);
            s_flashes.Add(f);

            // One the whole game has enough: the oldest goes now.
            while (s_flashes.Count > MaxFlashes)
            {
                // Finish takes the flash out of s_flashes, so this loop ends. The flash may belong
                // to another beam, which then skips it as Done.
                Finish(s_flashes[0]);
            }

            return f;
        }

        private static Material Material()
        {
            if (s_material != null)
            {
                return s_material;
            }

            Shader shader = Shader.Find("MW2/ModBeam");
            if (shader == null)
            {
                Debug.LogWarning("MW2 mods: the laser shader MW2/ModBeam is missing");
                shader = Shader.Find("Sprites/Default");
            }

            // Made once and shared by every flash. Colours and sizes differ per flash only through
            // the property block.
            var m = new Material(shader)
            {
                name = "mod laser",
                hideFlags = HideFlags.DontSave,
            };

            s_material = m;
            return m;
        }

        private static void Finish(Flash f)
        {
            // Eviction, fading out and OnDestroy can each reach the same flash. This makes any
            // later call do nothing, so s_lights is not counted down twice.
            if (f.Done)
            {
                return;
            }

            f.Done = true;
            s_flashes.Remove(f);

            foreach (Mw2ModLight l in f.Lights)
            {
                if (l != null)
                {
                    Destroy(l.gameObject);
                    // Only lights still present are counted down, matching the count kept up in
                    // PlaceLights.
                    s_lights--;
                }
            }

            f.Lights.Clear();

            if (f.Mesh != null)
            {
                Destroy(f.Mesh);
            }

            if (f.Go != null)
            {
                Destroy(f.Go);
            }
        }

        private void OnDestroy()
        {
            foreach (Flash f in _mine)
            {
                Finish(f);
            }
        }

        private void LateUpdate()
        {
            float now = Time.time;

            // The gun itself, so it goes with a turret that turns
            // while this is out.
            if (_muzzle != null)
            {
                _from = _muzzle.Position;
            }

            if (!_ended)
            {
                // This is Unity's null check, so a shot destroyed since the last frame also ends
                // the beam, at the last head seen.
                if (_shot != null)
                {
                    _head = _shot.position;
                }
                else
                {
                    // A held beam with nothing to follow: it ends
                    // where it is.
                    End(_head);
                }
            }

            // Nothing gets away with growing without end.
            if (!_ended && now - _fired > SafetySeconds)
            {
                End(_head);
            }

            float life = _look.FlashTime;
            bool any = false;

            for (int i = 0; i < _mine.Count; i++)
            {
                Flash f = _mine[i];
                // The list never shrinks, so a flash's index, which sets its start time, stays
                // fixed.
                if (f.Done)
                {
                    continue;
                }

                // Once the beam has ended, the growing flash starts
                // going out from that moment.
                if (f.Growing && _ended)
                {
                    f.Growing = false;
                    f.Start = _origin;
                }

                // The other pulses follow from that moment, one
                // interval apart.
                if (!f.Growing && f.Start < 0f && _origin >= 0f)
                {
                    // Example: a beam ended at 10 s with Interval 0.05 starts the flash at index 2
                    // at 10.1 s.
                    f.Start = _origin + i * _look.Interval;
                }

                // A flash still waiting to start counts as live, so the beam is not destroyed
                // before its later pulses show.
                any = true;

                if (f.Start < 0f || now < f.Start)
                {
                    f.Renderer.enabled = false;
                    continue;
                }

                // Full while growing; then 1 down to nothing, over
                // its life from when it goes.
                float age = now - f.Start;
                // Example: with FlashTime 0.5, a flash 0.25 s after its start has progress 0.5.
                float progress = f.Growing ? 1f : 1f - age / life;

                if (progress <= 0f)
                {
                    Finish(f);
                    continue;
                }

                // How far it has faded in; the first along counts
                // from the shot.
                float appear = _look.Appear > 0f
                    ? Mathf.Clamp01(
                        (now - (i == 0 ? _fired : f.Start)) / _look.Appear)
                    : 1f;

                // Example: with Appear 0.1, 0.05 s after it began, appear is 0.5. It sets both the
                // shader's intensity and the lights.
                Draw(f, progress, appear);
            }

            // Every flash done: gone.
            if (!any)
            {
                Destroy(gameObject);
            }
        }

        private void Draw(Flash f, float progress, float appear)
        {
            Vector3 to = _head;
            float length = Vector3.Distance(_from, to);
            // Below 1 cm there is no direction to build a strip along, and BuildStrip's division
            // by length is never reached.
            if (length < 0.01f)
            {
                f.Renderer.enabled = false;
                return;
            }

            BuildStrip(f.Mesh, _from, to, length, _look.Width * _look.Room * 0.5f);

            // One block serves every flash. SetPropertyBlock copies its values, and Clear keeps
            // one flash's values from carrying into the next.
            s_block ??= new MaterialPropertyBlock();
            MaterialPropertyBlock block = s_block;
            block.Clear();

            var look = _look;
            var core = look.Core;
            block.SetColor("_Color", new Color(core.R, core.G, core.B, 1f));
            block.SetColor("_OutlineColor",
                new Color(look.Color.R, look.Color.G, look.Color.B, 1f));

            // _HalfHeight grows with Room while _Thickness and _OutlineThickness are divided by
            // it, so these three must change together.
            block.SetFloat("_HalfHeight", look.Width * look.Room * 0.5f);
            block.SetFloat("_Thickness", 1f / look.Room);
            block.SetFloat("_OutlineThickness", look.Halo / look.Room);
            block.SetFloat("_Glow", look.Glow);
            block.SetFloat("_OutlineGlow", look.HaloGlow);
            block.SetFloat("_Energy", look.Waver);
            block.SetFloat("_Roughness", look.Roughness);
            block.SetFloat("_Frequency", look.Frequency);
            block.SetFloat("_Speed", look.Speed);
            block.SetFloat("_Strands", look.Strands);
            block.SetFloat("_StrandDifference", look.StrandDifference);
            block.SetFloat("_Progress", progress);
            block.SetFloat("_Thin", look.Thin);
            block.SetFloat("_BreakUp", look.BreakUp);
            block.SetFloat("_Dim", look.Dim);
            // Kept above zero, so the shader is never handed an edge of 0.
            block.SetFloat("_EdgeSize", Mathf.Max(look.Edge, 0.0001f));
            // NoiseScaleX = length / Ripple gives every beam the same
            // noise density regardless of range.
            block.SetFloat("_NoiseScaleX", length / look.Ripple);
            block.SetFloat("_Seed", f.Seed);
            block.SetFloat("_Intensity", appear);

            // Faded near the gun, over the look's near range.
            block.SetVector("_NearFade", new Vector4(look.NearFrom, look.NearTo, 0f, 0f));
            f.Renderer.SetPropertyBlock(block);
            f.Renderer.enabled = true;

            // The lights take the same fade as the beam: progress times appear.
            PlaceLights(f, to, length, progress * appear);
        }

        /// <summary>
        /// A quad for every stretch of the beam, both edges on the
        /// line itself; the shader gives it its width.
        /// </summary>
        private static void BuildStrip(
            Mesh mesh, Vector3 from, Vector3 to, float length, float halfHeight)
        {
            // A stretch for every 15 metres, and never more than
            // MaxLights of them.
            int n = Mathf.Clamp(Mathf.CeilToInt(length / 15f), 1, MaxLights);
            // Example: a 100 m beam makes 7 stretches, 16 vertices and 42 indices. Past 480 m,
            // each stretch grows longer than 15 m.
            var v = new Vector3[(n + 1) * 2];
            var nrm = new Vector3[v.Length];
            var uv = new Vector2[v.Length];

            Vector3 toward = (to - from) / length;

            for (int i = 0; i <= n; i++)
            {
                float f01 = i / (float)n;
                Vector3 p = Vector3.LerpUnclamped(from, to, f01);

                // Both edges share one point. The uv's y of 0 or 1 tells which side, and the
                // normal holds the beam's direction.
                v[i * 2] = v[i * 2 + 1] = p;
                nrm[i * 2] = nrm[i * 2 + 1] = toward;
                uv[i * 2] = new Vector2(f01, 0f);
                uv[i * 2 + 1] = new Vector2(f01, 1f);
            }

            var tris = new int[n * 6];
            for (int i = 0; i < n; i++)
            {
                int at = i * 2;
                int t = i * 6;
                // Two triangles per stretch, joining one pair of vertices to the next.
                tris[t + 0] = at;
                tris[t + 1] = at + 1;
                tris[t + 2] = at + 2;
                tris[t + 3] = at + 1;
                tris[t + 4] = at + 3;
                tris[t + 5] = at + 2;
            }

            mesh.Clear();
            mesh.vertices = v;
            mesh.normals = nrm;
            mesh.uv = uv;
            mesh.triangles = tris;

            var bounds = new Bounds((from + to) * 0.5f, Vector3.zero);
            bounds.Encapsulate(from);
            bounds.Encapsulate(to);
            // Expand adds to the full size, so each side grows by halfHeight.
            bounds.Expand(halfHeight * 2f);

            // The mesh itself has no width; the bounds carry it, so
            // the beam is not culled while it is on screen.
            mesh.bounds = bounds;
        }

        /// <summary>
        /// The beam's own lights, matched with it: every so many
        /// metres along, as bright as the beam is, and gone with it.
        /// </summary>
        private void PlaceLights(Flash f, Vector3 to, float length, float strength)
        {
            BeamLights lights = _look.Lights;
            if (lights == null || lights.Max <= 0 || lights.Range <= 0f || lights.Intensity <= 0f)
            {
                return;
            }

            // With no spacing given, lights sit two ranges apart, so their reaches just meet.
            float spacing = lights.Spacing > 0f ? lights.Spacing : 2f * lights.Range;
            // Example: a 30 m beam with spacing 10 and Max 6 wants 4 lights. It always wants at
            // least 2 unless Max is 1.
            int want = lights.Max == 1
                ? 1
                : Mathf.Clamp(Mathf.CeilToInt(length / spacing) + 1, 2, lights.Max);

            // Lights are only ever added, so a beam that shortens keeps the most it has had,
            // spread closer together. The game-wide MaxLights can leave a flash with fewer than it
            // wants.
            while (f.Lights.Count < want && s_lights < MaxLights)
            {
                var go = new GameObject("mod laser light");
                go.transform.SetParent(f.Go.transform, false);

                var point = go.AddComponent<Mw2ModLight>();
                Rgba c = lights.Color ?? _look.Color;
                // Colour and range are fixed when a light is made. Only position and intensity
                // change after that.
                point.Color = new Color(c.R, c.G, c.B);
                point.Range = lights.Range;

                f.Lights.Add(point);
                s_lights++;
            }

            int count = f.Lights.Count;

            // They are spread evenly along the beam, a little in from
            // the gun and from the far end; a single one sits at the
            // far end.
            float nearest = Mathf.Min(length * 0.1f, 2f);

            for (int i = 0; i < count; i++)
            {
                // Example: a 30 m beam with one light puts it 28 m out, 2 m short of the far end.
                float f01 = count == 1 ? 1f : i / (float)(count - 1);
                float along = length > nearest * 2f
                    ? nearest + (length - nearest * 2f) * f01
                    : length * f01;

                f.Lights[i].transform.position =
                    _from + (to - _from) * (along / length);
                f.Lights[i].Intensity = lights.Intensity * strength;
            }
        }
    }
}
