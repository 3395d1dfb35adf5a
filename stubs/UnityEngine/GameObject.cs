// Stand-in for Unity: GameObject, the holder of a Transform and components, with activation,
// component lookup and the built-in primitive shapes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The built-in shapes that CreatePrimitive makes.</summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    /// <summary>
    /// An object of the scene: a name, a tag, a layer, an active flag, a Transform and components.
    /// New GameObjects are active and sit at the root of the scene.
    /// </summary>
    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject made and not yet removed from the scene, in creation order.</summary>
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        private static bool s_allDirty;

        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        private readonly Transform _transform;

        /// <summary>Makes an active GameObject with a Transform at the scene's root.</summary>
        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            Transform.s_roots.Add(_transform);
            s_all.Add(this);
        }

        /// <summary>The Transform that every GameObject has.</summary>
        public Transform transform
        {
            get { return _transform; }
        }

        /// <summary>The tag; "Untagged" until set.</summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>The layer, 0 to 31, that physics masks test.</summary>
        public int layer { get; set; }

        /// <summary>The object's own active flag, whatever its parents are.</summary>
        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        /// <summary>True when the object and all its parents are active.</summary>
        public bool activeInHierarchy
        {
            get
            {
                GameObject go = this;
                while (true)
                {
                    if (!go._activeSelf)
                    {
                        return false;
                    }
                    Transform p = go._transform._parent;
                    if ((object)p == null)
                    {
                        return true;
                    }
                    go = p._gameObject;
                }
            }
        }

        /// <summary>
        /// Turns the object on or off. Components of the objects that become active get Awake (the
        /// first time) and OnEnable; those that become inactive get OnDisable and lose their coroutines.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            if (value)
            {
                _activeSelf = true;
                if (!was && activeInHierarchy)
                {
                    Lifecycle.Activate(_transform);
                }
            }
            else
            {
                if (was)
                {
                    Lifecycle.Deactivate(_transform);
                }
                _activeSelf = false;
            }
        }

        /// <summary>
        /// Adds a component. Components named by [RequireComponent] and missing are added first. On an
        /// active object a script gets Awake and, when enabled, OnEnable before this returns.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component of the given type, as AddComponent&lt;T&gt; does.</summary>
        internal Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return _transform;
            }
            foreach (RequireComponent req in (RequireComponent[])componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null)
                {
                    AddComponent(req.m_Type0);
                }
            }
            Component c = AddComponentQuiet(componentType);
            if (activeInHierarchy)
            {
                Lifecycle.ActivateComponent(c);
            }
            return c;
        }

        /// <summary>Makes and attaches a component without sending it any message.</summary>
        internal Component AddComponentQuiet(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Lifecycle.Register(mb);
            }
            return c;
        }

        /// <summary>The first component of type T on this object, or null.</summary>
        public T GetComponent<T>()
        {
            for (int i = 0; i < _components.Count; i++)
            {
                if (_components[i] is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        /// <summary>The first component of the given type on this object, or null.</summary>
        internal Component GetComponent(Type type)
        {
            for (int i = 0; i < _components.Count; i++)
            {
                if (type.IsInstanceOfType(_components[i]))
                {
                    return _components[i];
                }
            }
            return null;
        }

        /// <summary>Finds the first component of type T; false when there is none.</summary>
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>Every component of type T on this object.</summary>
        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            for (int i = 0; i < _components.Count; i++)
            {
                if (_components[i] is T found)
                {
                    list.Add(found);
                }
            }
            return list.ToArray();
        }

        /// <summary>Every component of type T on this object and its active children, depth first.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        /// <summary>Every component of type T on this object and its children, depth first; inactive ones only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        /// <summary>Appends the components of type T found in this hierarchy to a list, depth first.</summary>
        internal void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            Collect(_transform, list, includeInactive);
        }

        private static void Collect<T>(Transform t, List<T> list, bool includeInactive)
        {
            GameObject go = t._gameObject;
            if (!includeInactive && !go._activeSelf)
            {
                return;
            }
            List<Component> comps = go._components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (comps[i] is T found)
                {
                    list.Add(found);
                }
            }
            List<Transform> children = t._children;
            for (int i = 0; i < children.Count; i++)
            {
                Collect(children[i], list, includeInactive);
            }
        }

        /// <summary>Builds a primitive shape of unit size with a MeshFilter, a MeshRenderer and a matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = Primitives.Build(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    BoxCollider box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero;
                    box.size = Vector3.one;
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>().radius = 0.5f;
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        /// <summary>Destroys the object, its children and their components; they get OnDisable and OnDestroy.</summary>
        internal override void DestroyNow()
        {
            if (_destroyed || _dying)
            {
                return;
            }
            MarkDying(_transform);
            if (activeInHierarchy)
            {
                Lifecycle.Deactivate(_transform);
            }
            Lifecycle.SendDestroy(_transform);
            Transform parent = _transform._parent;
            if ((object)parent != null)
            {
                parent._children.Remove(_transform);
                _transform._parent = null;
            }
            else
            {
                Transform.s_roots.Remove(_transform);
            }
            MarkDestroyed(_transform);
            s_allDirty = true;
        }

        private static void MarkDying(Transform t)
        {
            t._gameObject._dying = true;
            foreach (Transform child in t._children)
            {
                MarkDying(child);
            }
        }

        private static void MarkDestroyed(Transform t)
        {
            GameObject go = t._gameObject;
            go._destroyed = true;
            foreach (Component c in go._components)
            {
                c._destroyed = true;
            }
            foreach (Transform child in t._children)
            {
                MarkDestroyed(child);
            }
        }

        /// <summary>Drops destroyed objects from the scene list.</summary>
        internal static void Compact()
        {
            if (s_allDirty)
            {
                s_all.RemoveAll(g => g._destroyed);
                s_allDirty = false;
            }
        }
    }
}
