using System;
using System.Collections.Generic;
using System.IO;
using MW2.Formats;
using UnityEngine;
using UnityEngine.Rendering;

namespace MW2
{
    /// <summary>
    /// Draws the glow, the sparks, the light and the effect object that an active mod puts on
    /// a weapon's muzzle flash and impact, and tells the player about the mods' effect files.
    /// <para>
    /// The look a weapon keeps is asked for once and remembered - until the mod files change.
    /// </para>
    /// </summary>
    public class Mw2WeaponLooks : MonoBehaviour
    {
        /// <summary>
        /// Also where Say puts its lines on screen; null before start-up and again once the host is
        /// destroyed.
        /// </summary>
        static Mw2WeaponLooks s_host;

        // ----- looks -----

        static readonly Dictionary<string, WeaponLook> s_cache =
            new Dictionary<string, WeaponLook>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Unit looks keyed by the paths tried.</summary>
        static readonly Dictionary<string, MechLook> s_mechCache =
            new Dictionary<string, MechLook>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What every shot draws from - not Unity's shared random.</summary>
        static readonly System.Random s_random = new System.Random();
        public static float RandomValue() => (float)s_random.NextDouble();

        /// <summary>Errors already said about - a bad file costs one message, not one per shot.</summary>
        static readonly HashSet<string> s_reported =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static readonly Dictionary<string, Material> s_materials =
            new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

        // ----- start-up and changes -----

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start()
        {
            // Only one host: a second call leaves the first one in place.
            if (s_host != null)
                return;

            // Its own object, kept out of the hierarchy and alive across scenes.
            var host = new GameObject("MW2 weapon looks");
            host.hideFlags = HideFlags.HideInHierarchy;
            DontDestroyOnLoad(host);
            s_host = host.AddComponent<Mw2WeaponLooks>();

            // OnDestroy removes these views only while they are still these kinds, so a view that
            // other code installs later is kept.
            Mw2WeaponView.Current = new Mw2ModWeaponView();
            Mw2UnitView.Current = new Mw2ModUnitView();

            // When the mods change, the looks go too. A look kept from before would answer
            // for a mod that is no longer there.
            Mw2Mods.Changed += Forget;
            Mw2ModRules.Apply();
            Mw2Lang.Apply();
        }

        void OnDestroy()
        {
            // Only the host undoes the set-up; any other instance of this component leaves it
            // alone.
            if (s_host != this)
                return;
            s_host = null;
            Mw2Mods.Changed -= Forget;
            if (Mw2WeaponView.Current is Mw2ModWeaponView)
                Mw2WeaponView.Current = null;
            if (Mw2UnitView.Current is Mw2ModUnitView)
                Mw2UnitView.Current = null;
        }

        /// <summary>Forgets every look and lets the next shot ask again. Named so outside code
        /// can do it after it changed the mods folder by itself.</summary>
        public static void Forget()
        {
            // The same clearing as a reload on change, but without reloading the catalog or
            // reporting the files.
            s_cache.Clear();
            s_mechCache.Clear();
            s_reported.Clear();
            s_materials.Clear();
            Mw2ModPrefabs.Forget();
            Mw2ModRules.Apply();
            Mw2Lang.Apply();
            // A null signature makes the next poll take the disk as it is then as its baseline, so
            // a change the caller already made is not reloaded a second time.
            if (s_host != null)
                s_host._signature = null;
        }

        /// <summary>The look a weapon kept - null if no active mod puts one on it.</summary>
        public static WeaponLook Get(WeaponDef def)
        {
            // A null or unnamed weapon has no look and leaves nothing in the cache.
            if (def == null || string.IsNullOrEmpty(def.Name))
                return null;
            // A stored null counts as found: a weapon with no look is not searched for again until
            // the caches are cleared.
            if (s_cache.TryGetValue(def.Name, out WeaponLook found))
                return found;

            string path = null;
            try
            {
                path = Mw2Mods.Catalog.ResolveFirst(WeaponLook.Paths(def.Name, def.ProjectileType));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("MW2 mods: " + ex.Message); // the original looks are used
            }

            // A catalog that throws leaves the path null, and that null is cached like any other
            // miss.
            found = path != null ? Read(path) : null;
            s_cache[def.Name] = found;
            return found;
        }

