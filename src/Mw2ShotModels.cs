using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Weapon shoot models placed in the level: slots with their attachment
    /// nodes, glow colours and alternative parts per weapon type. Shots are
    /// handed out through a level-wide slot pool.
    /// </summary>
    public class Mw2ShotModels : MonoBehaviour
    {
        [System.Serializable]
        public class Slot
        {
            public int Type;
            public int Node;
            public bool HasNode;
        }

        [System.Serializable]
        public class Part
        {
            public int Type;
            public Mesh Mesh;
            public Material[] Materials;
            public Vector3 Scale = Vector3.one;
        }

        [System.Serializable]
        public class Glow
        {
            public int Type;
            public Color32 Rgb;
        }

        public static Mw2ShotModels Instance;

        public List<Slot> Slots = new();
        public List<Glow> Glows = new();
        public List<Part> Parts = new();

        /// <summary>
        /// Static, so every instance shares one pool; each instance rebinds it on its own first
        /// Take.
        /// </summary>
        private static readonly ShotSlotPool History = new();
        private bool _bound;

        /// <summary>The level's shared slot pool.</summary>
        public ShotSlotPool Pool => History;

        /// <summary>Next shot slot for <paramref name="type"/>. The pool is
        /// bound to this level's slots on the first call.</summary>
        public int Take(int type)
        {
            if (!_bound)
            {
                // The shared pool is reset before binding, on the first Take of each instance.
                History.Reset();
                // Only slot indices 0 to 254 are bound; later slots are not handed out by the
                // pool.
                for (var i = 0; i < Slots.Count && i < 255; i++)
                {
                    History.Bind(i, Slots[i].Type, Slots[i].HasNode);
                }

                _bound = true;
            }

            return History.Take(type);
        }
        /// <summary>
        /// The last enabled instance becomes Instance; disabling clears it only if it is still this
        /// one.
        /// </summary>
        private void OnEnable() => Instance = this;
        private void OnDisable() { if (Instance == this) { Instance = null; } }
    }
}
