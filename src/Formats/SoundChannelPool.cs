/*
 * Assigns sound ids to a fixed number of channels, recording for each channel the id, its priority
 * and whether it may be taken over; id 0 marks a free channel. Allocate fills a slot, SoundAt
 * reads it back and Release clears it.
 */
namespace MW2.Formats
{
    /// <summary>
    /// A fixed set of sound channels allocated by priority, with an optional
    /// limit on how many copies of one sound may play at once.
    /// </summary>
    public sealed class SoundChannelPool
    {
        readonly int[] _ids;
        readonly int[] _priorities;
        readonly bool[] _protected;

        public SoundChannelPool(int count) { _ids = new int[count]; _priorities = new int[count]; _protected = new bool[count]; }
        public int Count { get { return _ids.Length; } }
        public int SoundAt(int channel) { return _ids[channel]; }
        public void Release(int channel) { _ids[channel] = 0; _priorities[channel] = 0; _protected[channel] = false; }
        /// <summary>
        /// Changes only the id; the channel keeps its priority and protection.
        /// </summary>
        public void ReplaceInChannel(int channel, int id) { _ids[channel] = id; }

        /// <summary>
        /// Returns -1 when copies is positive and that many channels already hold id. Otherwise the
        /// first free channel is taken. If no channel is free, the last unprotected channel with
        /// strictly lower priority is taken over, and -1 is returned if none qualifies.
        /// </summary>
        public int Allocate(int id, int priority, int copies, bool protect = false)
        {
            if (copies > 0)
            {
                int active = 0;
                for (int i = 0; i < Count; i++) if (_ids[i] == id) active++;
                if (active >= copies) return -1;
            }
            int target = -1;
            for (int i = 0; i < Count; i++)
            {
                if (_ids[i] == 0) { target = i; break; }
                if (!_protected[i] && _priorities[i] < priority) target = i;
            }
            if (target >= 0) { _ids[target] = id; _priorities[target] = priority; _protected[target] = protect; }
            return target;
        }
    }
}
