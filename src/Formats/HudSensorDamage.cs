using System;

namespace MW2.Formats
{
    public static class HudSensorDamage
    {
        public const int GaugeCount = 34;

        /// <summary>
        /// Raises each gauge level with a chance of 5 in 10 when sensors is set, else 2 in 10.
        /// randomInt(n) returns a value in 0..n-1.
        /// </summary>
        public static void Apply(int[] levels, bool sensors, Func<int, int> randomInt)
        {
            // Only the first 34 entries change; longer arrays are allowed.
            if (levels == null || levels.Length < GaugeCount)
                throw new ArgumentException($"{GaugeCount} gauge levels required", nameof(levels));
            int adjust = sensors ? 5 : 2;
            // randomInt is called exactly 34 times, in gauge order, so a seeded source repeats the
            // same result.
            for (int g = 0; g < GaugeCount; g++)
                if (randomInt(10) < adjust) levels[g]++;
        }

        /// <summary>
        /// Only for modes 3..8: true above level 2, false at levels other than 1, and at level 1 a
        /// random flicker whose state is kept in blank.
        /// </summary>
        public static bool HideWindow(int level, int mode, ref bool blank, Func<int, int> randomInt)
        {
            if (mode < 3 || mode > 8) return false;
            if (level > 2) return true;
            if (level != 1) return false;
            // Once blank, each call stays blank with a chance of 3 in 10. When not blank, a call
            // starts the flicker with a chance of 3 in 10, but still shows the window that time.
            if (blank)
            {
                if (randomInt(10) < 7) blank = false;
                return true;
            }
            if (randomInt(10) < 3) blank = true;
            return false;
        }
    }
}
