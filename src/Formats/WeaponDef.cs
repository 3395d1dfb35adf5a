/*
 * Holds one weapon's serializable statistics as public fields, plus three derived checks: whether
 * its behaviour string marks it as anti-missile, whether its projectile type counts as a missile
 * kind, and whether it uses ammunition.
 */
using System;

namespace MW2.Formats
{
    [Serializable]
    public sealed class WeaponDef
    {
        public const string BehaviorProjectile = "projectile";
        public const string BehaviorAms = "ams";

        public int Type;
        public int PilotValue;
        public string Name;
        public int Flags;
        public bool Auto;
        public int Burst;
        public int ShotsPerTon;
        public int Sound;
        public float Speed;
        public float Damage;
        public float Heat;
        public float RangeMeters;
        public float MinRangeMeters;
        public bool LockOn;
        public int RecycleTicks;
        public int IntervalTicks;
        public int ProjectileType;
        public string Behavior = BehaviorProjectile;
        public int ImpactEffect;
        public int FireEffect1;
        public int FireEffect2;
        public float Gravity;
        public float HeatToTarget;
        public int LifetimeTicks;

        /// <summary>
        /// NonSerialized, so these two values are left out when the object is serialized.
        /// </summary>
        [NonSerialized] public uint ReadyHook;
        [NonSerialized] public uint FireHook;

        public bool IsAms => Behavior == BehaviorAms;

        /// <summary>
        /// These are the same types 3, 4, 9, 10 and 12 that WeaponLook.Keys sorts under the general
        /// missile look.
        /// </summary>
        public bool IsMissileType => ProjectileType == 3
            || ProjectileType == 4
            || ProjectileType == 9
            || ProjectileType == 10
            || ProjectileType == 12;

        public bool UsesAmmo => ShotsPerTon > 0;
    }
}
