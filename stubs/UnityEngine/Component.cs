// Stand-in for Unity: Component (a part attached to a GameObject) and Behaviour (a component that
// can be enabled and disabled).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A part of a GameObject; its lookups forward to the GameObject it is attached to.</summary>
    public class Component : Object
    {
        internal GameObject _gameObject;

        /// <summary>The GameObject this component is attached to.</summary>
        public GameObject gameObject
        {
            get { return _gameObject; }
        }

        /// <summary>The Transform of the GameObject this component is attached to.</summary>
        public Transform transform
        {
            get { return _gameObject.transform; }
        }

        /// <summary>The GameObject's tag.</summary>
        public string tag
        {
            get { return _gameObject.tag; }
            set { _gameObject.tag = value; }
        }

        internal override string GetName()
        {
            return _gameObject.name;
        }

        internal override void SetName(string value)
        {
            _gameObject.name = value;
        }

        /// <summary>The first component of type T on the same GameObject, or null.</summary>
        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        /// <summary>Finds the first component of type T on the same GameObject; false when there is none.</summary>
        public bool TryGetComponent<T>(out T component)
        {
            return _gameObject.TryGetComponent(out component);
        }

        /// <summary>Every component of type T on the same GameObject.</summary>
        public T[] GetComponents<T>()
        {
            return _gameObject.GetComponents<T>();
        }

        /// <summary>The first component of type T on this object or its active children, depth first, or null.</summary>
        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        /// <summary>The first component of type T on this object or its children, depth first; inactive ones only when asked.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = _gameObject.GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        /// <summary>The first component of type T on this object or its parents, going up, on active objects only.</summary>
        public T GetComponentInParent<T>()
        {
            Transform t = _gameObject.transform;
            while ((object)t != null)
            {
                GameObject go = t._gameObject;
                if (go.activeInHierarchy)
                {
                    T found = go.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
                t = t._parent;
            }
            return default(T);
        }

        /// <summary>Every component of type T on this object and its active children, depth first.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            return _gameObject.GetComponentsInChildren<T>(false);
        }

        /// <summary>Every component of type T on this object and its children; inactive ones only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return _gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        /// <summary>Fills the list (cleared first) with the components of type T on this object and its active children.</summary>
        public void GetComponentsInChildren<T>(List<T> results)
        {
            results.Clear();
            _gameObject.CollectInChildren(results, false);
        }

        /// <summary>Removes the component from its GameObject; a script gets OnDisable and OnDestroy.</summary>
        internal override void DestroyNow()
        {
            if (_destroyed || _dying)
            {
                return;
            }
            if (this is MonoBehaviour mb)
            {
                Lifecycle.DeactivateComponent(mb);
                Lifecycle.StopCoroutines(mb);
                Lifecycle.SendDestroy(mb);
            }
            _destroyed = true;
            _gameObject._components.Remove(this);
        }
    }

    /// <summary>A component that can be switched on and off; scripts get OnEnable and OnDisable when it changes.</summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        /// <summary>
        /// Whether the component is on. On an active object a script that is switched on gets
        /// OnEnable, and one switched off gets OnDisable; Update stops while it is off.
        /// </summary>
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (this is MonoBehaviour mb)
                {
                    Lifecycle.EnabledChanged(mb);
                }
            }
        }

        /// <summary>True when the component is on and its GameObject is active in the hierarchy.</summary>
        public bool isActiveAndEnabled
        {
            get { return _enabled && !_destroyed && _gameObject.activeInHierarchy; }
        }
    }
}
