namespace MW2
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using static MW2.Formats.WeaponLook;
    using UnityEngine;

    /// <summary>
    /// A prefab out of another game's asset bundle, in the place a
    /// trigger puts it.
    ///
    /// Only what makes it look and sound goes over: its pictures, the
    /// lights built into it, and any sound it has to play by itself.
    /// The rest of what it could do is in it and is left out, being
    /// what was made for it, not for being dropped into this game.
    /// </summary>
    public static class Mw2ModPrefabs
    {
        /// <summary>
        /// The ones alive at once, for the whole game. Past this, one
        /// is not placed until an old one stops.
        /// </summary>
        public const int MaxAlive = 256;

        /// <summary>
        /// A bundle each, by path, none for one that has none this
        /// game can read.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> s_bundles =
            new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each prefab found, or nothing if it is not there.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_prefabs =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each problem reported once, however often the trigger
        /// goes off.
        /// </summary>
        private static readonly HashSet<string> s_reported =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// What is placed and still going, so the limit means what is
        /// there now and not what was.
        /// </summary>
        private static readonly List<Mw2ModPrefab> s_alive = new List<Mw2ModPrefab>();

        /// <summary>
        /// The ending a bundle built for this platform carries.
        /// </summary>
        public static string Ending
        {
            get
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                        return ".mac";
                    case RuntimePlatform.LinuxPlayer:
                    case RuntimePlatform.LinuxEditor:
                        return ".linux";
                    // Any platform not listed, Windows included, looks for .windows.
                    default:
                        return ".windows";
                }
            }
        }

        /// <summary>
        /// Everything placed and loaded is let go: the instances, the
        /// prefabs and the bundles.
        /// </summary>
        public static void Forget()
        {
            // A copy is walked, because Gone can take entries out of s_alive.
            foreach (Mw2ModPrefab p in s_alive.ToArray())
            {
                if (p != null)
                {
                    UnityEngine.Object.Destroy(p.gameObject);
                }
            }

            s_alive.Clear();
            s_prefabs.Clear();

            foreach (AssetBundle b in s_bundles.Values)
            {
                if (b != null)
                {
                    // Unloading with true also unloads every asset loaded from the bundle, so the
                    // cached prefabs could not be used again. s_prefabs is already cleared.
                    b.Unload(unloadAllLoadedObjects: true);
                }
            }

            s_bundles.Clear();
            // Cleared so problems are reported again after the next load.
            s_reported.Clear();
        }

        public static Mw2ModPrefab Place(
            PrefabLook look, Vector3 point, Quaternion rotation, Transform parent)
        {
            if (look == null)
            {
                return null;
            }

            // Destroyed instances show up as null. They are dropped here so the limit counts only
            // what is there now.
            s_alive.RemoveAll(p => p == null);

            if (s_alive.Count >= MaxAlive)
            {
                return null;
            }

            // A prefab that failed once is cached as null and not tried again until Forget.
            GameObject template = Prefab(look);
            if (template == null)
            {
                return null;
            }

            // Made under the sleeping holder, so none of its components wakes before Clean has
            // taken off what is not allowed.
            GameObject go = UnityEngine.Object.Instantiate(template, Holder().transform, worldPositionStays: false);
            go.name = template.name;

            // Clean runs before Mw2ModPrefab is added, so the new component is never among what it
            // takes off.
            Clean(go, look);

            var prefab = go.AddComponent<Mw2ModPrefab>();
            prefab.Setup(look);

            // Under the parent before its own size is set, so a
            // parent carrying a size is not doubled in.
            if (parent != null)
            {
                go.transform.SetParent(parent, worldPositionStays: false);
            }
            else
            {
                // Taken out of the holder even with no parent, or it would stay asleep under it.
                go.transform.SetParent(null, worldPositionStays: false);
            }

            go.transform.SetPositionAndRotation(point, rotation);
            // The template's own scale times look.Scale, as a local scale under the parent.
            go.transform.localScale = template.transform.localScale * look.Scale;

            if (!go.activeSelf)
            {
                // A prefab saved inactive is woken here as well.
                go.SetActive(true);
            }

            // Runs after waking, because a system on an inactive object does not play.
            StartParticles(go, look);

            // Added only once everything else has gone through, so a null return never counts
            // toward the limit.
            s_alive.Add(prefab);

            return prefab;
        }

        private static GameObject s_holder;

        /// <summary>
        /// Where an instance is made, before it is cleaned and placed.
        /// </summary>
        private static GameObject Holder()
        {
            if (s_holder == null)
            {
                // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
                // DontDestroyOnLoad keeps it across scene loads, and a lost holder is made again.
                s_holder = new GameObject("MW2 mod prefabs (waiting)")
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };

                // Asleep, so what is made under it does not wake until
                // it has been cleaned and placed.
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }

            return s_holder;
        }

        /// <summary>
        /// A prefab none of whose particle systems has Play On Awake
        /// would never show: its systems are started here, all but
        /// those another one emits.
        /// </summary>
        private static void StartParticles(GameObject go, PrefabLook look)
        {
            var systems = go.GetComponentsInChildren<ParticleSystem>(includeInactive: true);
            if (systems.Length == 0)
            {
                return;
            }

            foreach (ParticleSystem ps in systems)
            {
                // If any one system plays on awake, none of the others is started here either.
                if (ps.main.playOnAwake)
                {
                    // One that is meant to run starts when Awake does,
                    // and is left to it.
                    return;
                }
            }

            // One that others are born from runs them itself, through
            // its sub-emitters; those are not started here.
            var born = new HashSet<ParticleSystem>();
            foreach (ParticleSystem ps in systems)
            {
                for (int i = 0; i < ps.subEmitters.subEmittersCount; i++)
                {
                    ParticleSystem s = ps.subEmitters.GetSubEmitterSystem(i);
                    if (s != null)
                    {
                        born.Add(s);
                    }
                }
            }

            foreach (ParticleSystem ps in systems)
            {
                if (!born.Contains(ps))
                {
                    // withChildren is false because the children are in systems too, and each is
                    // started on its own.
                    ps.Play(withChildren: false);
                }
            }

            // Keyed with "play|" so it is reported apart from a load problem for the same bundle
            // and asset.
            Report(
                "play|" + look.Bundle + "|" + look.Asset,
                look.Asset + ": none of its particle systems has Play On Awake, so the "
                    + "game starts them (turn it on in the prefab to see the same in the "
                    + "Editor)",
                leftOut: false);
        }

        internal static void Gone(Mw2ModPrefab prefab)
        {
            s_alive.Remove(prefab);
        }

        private static GameObject Prefab(PrefabLook look)
        {
            // Bundle and asset together. The comparer ignores case, so names differing only in
            // case share one entry.
            string key = look.Bundle + "|" + look.Asset;
            if (s_prefabs.TryGetValue(key, out GameObject prefab))
            {
                return prefab;
            }

            AssetBundle bundle = Bundle(look.Bundle);
            if (bundle != null)
            {
                try
                {
                    prefab = bundle.LoadAsset<GameObject>(look.Asset);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                if (prefab == null)
                {
                    Report(key, Path.GetFileName(look.Bundle)
                        + ": no prefab \"" + look.Asset
                        + "\" in it (it has: "
                        + string.Join(", ", Names(bundle))
                        + ")");
                }
            }

            // Stored even when null, so a missing prefab is looked up and reported only once.
            s_prefabs[key] = prefab;
            return prefab;
        }

        private static AssetBundle Bundle(string path)
        {
            // The file with this platform's ending first, then the
            // name on its own.
            string file = File.Exists(path + Ending)
                ? path + Ending
                : File.Exists(path) ? path : null;

            if (file == null)
            {
                Report(path, Path.GetFileName(path)
                    + ": no bundle for this platform ("
                    + Path.GetFileName(path) + Ending
                    + " or " + Path.GetFileName(path) + ")");
                return null;
            }

            // Cached by the file actually found, so a path given with and without the ending
            // shares one bundle.
            if (s_bundles.TryGetValue(file, out AssetBundle bundle))
            {
                return bundle;
            }

            try
            {
                // Unity will not load the same bundle twice at once, so each file is loaded here
                // only once.
                bundle = AssetBundle.LoadFromFile(file);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            if (bundle == null)
            {
                Report(file, Path.GetFileName(file)
                    + ": not an asset bundle this game can read (made by another "
                    + "Unity version, or for another platform?)");
            }

            // A bundle that would not load is kept as null and is not tried again.
            s_bundles[file] = bundle;
            return bundle;
        }

        private static IEnumerable<string> Names(AssetBundle bundle)
        {
            foreach (string a in bundle.GetAllAssetNames())
            {
                // Unity gives asset names as full lower-case paths. Only the bare names are
                // listed.
                yield return Path.GetFileNameWithoutExtension(a);
            }
        }

        private static void Report(string key, string text, bool leftOut = true)
        {
            // Add returns false for a key already seen, so each problem is reported once until
            // Forget.
            if (!s_reported.Add(key))
            {
                return;
            }

            Mw2WeaponLooks.Say(
                leftOut ? text + " (the prefab is left out)" : text,
                error: true);
        }

        /// <summary>
        /// The components which make a prefab from another game
        /// look like that game's: what is in one that is none of
        /// these is taken off. Pictures, lights, sound and
        /// animation; nothing else.
        /// </summary>
        private static readonly Type[] Allowed = new Type[]
        {
            typeof(Transform),
            typeof(ParticleSystem),
            typeof(ParticleSystemRenderer),
            typeof(LineRenderer),
            typeof(TrailRenderer),
            typeof(MeshFilter),
            typeof(MeshRenderer),
            typeof(SkinnedMeshRenderer),
            typeof(BillboardRenderer),
            typeof(LODGroup),
            typeof(Animator),
            typeof(Animation),
            typeof(AudioSource),
            typeof(Light),                // read into Mw2ModLight, then taken off
        };

        /// <summary>
        /// Takes off everything that is not allowed, turns the
        /// prefab's lights into Mw2ModLight, and reports what went.
        /// </summary>
        private static void Clean(GameObject go, PrefabLook look)
        {
            var gone = new SortedSet<string>(StringComparer.Ordinal);

            // A script whose program the game does not have shows up
            // as nothing; those are counted.
            int missing = 0;
            // A script whose class is gone comes back as null. These are counted for the report
            // and not matched against Allowed.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null)
                {
                    missing++;
                }
            }

            if (missing > 0)
            {
                gone.Add(missing == 1
                    ? "1 script the game does not have"
                    : missing + " scripts the game does not have");
            }

            // Twice: one that another requires can only be taken off
            // once that one has gone.
            for (int pass = 0; pass < 2; pass++)
            {
                // Taken off at once with DestroyImmediate, so the object is stripped before it is
                // woken.
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null)
                    {
                        continue;
                    }

                    Type t = c.GetType();
                    // Only exact types match, so a class derived from an allowed one is taken off.
                    if (Array.IndexOf(Allowed, t) >= 0)
                    {
                        continue;
                    }

                    // A sorted set, so each type is named once, in order, however many copies
                    // there were.
                    gone.Add(t.Name);
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }

            // What the prefab lit itself: the light is off, and what
            // it would light with is put back in its place, brightening
            // with the lights of a weapon's effects instead.
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                // Directional and area lights are only taken off.
                if (l.type == LightType.Point || l.type == LightType.Spot)
                {
                    Mw2ModLight point = l.gameObject.AddComponent<Mw2ModLight>();
                    point.Color = l.color;
                    point.Intensity = l.intensity;
                    point.Range = l.range;
                    // A disabled light stays disabled, so it joins the shaders' list only if it is
                    // turned on later.
                    point.enabled = l.enabled;
                }

                // A spot one's cone is out of the question here; the
                // light itself goes either way.
                UnityEngine.Object.DestroyImmediate(l);
            }

            if (gone.Count > 0)
            {
                // The "clean|" key keeps this apart from the other reports for the same prefab. It
                // shows once per bundle and asset.
                Report(
                    "clean|" + look.Bundle + "|" + look.Asset,
                    look.Asset + ": only pictures and sound are used; taken off: "
                        + string.Join(", ", gone),
                    leftOut: false);
            }
        }
    }
}