        /// <summary>The look a unit kept - null if no active mod puts one on it.</summary>
        public static MechLook Get(Mw2MechCombat unit)
        {
            if (unit == null)
                return null;
            var paths = MechLook.Paths(unit.ModelName, unit.Tons, unit.GamepieceType);
            // The candidate paths joined make the key, so units with the same model name, tonnage
            // and type share one entry; paths "a" and "b" give "a|b".
            string key = string.Join("|", paths);
            if (s_mechCache.TryGetValue(key, out MechLook found))
                return found;

            string path = null;
            try
            {
                path = Mw2Mods.Catalog.ResolveFirst(paths);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("MW2 mods: " + ex.Message); // the original looks are used
            }

            found = path != null ? ReadMech(path) : null;
            s_mechCache[key] = found;
            return found;
        }

        static MechLook ReadMech(string path)
        {
            string shown = Shown(path);
            try
            {
                var look = MechLook.Parse(File.ReadAllText(path), path);
                // Warnings are told on the first read of a path since the caches were last
                // cleared; ReportAll reads again after clearing, so they are told once per change.
                if (s_reported.Add(path))
                {
                    foreach (string soft in look.Warnings)
                        Say(shown + ": " + soft, error: true);
                }
                return look;
            }
            catch (Exception ex) when (ex is MiniJson.Error || ex is IOException
                || ex is UnauthorizedAccessException)
            {
                if (s_reported.Add(path)) // the same broken file is not told every frame
                    Say(shown + ": " + ex.Message + " (the original look is used)", error: true);
                return null;
            }
        }

        static WeaponLook Read(string path)
        {
            string shown = Shown(path);
            try
            {
                var look = WeaponLook.Parse(File.ReadAllText(path), path);
                if (s_reported.Add(path))
                {
                    foreach (string soft in look.Warnings)
                        Say(shown + ": " + soft, error: true);
                }
                return look;
            }
            catch (Exception ex) when (ex is MiniJson.Error || ex is IOException
                || ex is UnauthorizedAccessException)
            {
                if (s_reported.Add(path)) // the same broken file is not told every frame
                    Say(shown + ": " + ex.Message + " (the original look is used)", error: true);
                return null;
            }
        }

        /// <summary>The way a file is named to the player: its mod's folder and the path inside
        /// it - the full path where no mod holds it.</summary>
        public static string Shown(string path)
        {
            var mod = Mw2Mods.Catalog.OwnerOf(path);
            // The path must lie under the mod's folder with one separator after it, which
            // Substring drops. Folder ".../mods/Foo" and path
            // ".../mods/Foo/effects/weapons/x.json" give "Foo/effects/weapons/x.json".
            return mod == null
                ? path
                : Path.GetFileName(mod.Folder) + "/" + path.Substring(mod.Folder.Length + 1).Replace('\\', '/');
        }

        // ----- drawing -----

        public static void Muzzle(WeaponLook look, Vector3 point, Vector3 direction)
            => Flash(look?.Muzzle, point, direction, "muzzle");

        public static void Impact(WeaponLook look, Vector3 point, Vector3 direction)
            => Flash(look?.Impact, point, direction, "impact");

        static void Flash(WeaponLook.FlashLook f, Vector3 point, Vector3 direction, string name)
        {
            // LookRotation has no answer for a zero vector, so an unknown direction points up.
            if (direction.sqrMagnitude < 1e-8f)
                direction = Vector3.up;
            Flash(f, point, direction, Quaternion.LookRotation(direction.normalized), name);
        }

        /// <summary>The rotation given is the prefab's own, so a caller can set it apart from
        /// the direction the sparks fly.</summary>
        public static void Flash(WeaponLook.FlashLook f, Vector3 point, Vector3 direction,
            Quaternion prefabRotation, string name)
        {
            if (f == null)
                return;
            // Checked again because callers can reach this overload directly.
            if (direction.sqrMagnitude < 1e-8f)
                direction = Vector3.up;

            if (f.Light != null)
                Light(f.Light, point, parent: null);

            if (f.Flash != null && f.Flash.Size > 0f)
                Sprite(f.Flash, point, name);

            if (f.Sparks != null && f.Sparks.Count > 0)
                Sparks(f.Sparks, point, direction.normalized, name);

            if (f.Prefab != null)
                Mw2ModPrefabs.Place(f.Prefab, point, prefabRotation, parent: null);
        }

