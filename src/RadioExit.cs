namespace MW2
{
    /// <summary>
    /// Clearing the radio shortly before the cockpit leaves the mission: chatter is cut, and only
    /// messages with a sound and a priority of at least 80 (the mission's closing calls) stay.
    /// </summary>
    public static class RadioExit
    {
        /// <summary>The lowest priority that survives the clearing.</summary>
        public const int KeepPriority = 80;

        /// <summary>What the clearing does to the radio as a whole.</summary>
        public struct Decision
        {
            /// <summary>The message playing (or next to play) is dropped.</summary>
            public bool RemoveHead;
            /// <summary>From now on no new message is queued.</summary>
            public bool BlockNewMessages;
        }

        /// <summary>
        /// A busy radio that is not blocked yet drops its head unless the head would be kept by
        /// <see cref="KeepWaiting"/> (a head clip of -1 is a loose voice), and blocks new messages
        /// from then on. An idle or already blocked radio is left as it is. The number waiting
        /// behind the head does not change the decision: those are judged one by one with
        /// <see cref="KeepWaiting"/>.
        /// </summary>
        public static Decision Evaluate(bool busy, bool blocked, int headClip, int headPriority, int waiting)
        {
            if (!busy || blocked) return new Decision { BlockNewMessages = blocked };
            return new Decision
            {
                RemoveHead = !KeepWaiting(headClip, headClip == -1, headPriority),
                BlockNewMessages = true,
            };
        }

        /// <summary>
        /// A waiting message stays only when it has a sound (a table clip above 0, or a loose
        /// voice file, which has no table clip) and its priority is at least 80; a text-only
        /// message (clip 0) goes whatever its priority.
        /// </summary>
        public static bool KeepWaiting(int clip, bool missing, int priority)
        {
            return (clip > 0 || missing) && priority >= KeepPriority;
        }
    }
}
