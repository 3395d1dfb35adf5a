// Stand-in for Unity: UnityEngine.Object, the base of every engine object, with Unity's null rule,
// deferred destruction, cloning and the object searches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Flags that hide an object from the editor or keep it out of saved scenes; the player only keeps them.</summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    /// <summary>Whether an object search also returns objects on inactive GameObjects.</summary>
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    /// <summary>Order of the results of an object search.</summary>
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    /// <summary>
    /// Base class of every object the engine knows. An object that was destroyed compares equal to
    /// null and converts to false, while the C# reference itself stays valid.
    /// </summary>
    public class Object
    {
        private static int s_nextInstanceId;

        internal int _instanceId;
        internal bool _destroyed;
        internal bool _destroyQueued;
        internal bool _dying;
        private string _name = "";

        /// <summary>Objects whose Destroy waits for the end of the current frame, in call order.</summary>
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();

        public Object()
        {
            _instanceId = NextInstanceId();
        }

        internal static int NextInstanceId()
        {
            return System.Threading.Interlocked.Decrement(ref s_nextInstanceId);
        }

        /// <summary>The object's name; a component shares the name of its GameObject.</summary>
        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName()
        {
            return _name;
        }

        internal virtual void SetName(string value)
        {
            _name = value ?? "";
        }

        /// <summary>Editor visibility and save flags; kept only.</summary>
        public HideFlags hideFlags { get; set; }

        /// <summary>A number unique to this object for the whole run (negative, as for objects made at run time).</summary>
        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>True while the object has not been destroyed.</summary>
        internal bool IsAlive
        {
            get { return !_destroyed; }
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>A destroyed object or a null reference counts as null.</summary>
        private static bool IsNull(Object o)
        {
            return (object)o == null || o._destroyed;
        }

        /// <summary>Two objects are equal when they are the same live object, or when both are null or destroyed.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        /// <summary>An object converts to true while it exists and has not been destroyed.</summary>
        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        /// <summary>
        /// Destroys the object at the end of the current frame: a GameObject with its children and
        /// components, a component alone, or an asset such as a mesh. Until then it stays usable.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj._destroyQueued || obj is Transform)
            {
                return;
            }
            obj._destroyQueued = true;
            s_pendingDestroy.Add(obj);
        }

        /// <summary>Destroys the object at once, calling OnDisable and OnDestroy as Destroy does at the frame's end.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj) || obj is Transform)
            {
                return;
            }
            obj.DestroyNow();
        }

        /// <summary>Carries out a destruction; GameObject and Component add their own steps.</summary>
        internal virtual void DestroyNow()
        {
            _destroyed = true;
        }

        /// <summary>Runs the destructions that were asked for during the frame, including ones asked for meanwhile.</summary>
        internal static void RunPendingDestroys()
        {
            for (int i = 0; i < s_pendingDestroy.Count; i++)
            {
                Object o = s_pendingDestroy[i];
                if (!o._destroyed)
                {
                    o.DestroyNow();
                }
            }
            s_pendingDestroy.Clear();
        }

        /// <summary>Without scenes there is nothing to survive: a no-op.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Copies an object. A GameObject is copied with its whole hierarchy, its components and their
        /// serialized fields, and references into the copied hierarchy point at the copies; a
        /// component copies its GameObject and returns the matching component; other objects copy
        /// their data. The copy of a GameObject is named after the original with "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                return Instantiate(original, null, true);
            }
            Object o = original.CloneObject();
            o.name = original.name + "(Clone)";
            return (T)o;
        }

        /// <summary>
        /// Copies a GameObject (or a component's GameObject) under a parent. With worldPositionStays
        /// the copy keeps the original's place in the world; without it the original's local place is
        /// taken relative to the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject;
            if ((object)source == null && original is Component comp)
            {
                source = comp.gameObject;
            }
            if ((object)source == null)
            {
                return Instantiate(original);
            }
            Dictionary<Object, Object> map;
            GameObject copy = Cloner.CloneGameObject(source, parent, worldPositionStays, out map);
            if (original is GameObject)
            {
                return copy as T;
            }
            return map[original] as T;
        }

        /// <summary>
        /// Makes a copy of a non-GameObject object for Instantiate. The default copies every field
        /// as it is; types whose data must not be shared (Mesh) override it.
        /// </summary>
        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy._instanceId = NextInstanceId();
            copy._destroyed = false;
            copy._destroyQueued = false;
            copy._dying = false;
            return copy;
        }

        /// <summary>The first live object of type T (on an active GameObject), or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        /// <summary>The first live object of type T, also on inactive GameObjects when asked, or null.</summary>
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (T found in Enumerate<T>(findObjectsInactive == FindObjectsInactive.Include))
            {
                return found;
            }
            return null;
        }

        /// <summary>Every live object of type T, also on inactive GameObjects when asked.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> list = new List<T>(Enumerate<T>(findObjectsInactive == FindObjectsInactive.Include));
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                list.Sort((a, b) => a._instanceId.CompareTo(b._instanceId));
            }
            return list.ToArray();
        }

        /// <summary>Every live object of type T on active GameObjects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        /// <summary>
        /// The GameObjects and components of the running scene, in creation order. Other objects
        /// (meshes, materials, textures) are not searched.
        /// </summary>
        private static IEnumerable<T> Enumerate<T>(bool includeInactive) where T : Object
        {
            List<GameObject> all = GameObject.s_all;
            for (int i = 0; i < all.Count; i++)
            {
                GameObject go = all[i];
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (go is T asT)
                {
                    yield return asT;
                    continue;
                }
                List<Component> comps = go._components;
                for (int j = 0; j < comps.Count; j++)
                {
                    if (comps[j] is T c && !c._destroyed)
                    {
                        yield return c;
                    }
                }
            }
        }
    }

    /// <summary>Base class for data objects that live outside GameObjects.</summary>
    public class ScriptableObject : Object
    {
    }
}
