// Stand-in for Unity: the serializer's field rules, shared by JsonUtility and Object.Instantiate.
// Unity serializes public and [SerializeField] instance fields (not [NonSerialized], static, const
// or readonly) whose type is a primitive, string, enum, a Unity value type, a [Serializable] class or
// struct, a reference to an engine object, or a one-level array or List<T> of those. Properties and
// dictionaries are never serialized.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Serialization
    {
        /// <summary>How deep nested serializable objects are followed, as in Unity.</summary>
        internal const int MaxDepth = 10;

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly object s_lock = new object();

        /// <summary>The serialized fields of a type, base class fields first.</summary>
        internal static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_lock)
            {
                FieldInfo[] result;
                if (s_fields.TryGetValue(type, out result))
                {
                    return result;
                }
                List<Type> chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    if (t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(t))
                    {
                        break;
                    }
                    chain.Insert(0, t);
                }
                List<FieldInfo> list = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || f.IsLiteral)
                        {
                            continue;
                        }
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))
                        {
                            continue;
                        }
                        if (IsSerializableFieldType(f.FieldType))
                        {
                            list.Add(f);
                        }
                    }
                }
                result = list.ToArray();
                s_fields[type] = result;
                return result;
            }
        }

        /// <summary>Whether a field of this type is serialized.</summary>
        internal static bool IsSerializableFieldType(Type t)
        {
            Type element = ElementType(t);
            if (element != null)
            {
                return ElementType(element) == null && IsSerializableSingle(element);
            }
            return IsSerializableSingle(t);
        }

        /// <summary>The element type of a one-dimensional array or a List&lt;T&gt;, else null.</summary>
        internal static Type ElementType(Type t)
        {
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 ? t.GetElementType() : typeof(void);
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return t.GetGenericArguments()[0];
            }
            return null;
        }

        private static bool IsSerializableSingle(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum)
            {
                return t != typeof(IntPtr) && t != typeof(UIntPtr);
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            return IsSerializableObject(t);
        }

        /// <summary>A [Serializable] class or struct of the game, or a value type of the engine (Vector3, Color...).</summary>
        internal static bool IsSerializableObject(Type t)
        {
            if (t.IsInterface || t.IsAbstract || t.IsPointer || t.IsByRef || typeof(Delegate).IsAssignableFrom(t))
            {
                return false;
            }
            if (t.IsValueType && t.Namespace == "UnityEngine")
            {
                return true;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))
            {
                return false;
            }
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>A new instance with its field initializers run, or a blank one when there is no parameterless constructor.</summary>
        internal static object Create(Type t)
        {
            if (t.IsValueType)
            {
                return Activator.CreateInstance(t);
            }
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(t, true);
            }
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        /// <summary>
        /// Copies a serialized value as Unity's clone does: arrays, lists and serializable objects
        /// are new copies (a null one becomes empty or default, and a null string empty), and a
        /// reference to an engine object inside the cloned hierarchy becomes its copy.
        /// </summary>
        internal static object DeepCopy(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                Object o = value as Object;
                Object mapped;
                if ((object)o != null && map.TryGetValue(o, out mapped))
                {
                    return mapped;
                }
                return value;
            }
            if (type == typeof(string))
            {
                return value ?? "";
            }
            if (type.IsPrimitive || type.IsEnum)
            {
                return value;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                IList source = value as IList;
                int count = source != null ? source.Count : 0;
                if (depth >= MaxDepth)
                {
                    count = 0;
                }
                IList copy = type.IsArray ? (IList)Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < count; i++)
                {
                    object item = DeepCopy(source[i], element, map, depth + 1);
                    if (type.IsArray)
                    {
                        copy[i] = item;
                    }
                    else
                    {
                        copy.Add(item);
                    }
                }
                return copy;
            }
            if (type.IsValueType && type.Namespace == "UnityEngine")
            {
                return value;
            }
            if (depth >= MaxDepth)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            object result = Create(type);
            if (value != null)
            {
                foreach (FieldInfo f in FieldsOf(type))
                {
                    f.SetValue(result, DeepCopy(f.GetValue(value), f.FieldType, map, depth + 1));
                }
            }
            return result;
        }
    }
}
