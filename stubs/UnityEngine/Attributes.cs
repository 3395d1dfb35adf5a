// Stand-in for Unity: the attributes that scripts put on their classes, fields and methods.
using System;

namespace UnityEngine
{
    /// <summary>Serializes a private field (for Instantiate and JsonUtility) as if it were public.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class SerializeField : Attribute
    {
        public SerializeField()
        {
        }
    }

    /// <summary>Base class of the attributes that change how a field shows in the inspector.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
    }

    /// <summary>A heading above a field in the inspector; no effect in the player.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    /// <summary>A tooltip for a field in the inspector; no effect in the player.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class TooltipAttribute : PropertyAttribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }
    }

    /// <summary>A slider range for a number field in the inspector; no effect in the player.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    /// <summary>Hides a field from the inspector; it is still serialized.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class HideInInspector : Attribute
    {
        public HideInInspector()
        {
        }
    }

    /// <summary>AddComponent of a script with this attribute first adds the named component when it is missing.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    /// <summary>Runs a script's messages before (lower order) or after (higher order) those of scripts at 0.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        private readonly int _order;

        public DefaultExecutionOrder(int order)
        {
            _order = order;
        }

        /// <summary>The order; scripts without the attribute have 0.</summary>
        public int order
        {
            get { return _order; }
        }
    }

    /// <summary>Lets a script run in the editor outside play mode; no effect in the player.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class ExecuteAlways : Attribute
    {
        public ExecuteAlways()
        {
        }
    }

    /// <summary>When the player calls a [RuntimeInitializeOnLoadMethod] static method.</summary>
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4,
    }

    /// <summary>Marks a static method that the player calls by itself at start, before or after the first scene loads.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        private readonly RuntimeInitializeLoadType _loadType;

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            _loadType = loadType;
        }

        /// <summary>When the method is called.</summary>
        public RuntimeInitializeLoadType loadType
        {
            get { return _loadType; }
        }
    }
}