        /// <summary>A point light with the look's color, intensity and range. On its own it lives
        /// for the look's time; with a parent it lives as long as the parent does.</summary>
        public static Mw2ModLight Light(WeaponLook.LightLook l, Vector3 point, Transform parent)
        {
            // Callers get null here and must allow for it.
            if (l.Range <= 0f || l.Intensity <= 0f)
                return null; // a light that lights nothing
            var go = new GameObject("mod light");
            if (parent != null)
                go.transform.SetParent(parent, false);
            // Set after parenting, so the light sits at the world point given, whatever the
            // parent's transform.
            go.transform.position = point;
            var light = go.AddComponent<Mw2ModLight>();
            light.Color = ToColor(l.Color);
            light.Intensity = l.Intensity;
            light.Range = l.Range;
            // A light riding on something lives as long as it does.
            light.Life = parent != null ? 0f : Mathf.Max(l.Time, 0.01f);
            return light;
        }

        /// <summary>A burst of one billboard texture over the whole interval.</summary>
        static void Sprite(WeaponLook.SpriteLook s, Vector3 point, string name)
        {
            ParticleSystemRenderer renderer;
            var ps = NewParticles("mod " + name + " flash", point, Quaternion.identity, 1,
                s.Texture, out renderer);
            var main = ps.main;
            main.duration = s.Time;
            main.startLifetime = s.Time;
            main.startSpeed = 0f;
            main.startSize = s.Size;
            main.startColor = ToColor(s.Color);
            // a random turn about the view axis
            main.startRotation = (float)(s_random.NextDouble() * Math.PI * 2.0);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Grow can be below 1: the size runs from the start size to Grow times it, the
            // curve scaled by the larger of the two.
            float boost = Mathf.Max(1f, s.Grow);
            // Grow 3: boost 3, curve 1/3 to 1, times 3 gives 1x to 3x. Grow 0.5: boost 1, curve 1
            // to 0.5. Grow 0 shrinks the flash to nothing.
            size.size = new ParticleSystem.MinMaxCurve(boost,
                AnimationCurve.Linear(0f, 1f / boost, 1f, s.Grow / boost));

            // The gradient multiplies the start color, so the flash keeps its color and only its
            // alpha runs from full to none.
            Fade(ps, Color.white, new Color(1f, 1f, 1f, 0f));

            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            ps.gameObject.SetActive(true);
        }

