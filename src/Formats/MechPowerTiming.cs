namespace MW2.Formats
{
    /// <summary>Power-up timing in 181 Hz ticks.</summary>
    public static class MechPowerTiming
    {
        public const int BaseTicks = 181 * 6;          // six seconds
        public const int RandomWindow = 181 * 2;       // two seconds

        /// <summary>
        /// random is added as given; now 1000 and random 100 give 2186. Ready turns true the tick
        /// after that.
        /// </summary>
        public static int Deadline(int now, int random) => now + BaseTicks + random;

        /// <summary>Strict greater-than.</summary>
        public static bool Ready(int now, int deadline) => now > deadline;

        /// <summary>Only state 2 enables weapon and targeting controls.</summary>
        public static bool WeaponControlsEnabled(int state) => state == 2;
    }
}
