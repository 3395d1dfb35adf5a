namespace MW2.Formats
{
    /// <summary>
    /// The level's shot slots. Each slot is bound to one shot type and handed out to one flying
    /// shot at a time; it remembers the last point of its trail, in game units, and the shot's
    /// hit test runs from that point to where the shot is now.
    /// </summary>
    public sealed class ShotSlotPool
    {
        /// <summary>
        /// True (the fixInstantShots rule): every shot starts its trail afresh at its start point.
        /// False, as in the original: a slot used before keeps the last point of its previous
        /// shot, so the new shot's first hit test runs from there to its muzzle and can hit at
        /// once.
        /// </summary>
        public static bool FreshStart;

        /// <summary>The most slots a level binds.</summary>
        public const int Capacity = 255;

        readonly bool[] _bound = new bool[Capacity];
        readonly int[] _types = new int[Capacity];
        readonly bool[] _taken = new bool[Capacity];
        readonly bool[] _hasTrail = new bool[Capacity];
        readonly AiLeadPoint.Vector[] _last = new AiLeadPoint.Vector[Capacity];

        /// <summary>
        /// Goes up by one at each Reset, so a shot can tell that its slot was taken from it.
        /// </summary>
        public int Generation { get; private set; }

        /// <summary>Unbinds every slot and forgets every trail.</summary>
        public void Reset()
        {
            for (int i = 0; i < Capacity; i++)
            {
                _bound[i] = false;
                _types[i] = 0;
                _taken[i] = false;
                _hasTrail[i] = false;
                _last[i] = default(AiLeadPoint.Vector);
            }
            Generation++;
        }

        /// <summary>
        /// Binds a free slot with no trail to a shot type. Whether the slot's node has a model
        /// does not change how the slot is handed out: a shot's look comes from the parts of its
        /// type, and a shot without one still flies and hits.
        /// </summary>
        public void Bind(int slot, int type, bool hasNode)
        {
            _bound[slot] = true;
            _types[slot] = type;
            _taken[slot] = false;
            _hasTrail[slot] = false;
        }

        /// <summary>
        /// The lowest free slot bound to <paramref name="type"/>, now taken; -1 when there is
        /// none, and then no shot flies. A released slot is the first to be handed out again.
        /// </summary>
        public int Take(int type)
        {
            for (int i = 0; i < Capacity; i++)
            {
                if (_bound[i] && !_taken[i] && _types[i] == type)
                {
                    _taken[i] = true;
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Frees a slot; its trail point stays.</summary>
        public void Release(int slot)
        {
            _taken[slot] = false;
        }

        /// <summary>
        /// The first trail point of a new shot. It is recorded when the slot has no trail yet or
        /// when FreshStart is set; otherwise the previous shot's last point stays.
        /// </summary>
        public void Start(int slot, AiLeadPoint.Vector point)
        {
            if (FreshStart || !_hasTrail[slot])
            {
                _last[slot] = point;
                _hasTrail[slot] = true;
            }
        }

        /// <summary>Records the point the shot has reached.</summary>
        public void Advance(int slot, AiLeadPoint.Vector point)
        {
            _last[slot] = point;
            _hasTrail[slot] = true;
        }

        /// <summary>The last point recorded for the slot.</summary>
        public AiLeadPoint.Vector Previous(int slot)
        {
            return _last[slot];
        }
    }
}
