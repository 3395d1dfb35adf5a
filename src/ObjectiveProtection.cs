namespace MW2
{
    /// <summary>
    /// The state of a protect order (MSK_PROTECT), in the director's state codes: 3 active,
    /// 5 succeeded, 6 failed, 8 failed for now (kept under evaluation).
    /// </summary>
    public static class ObjectiveProtection
    {
        /// <summary>
        /// A loss decides first. The player's team fails at its first loss; another team fails
        /// for now (8) while some targets stand, and for good (6) once all are lost. With every
        /// target standing the order succeeds when its time runs out and stays active before
        /// that. No targets at all count as all standing.
        /// </summary>
        public static int State(bool timedOut, bool allAlive, bool allDestroyed, bool playerTeam)
        {
            if (!allAlive)
                return playerTeam || allDestroyed ? 6 : 8;
            return timedOut ? 5 : 3;
        }
    }
}