        /// <summary>Streaks thrown from the point along the direction, fading from the look's
        /// color to its end color.</summary>
        static void Sparks(WeaponLook.SparksLook s, Vector3 point, Vector3 direction, string name)
        {
            ParticleSystemRenderer renderer;
            var ps = NewParticles("mod " + name + " sparks",
                point, Quaternion.LookRotation(direction), s.Count, s.Texture, out renderer);
            var main = ps.main;
            // The one burst is at time 0; the short duration lets the system stop, and remove
            // itself, as soon as the sparks have died.
            main.duration = 0.05f;
            // Each spark draws 60% to 100% of the look's life, 30% to 100% of its speed and 60% to
            // 100% of its size: speed 10 gives 3 to 10.
            main.startLifetime = new ParticleSystem.MinMaxCurve(s.Life * 0.6f, s.Life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(s.Speed * 0.3f, s.Speed);
            main.startSize = new ParticleSystem.MinMaxCurve(s.Size * 0.6f, s.Size);
            // the color over the lifetime does the tinting - the particle's own is white
            main.startColor = Color.white;
            main.gravityModifier = s.Gravity;

            var shape = ps.shape;
            shape.enabled = true;
            // From 179 on the cone would be nearly full anyway, and the 90-degree cap below could
            // never reach it, so the sphere is used instead.
            if (s.Spread >= 179f)
            {
                shape.shapeType = ParticleSystemShapeType.Sphere; // all around
            }
            else
            {
                // Spread is a diameter - spread 45 is a 22.5-degree cone. Unity's cone is
                // its half-angle, and above 90 it flares sideways instead.
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = Mathf.Min(s.Spread * 0.5f, 90f);
            }
            shape.radius = 0.05f;

            Fade(ps, ToColor(s.Color), ToColor(s.EndColor));

            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.04f;  // a streak per metre per second
            renderer.lengthScale = 1.5f;     // and a touch longer than that
            ps.gameObject.SetActive(true);
        }

        /// <summary>A one-shot particle system that removes its GameObject once it has played.</summary>
        static ParticleSystem NewParticles(string name, Vector3 point, Quaternion rotation, int count,
            string texture, out ParticleSystemRenderer renderer)
        {
            var go = new GameObject(name);
            go.SetActive(false); // so it does not play before the modules are set
            go.transform.SetPositionAndRotation(point, rotation);

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            // Play starts when Sprite or Sparks activate the object; left inactive it never plays
            // and never removes itself.
            main.playOnAwake = true;
            main.maxParticles = Mathf.Max(1, count);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.stopAction = ParticleSystemStopAction.Destroy; // runs after the last particle dies

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // Burst counts are shorts: the count is held to 1..32767, and zero still gives one
            // particle.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(count, 1, short.MaxValue)) });

            var shape = ps.shape;
            shape.enabled = false; // overridden by Sparks, which needs the cone

            renderer = go.GetComponent<ParticleSystemRenderer>();
            // Systems with the same texture share one cached material.
            renderer.sharedMaterial = Material(texture, Builtin.Glow);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return ps;
        }

        /// <summary>A color and alpha gradient over the particle's lifetime.</summary>
        static void Fade(ParticleSystem ps, Color from, Color to)
        {
            var module = ps.colorOverLifetime;
            module.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(from.a, 0f), new GradientAlphaKey(to.a, 1f) });
            module.color = gradient;
        }

        public static Color ToColor(WeaponLook.Rgba c) => new Color(c.R, c.G, c.B, c.A);

        // ----- materials -----

        /// <summary>The textures drawn where a look names none. The beam is bright along its
        /// middle and falls off across it; the glow is a round falloff - a ball of light.</summary>
        public enum Builtin { Beam, Glow }

        /// <summary>Cached by the file's path until the mods change.</summary>
        public static Material Material(string texturePath, Builtin builtin)
        {
            // A texture that fails to load is cached under its own path with the built-in texture,
            // so its error is told once until the caches are cleared.
            string key = texturePath ?? "builtin:" + builtin;
            // A destroyed Material compares equal to null in Unity, so it is made again instead of
            // handed out.
            if (s_materials.TryGetValue(key, out Material m) && m != null)
                return m;

            // A shader not found stays null and is looked for again with the next new material;
            // until then Sprites/Default draws.
            if (s_shader == null)
                s_shader = Shader.Find("MW2/ModGlow");

            Texture2D texture = null;
            if (texturePath != null)
            {
                try
                {
                    // LoadImage replaces the 2x2 size and the format with the picture's own.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    texture.name = Path.GetFileName(texturePath);
                    texture.wrapMode = TextureWrapMode.Clamp;
                    if (!texture.LoadImage(File.ReadAllBytes(texturePath)))
                    {
                        Say(Shown(texturePath) + ": not a picture the game can read", true);
                        texture = null;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Say(Shown(texturePath) + ": " + ex.Message, true);
                    texture = null;
                }
            }

            if (texture == null)
                texture = builtin == Builtin.Beam ? BeamTexture() : GlowTexture();

            m = new Material(s_shader != null ? s_shader : Shader.Find("Sprites/Default"))
            {
                name = "mod glow " + texture.name,
                mainTexture = texture
            };
            s_materials[key] = m;
            return m;
        }

        /// <summary>64x32, white, solid along the middle and fading across it; it fades in over
        /// the first third of its length and out at the very end.</summary>
        static Texture2D BeamTexture()
        {
            // Built once for the process: Forget clears the materials but not these textures, and
            // DontSave keeps them from being saved or unloaded as unused.
            if (s_beamTexture != null)
                return s_beamTexture;
            var t = new Texture2D(64, 32, TextureFormat.RGBA32, mipChain: false)
            {
                name = "mod beam",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            var pixels = new Color32[64 * 32];
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++)
            {
                // 0 at the edges, 1 on the middle rows: row 0 gives 0.03125, row 15 gives 0.96875.
                float a = 1f - Mathf.Abs((y + 0.5f) / 32f * 2f - 1f);   // across the beam
                float u = (x + 0.5f) / 64f;                             // along it
                // Ramps up over the first 35% and down over the last 4%: column 0 gives about
                // 0.02, column 63 about 0.2, and u from 0.35 to 0.96 gives 1.
                float along = Mathf.Clamp01(u / 0.35f) * Mathf.Clamp01((1f - u) / 0.04f);
                // a*a*(3-2a) is smoothstep: 0.5 stays 0.5, and both ends flatten out.
                float v = a * a * (3f - 2f * a) * along;
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(v * 255f));
            }
            t.SetPixels32(pixels);
            t.Apply();
            s_beamTexture = t;
            return t;
        }

