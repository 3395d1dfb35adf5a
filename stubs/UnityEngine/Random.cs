// Stand-in for Unity: Random, a seeded xorshift128 generator whose state can be saved and restored.
using System;

namespace UnityEngine
{
    /// <summary>Random numbers from one shared generator, seeded by InitState or, at start, by the clock.</summary>
    public static class Random
    {
        /// <summary>The whole state of the generator, to save and restore a sequence.</summary>
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0;
            [SerializeField] internal uint s1;
            [SerializeField] internal uint s2;
            [SerializeField] internal uint s3;
        }

        private static State s_state = Seeded(Environment.TickCount);

        /// <summary>The generator's state; setting it continues the sequence from the saved point.</summary>
        public static State state
        {
            get { return s_state; }
            set { s_state = value; }
        }

        /// <summary>Seeds the generator: the same seed gives the same sequence.</summary>
        public static void InitState(int seed)
        {
            s_state = Seeded(seed);
        }

        /// <summary>A number from 0 to 1, both included.</summary>
        public static float value
        {
            get { return (Next() & 0x7FFFFF) / (float)0x7FFFFF; }
        }

        /// <summary>
        /// An integer from minInclusive up to but not including maxExclusive; minInclusive when the two
        /// are equal; when min is above max, from max (excluded) up to min (included).
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)((long)maxExclusive - minInclusive);
                return (int)(minInclusive + Next() % span);
            }
            uint back = (uint)((long)minInclusive - maxExclusive);
            return (int)(minInclusive - Next() % back);
        }

        /// <summary>Fills the four words of state from a seed, each from the last (the usual xorshift seeding).</summary>
        private static State Seeded(int seed)
        {
            State s;
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        /// <summary>The next 32 bits of xorshift128.</summary>
        private static uint Next()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }
    }
}
