// Stand-in for Unity: the life cycle of scripts, shared by GameObject, Behaviour and the frame loop:
// message lookup, Awake/OnEnable/OnDisable/OnDestroy and the execution order.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        /// <summary>The message methods a script type declares (private, public or inherited), null where absent.</summary>
        internal sealed class Messages
        {
            internal Action<MonoBehaviour> Awake;
            internal Action<MonoBehaviour> OnEnable;
            internal Func<MonoBehaviour, object> Start;
            internal Action<MonoBehaviour> Update;
            internal Action<MonoBehaviour> LateUpdate;
            internal Action<MonoBehaviour> OnGUI;
            internal Action<MonoBehaviour> OnDisable;
            internal Action<MonoBehaviour> OnDestroy;
            internal Action<MonoBehaviour> OnApplicationQuit;
            internal Action<MonoBehaviour> OnPreRender;
            internal Action<MonoBehaviour> OnPostRender;
            internal int Order;
        }

        private static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();
        private static long s_nextSeq;
        private static bool s_behavioursDirty;

        /// <summary>Every script, ordered by [DefaultExecutionOrder] and then by creation.</summary>
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        /// <summary>Scripts whose Start has not run yet.</summary>
        internal static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();

        /// <summary>The cached messages of a script type.</summary>
        internal static Messages MessagesOf(Type type)
        {
            Messages m;
            if (s_messages.TryGetValue(type, out m))
            {
                return m;
            }
            m = new Messages
            {
                Awake = Action(type, "Awake"),
                OnEnable = Action(type, "OnEnable"),
                Start = Function(type, "Start"),
                Update = Action(type, "Update"),
                LateUpdate = Action(type, "LateUpdate"),
                OnGUI = Action(type, "OnGUI"),
                OnDisable = Action(type, "OnDisable"),
                OnDestroy = Action(type, "OnDestroy"),
                OnApplicationQuit = Action(type, "OnApplicationQuit"),
                OnPreRender = Action(type, "OnPreRender"),
                OnPostRender = Action(type, "OnPostRender"),
            };
            DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            m.Order = order != null ? order.order : 0;
            s_messages[type] = m;
            return m;
        }

        /// <summary>The parameterless method of that name on the type or a base below MonoBehaviour.</summary>
        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null && !mi.IsGenericMethodDefinition)
                {
                    return mi;
                }
            }
            return null;
        }

        private static Action<MonoBehaviour> Action(Type type, string name)
        {
            MethodInfo mi = Find(type, name);
            if (mi == null)
            {
                return null;
            }
            ParameterExpression p = Expression.Parameter(typeof(MonoBehaviour), "b");
            Expression call = Expression.Call(Expression.Convert(p, type), mi);
            return Expression.Lambda<Action<MonoBehaviour>>(call, p).Compile();
        }

        private static Func<MonoBehaviour, object> Function(Type type, string name)
        {
            MethodInfo mi = Find(type, name);
            if (mi == null)
            {
                return null;
            }
            ParameterExpression p = Expression.Parameter(typeof(MonoBehaviour), "b");
            Expression call = Expression.Call(Expression.Convert(p, type), mi);
            Expression body = mi.ReturnType == typeof(void)
                ? (Expression)Expression.Block(call, Expression.Constant(null, typeof(object)))
                : Expression.Convert(call, typeof(object));
            return Expression.Lambda<Func<MonoBehaviour, object>>(body, p).Compile();
        }

        /// <summary>Calls a message; an exception it throws is logged as Debug.LogException does, and play goes on.</summary>
        internal static void Send(MonoBehaviour b, Action<MonoBehaviour> message)
        {
            if (message == null)
            {
                return;
            }
            try
            {
                message(b);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Enters a new script into the execution order and the list of scripts waiting for Start.</summary>
        internal static void Register(MonoBehaviour b)
        {
            b._seq = ++s_nextSeq;
            b._messages = MessagesOf(b.GetType());
            int order = b._messages.Order;
            int lo = 0;
            int hi = s_behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (s_behaviours[mid]._messages.Order <= order)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            s_behaviours.Insert(lo, b);
            s_pendingStart.Add(b);
        }

        /// <summary>Awake (the first time) and then OnEnable when the component is enabled and its object active.</summary>
        internal static void ActivateComponent(Component c)
        {
            MonoBehaviour b = c as MonoBehaviour;
            if ((object)b == null || b._destroyed)
            {
                return;
            }
            if (!b._awoken)
            {
                b._awoken = true;
                Send(b, b._messages.Awake);
            }
            if (!b._destroyed && b._enabled && !b._enabledCalled && b._gameObject.activeInHierarchy)
            {
                b._enabledCalled = true;
                Send(b, b._messages.OnEnable);
            }
        }

        /// <summary>OnDisable for a script whose OnEnable ran.</summary>
        internal static void DeactivateComponent(MonoBehaviour b)
        {
            if (b._enabledCalled)
            {
                b._enabledCalled = false;
                Send(b, b._messages.OnDisable);
            }
        }

        /// <summary>Follows a change of Behaviour.enabled with OnEnable or OnDisable on an active, awoken script.</summary>
        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b._awoken || b._destroyed || !b._gameObject.activeInHierarchy)
            {
                return;
            }
            if (b._enabled)
            {
                ActivateComponent(b);
            }
            else
            {
                DeactivateComponent(b);
            }
        }

        /// <summary>Activates the components of a hierarchy that has just become active, skipping inactive branches.</summary>
        internal static void Activate(Transform t)
        {
            GameObject go = t._gameObject;
            if (!go._activeSelf || go._destroyed)
            {
                return;
            }
            foreach (Component c in go._components.ToArray())
            {
                ActivateComponent(c);
            }
            foreach (Transform child in t._children.ToArray())
            {
                Activate(child);
            }
        }

        /// <summary>OnDisable for the scripts of a hierarchy that is becoming inactive; their coroutines stop.</summary>
        internal static void Deactivate(Transform t)
        {
            GameObject go = t._gameObject;
            if (!go._activeSelf)
            {
                return;
            }
            foreach (Component c in go._components.ToArray())
            {
                if (c is MonoBehaviour b)
                {
                    DeactivateComponent(b);
                    StopCoroutines(b);
                }
            }
            foreach (Transform child in t._children.ToArray())
            {
                Deactivate(child);
            }
        }

        /// <summary>Stops every coroutine of a script.</summary>
        internal static void StopCoroutines(MonoBehaviour b)
        {
            foreach (Coroutine c in b._coroutines.ToArray())
            {
                c.Stop();
            }
        }

        /// <summary>OnDestroy for every awoken script of a hierarchy that is being destroyed.</summary>
        internal static void SendDestroy(Transform t)
        {
            foreach (Component c in t._gameObject._components.ToArray())
            {
                if (c is MonoBehaviour b)
                {
                    StopCoroutines(b);
                    SendDestroy(b);
                }
            }
            foreach (Transform child in t._children.ToArray())
            {
                SendDestroy(child);
            }
        }

        /// <summary>OnDestroy for a script that was awoken; the script leaves the execution order.</summary>
        internal static void SendDestroy(MonoBehaviour b)
        {
            s_behavioursDirty = true;
            if (b._dying || b._destroyed)
            {
                return;
            }
            b._dying = true;
            if (b._awoken)
            {
                Send(b, b._messages.OnDestroy);
            }
        }

        /// <summary>Drops destroyed scripts from the execution order and the Start list.</summary>
        internal static void Compact()
        {
            if (s_behavioursDirty)
            {
                s_behaviours.RemoveAll(b => b._destroyed);
                s_pendingStart.RemoveAll(b => b._destroyed);
                s_behavioursDirty = false;
            }
        }

        /// <summary>Forgets every script (for a new run).</summary>
        internal static void Clear()
        {
            s_behaviours.Clear();
            s_pendingStart.Clear();
            s_behavioursDirty = false;
        }
    }
}