        /// <summary>64x64, white, full in the middle and gone at the edge - the roundest flash
        /// there is without a texture to ship.</summary>
        static Texture2D GlowTexture()
        {
            if (s_glowTexture != null)
                return s_glowTexture;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: false)
            {
                name = "mod glow",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float dx = (x + 0.5f) / 64f * 2f - 1f;
                float dy = (y + 0.5f) / 64f * 2f - 1f;
                // 1 at the middle, 0 on the edge circle and in the corners; squared, the centre
                // pixels get alpha 244 and those halfway out 64.
                float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(r * r * 255f));
            }
            t.SetPixels32(pixels);
            t.Apply();
            s_glowTexture = t;
            return t;
        }

        static Texture2D s_beamTexture, s_glowTexture;
        static Shader s_shader;

        // ----- change over -----

        string _signature;
        float _nextPoll;

        void Update()
        {
            // Real time, so polling goes on while the game is paused through the time scale.
            if (Time.realtimeSinceStartup < _nextPoll)
                return;
            _nextPoll = Time.realtimeSinceStartup + 0.5f;

            string signature = Signature();
            // The first poll only records the baseline: nothing is reloaded at start-up.
            if (_signature == null)
            {
                _signature = signature;
                return;
            }
            if (signature == _signature)
                return;

            // The steps below match Forget but keep this new signature; Forget would null it, and
            // a change made before the next poll would then become the baseline instead of being
            // reloaded.
            _signature = signature;
            // The catalog is reloaded before the caches are cleared, so the next Get and ReportAll
            // resolve against the new set of mods.
            Mw2Mods.Reload();
            s_cache.Clear();
            s_mechCache.Clear();
            s_reported.Clear();
            s_materials.Clear();
            Mw2ModPrefabs.Forget();
            Mw2ModRules.Apply();
            Mw2Lang.Apply();
            // Runs after s_reported is cleared, so every file's warnings and errors are told once
            // again. Its reads are not cached; the next shot reads the file again but says nothing
            // twice.
            ReportAll();
        }

        /// <summary>Every file in the folders an active mod can draw from, with its length and
        /// its write time.</summary>
        static string Signature()
        {
            var sb = new System.Text.StringBuilder();
            ModCatalog catalog;
            try
            {
                catalog = Mw2Mods.Catalog;
            }
            catch (Exception) { return ""; } // no catalog - nothing to compare
            foreach (var mod in catalog.Active)
            {
                // The id is part of it, so turning a mod on or off is seen even when it has no
                // files here.
                sb.Append(mod.Id).Append('|');
                // Only these three folders are watched; a change elsewhere in a mod brings no
                // reload.
                foreach (string area in new[] { "effects", "rules", "lang" })
                {
                    string root = Path.Combine(mod.Folder, area);
                    try
                    {
                        // A folder that can't be read is left out of the signature; once it can be
                        // read again, that counts as a change.
                        if (!Directory.Exists(root))
                            continue;
                        foreach (var file in new DirectoryInfo(root)
                            .EnumerateFiles("*", SearchOption.AllDirectories))
                        {
                            // A rewrite that keeps both the length and the write time is not seen.
                            sb.Append(file.FullName).Append(':')
                              .Append(file.Length).Append(':')
                              .Append(file.LastWriteTimeUtc.Ticks).Append(';');
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>After a change: reads every weapon and unit effect file of the active mods
        /// again, so the warnings and errors of each are told, and says how many there are.</summary>
        static void ReportAll()
        {
            var catalog = Mw2Mods.Catalog;
            int weapons = 0, units = 0;
            foreach (var mod in catalog.Active)
                foreach (string name in mod.Files)
                {
                    if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Mod file names use '/' on every platform; it becomes the local separator
                    // only for the path.
                    string path = Path.Combine(mod.Folder,
                        name.Replace('/', Path.DirectorySeparatorChar));
                    if (name.StartsWith("effects/weapons/", StringComparison.OrdinalIgnoreCase))
                    {
                        weapons++;
                        Read(path);
                    }
                    else if (name.StartsWith("effects/mechs/", StringComparison.OrdinalIgnoreCase))
                    {
                        units++;
                        ReadMech(path);
                    }
                }
            if (weapons + units == 0)
                Say("Weapon effects reloaded: no effect files in the active mods", false);
            else
                Say("Weapon effects reloaded: " + FileCount(weapons)
                    + (units > 0 ? ", unit effects: " + FileCount(units) : ""), false);
        }

        /// <summary>A line for the player - and into the Console, because the one who did the
        /// import can not always see the screen.</summary>
        public static void Say(string text, bool error)
        {
            if (error)
                Debug.LogWarning("MW2 mods: " + text);
            else
                Debug.Log("MW2 mods: " + text);
            // Before the host exists or after it is gone, a line goes only to the Console.
            if (s_host == null)
                return;
            s_host._messages.Add(new Message { Text = text, Error = error,
                Until = Time.realtimeSinceStartup + (error ? 12f : 4f) });
            // At most ten lines; the oldest go first.
            while (s_host._messages.Count > 10)
                s_host._messages.RemoveAt(0);
        }

        /// <summary>
        /// FileCount(1) gives "1 file", FileCount(3) gives "3 files".
        /// </summary>
        internal static string FileCount(int n) => n + (n == 1 ? " file" : " files");

        struct Message { public string Text; public bool Error; public float Until; }

        readonly List<Message> _messages = new List<Message>();

        GUIStyle _style, _shadow;

        void OnGUI()
        {
            if (_messages.Count == 0)
                return;
            float now = Time.realtimeSinceStartup;
            // Expired lines are dropped on every event, but drawing happens only on Repaint.
            _messages.RemoveAll(m => m.Until < now);
            if (_messages.Count == 0 || Event.current.type != EventType.Repaint)
                return;

            // A fiftieth of the screen height, held to 11..24: 1080 gives 21, 480 gives 11, 1440
            // gives 24.
            int size = Mathf.Clamp(Screen.height / 50, 11, 24);
            // Built here because GUI.skin can only be read inside OnGUI, and built again only when
            // the size changes.
            if (_style == null || _style.fontSize != size)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    wordWrap = true,
                    richText = false   // a file name could hold something that reads as a tag
                };
                // The shadow is its own copy, so the color set on _style for each line below
                // leaves it black.
                _shadow = new GUIStyle(_style) { normal = { textColor = Color.black } };
            }
            GUI.depth = -1000; // on top of everything

            float y = 8f, w = Screen.width * 0.6f;
            foreach (var m in _messages)
            {
                var content = new GUIContent(m.Text);
                float h = _style.CalcHeight(content, w);
                // The shadow sits 2 pixels right of and below the text.
                _shadow.Draw(new Rect(10, y + 2, w, h), content, false, false, false, false);
                _style.normal.textColor = m.Error ? new Color32(255, 70, 60, 255)
                                                  : new Color32(236, 236, 236, 255);
                _style.Draw(new Rect(8, y, w, h), content, false, false, false, false);
                y += h + 2;
            }
        }
    }
}
