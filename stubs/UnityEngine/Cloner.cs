// Stand-in for Unity: the copy of a GameObject hierarchy made by Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        /// <summary>
        /// Copies a GameObject with its children and components. Scripts get their serialized fields
        /// copied; engine components (colliders, renderers, cameras...) get all their settings copied.
        /// A reference to an object inside the copied hierarchy is turned into the copy. The copy
        /// gets Awake and OnEnable when it ends up active. The map pairs each original with its copy.
        /// </summary>
        internal static GameObject CloneGameObject(GameObject source, Transform parent, bool worldPositionStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            List<KeyValuePair<Component, Component>> components = new List<KeyValuePair<Component, Component>>();
            List<KeyValuePair<GameObject, bool>> active = new List<KeyValuePair<GameObject, bool>>();
            Transform src = source.transform;
            GameObject root = CloneTree(src, null, map, components, active);

            foreach (KeyValuePair<Component, Component> pair in components)
            {
                CopyComponent(pair.Key, pair.Value, map);
            }

            Transform rt = root.transform;
            root.name = source.name + "(Clone)";
            rt.localPosition = src.position;
            rt.localRotation = src.rotation;
            rt.localScale = src.lossyScale;
            if ((object)parent != null)
            {
                rt.SetParent(parent, worldPositionStays);
                if (!worldPositionStays)
                {
                    rt.localPosition = src.localPosition;
                    rt.localRotation = src.localRotation;
                    rt.localScale = src.localScale;
                }
            }

            foreach (KeyValuePair<GameObject, bool> pair in active)
            {
                pair.Key._activeSelf = pair.Value;
            }
            if (root.activeInHierarchy)
            {
                Lifecycle.Activate(rt);
            }
            return root;
        }

        /// <summary>Makes the GameObjects and components of the copy, inactive and without messages.</summary>
        private static GameObject CloneTree(Transform src, Transform cloneParent, Dictionary<Object, Object> map,
            List<KeyValuePair<Component, Component>> components, List<KeyValuePair<GameObject, bool>> active)
        {
            GameObject sgo = src.gameObject;
            GameObject go = new GameObject(sgo.name);
            go._activeSelf = false;
            active.Add(new KeyValuePair<GameObject, bool>(go, sgo._activeSelf));
            go.tag = sgo.tag;
            go.layer = sgo.layer;
            go.hideFlags = sgo.hideFlags;
            map[sgo] = go;
            Transform t = go.transform;
            map[src] = t;
            t.localPosition = src.localPosition;
            t.localRotation = src.localRotation;
            t.localScale = src.localScale;
            if ((object)cloneParent != null)
            {
                t.SetParent(cloneParent, false);
            }
            foreach (Component c in sgo._components)
            {
                if (c is Transform || c._destroyed)
                {
                    continue;
                }
                Component copy = go.AddComponentQuiet(c.GetType());
                map[c] = copy;
                components.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in src._children)
            {
                CloneTree(child, t, map, components, active);
            }
            return go;
        }

        /// <summary>Copies the state of one component into its copy.</summary>
        private static void CopyComponent(Component from, Component to, Dictionary<Object, Object> map)
        {
            Type type = from.GetType();
            if (from is Behaviour b)
            {
                ((Behaviour)to)._enabled = b._enabled;
            }
            if (type.Assembly != typeof(Object).Assembly)
            {
                foreach (FieldInfo f in Serialization.FieldsOf(type))
                {
                    f.SetValue(to, Serialization.DeepCopy(f.GetValue(from), f.FieldType, map, 0));
                }
                return;
            }
            // An engine component: every setting it keeps is copied, with references remapped and
            // arrays and lists copied so the two do not share them.
            for (Type t = type; t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(to, CopyEngineValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyEngineValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
            {
                Object mapped;
                return map.TryGetValue(o, out mapped) ? mapped : value;
            }
            if (value is Array array && array.Rank == 1)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    object item = copy.GetValue(i);
                    Object mapped;
                    if (item is Object io && map.TryGetValue(io, out mapped))
                    {
                        copy.SetValue(mapped, i);
                    }
                }
                return copy;
            }
            if (value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value)
                {
                    Object mapped;
                    copy.Add(item is Object io && map.TryGetValue(io, out mapped) ? mapped : item);
                }
                return copy;
            }
            return value;
        }
    }
}
