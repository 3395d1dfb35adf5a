namespace MW2.Formats
{
    /// <summary>
    /// The order in which surfaces and hit parts entered the scene. Each activation takes a
    /// higher number than any before it, so a hit on something activated later wins a tie at the
    /// same distance, as the newest-first scene lists have it.
    /// </summary>
    public static class SceneCollisionOrder
    {
        static long _last;

        /// <summary>The next number, starting at 1; 0 is left for things never activated.</summary>
        public static long Activate()
        {
            return ++_last;
        }

        /// <summary>
        /// True when a hit at <paramref name="distance"/> with <paramref name="order"/> comes
        /// before the best so far: it is nearer, or at the same distance and activated later.
        /// </summary>
        public static bool Precedes(float distance, long order, float bestDistance, long bestOrder)
        {
            return distance < bestDistance || distance == bestDistance && order > bestOrder;
        }
    }
}
