using System;
using System.Collections.Generic;

namespace MW2.Formats {

/// <summary>
/// Ammo bins of one loadout, grouped into pools by weapon type. Every bin loaded with a type draws on
/// that type's shared pool.
/// </summary>
[Serializable]
public sealed class AmmoStore {
    /// <summary>One ammo bin.</summary>
    [Serializable]
    public sealed class Bin {
        public int Type;
        public int Count;
        public int CritId;
        public int Pool;                      // index into AmmoStore.Pools
        public float Damage;
    }

    /// <summary>One weapon type across every bin loaded with it.</summary>
    [Serializable]
    public sealed class Pool {
        public int Type;
        public int Total;
        public List<int> Bins = new();
        public int Current;
    }

    public List<Bin> Bins = new();
    public List<Pool> Pools = new();

    public const int NoPool = 9999;

    public static AmmoStore Load(MekLoadout mek, IList<WeaponDef> table) {
        var store = new AmmoStore();
        // At most 25 bins are read; AmmoCrits may be shorter, and its missing entries give crit 0.
        for (int i = 0, n = Math.Min(mek.AmmoForWeapon.Count, 25); i < n; i++) {
            // Coded id is type * 100 plus a remainder, e.g. 1203 → type 12.
            int type = mek.AmmoForWeapon[i] / 100;   // stored coded
            var def = type >= 0 && type < table.Count ? table[type] : null;
            var bin = new Bin {
                Type = type,
                Count = (short)((def?.ShotsPerTon ?? 0) * (def?.Burst ?? 0)),
                CritId = (ushort)(i < mek.AmmoCrits.Count ? mek.AmmoCrits[i] : 0),
                Damage = def?.Damage ?? 0,
            };
            // Pools appear in order of each type's first bin; Pool.Bins lists indices into Bins in
            // load order.
            int p = store.Pools.FindIndex(p => p.Type == type);
            if (p < 0) { p = store.Pools.Count; store.Pools.Add(new Pool { Type = type }); }
            bin.Pool = p;
            store.Pools[p].Total += bin.Count;
            store.Pools[p].Bins.Add(store.Bins.Count);
            store.Bins.Add(bin);
        }
        return store;
    }

    /// <summary>Pool index for a weapon's coded ammo id, or NoPool.</summary>
    public int PoolOf(int weaponId) {
        int t = weaponId / 100;
        int p = Pools.FindIndex(p => p.Type == t);
        return p >= 0 ? p : NoPool;
    }

    public Pool Get(int pool) => pool >= 0 && pool < Pools.Count ? Pools[pool] : null;
    /// <summary>HUD count: the pool's total rounds, or -1 when there's no such pool.</summary>
    public int Rounds(int pool) => Get(pool)?.Total ?? -1;

    // Consumption walks a pool one bin at a time.
    Bin Current(Pool p) => Bins[p.Bins[p.Current]];
    void Take(Pool p, int rounds) {
        var bin = Current(p);
        if (bin.Count < 1) {
            // Exhausted bin: move on to the next one and take the rounds from it
            bin.Count = 0;
            p.Current++;
            // The last bin stays current once the pool is spent.
            if (p.Current == p.Bins.Count) p.Current--;   // pool empty; Total already decided
            else Current(p).Count -= rounds;
        } else bin.Count -= rounds;
    }

    /// <summary>A pool can fire while it holds rounds; the unlimited-ammo option always allows it.</summary>
    public bool CanFire(int pool, bool unlimitedOption) {
        var p = Get(pool);
        return (p == null || p.Total != 0) || unlimitedOption;
    }

    /// <summary>One round spent; spare mounts, unlimited pools (-1) and unpooled weapons always fire.</summary>
    public bool Consume(int pool, bool spare) {
        var p = Get(pool);
        // Total == -1 marks an unlimited pool.
        if (p == null || p.Total == -1 || spare) return true;
        p.Total--;
        // Zeroing the current bin when the pool runs dry makes Take step past it.
        if (p.Total < 1) Current(p).Count = 0;
        Take(p, 1);
        // False when this round emptied the pool.
        return p.Total >= 1;
    }
    /// <summary>Point defense: a random salvo of 1-5 rounds capped by shotsLeft. Unlimited pools and
    /// spare mounts fire 2 without spending anything.</summary>
    public int AmsFire(int pool, int shotsLeft, bool spare, Func<int, int> randomInt, out bool empty) {
        empty = false;
        var p = Get(pool);
        if (p == null || p.Total == 0) return 0;
        if (p.Total == -1 || spare) return 2;
        int shots = randomInt(5) + 1;
        // Caps the salvo at shotsLeft, e.g. roll 4 with 3 left fires 3.
        if (shotsLeft - shots < 0) shots = shotsLeft;
        p.Total -= shots;
        if (p.Total < 1) { p.Total = 0; Current(p).Count = 0; }
        Take(p, shots);
        // A salvo that empties the pool reports 0 shots and sets empty.
        if (p.Total == 0) { empty = true; shots = 0; }
        return shots;
    }

    /// <summary>A hit on an ammo crit empties the first bin on that crit. Returns the rounds lost and
    /// their per-round damage; an empty bin deals nothing.</summary>
    public (int Shots, float Damage) Explode(int critId, out bool poolEmptied, out int poolIndex) {
        poolEmptied = false;
        poolIndex = -1;
        foreach (var b in Bins) if (b.CritId == critId) {
            // Only the first bin on the crit is looked at; if it is empty, later bins on the same
            // crit are not reached.
            if (b.Pool >= Pools.Count || b.Count < 1) return (0, 0);
            var p = Pools[b.Pool];
            poolIndex = b.Pool;
            p.Total -= b.Count;
            if (p.Total < 1) { p.Total = 0; poolEmptied = true; }
            int shots = b.Count;
            b.Count = 0;
            return (shots, b.Damage);
        }
        return (0, 0);
    }

    /// <summary>True when any bin on this crit belongs to a pool with rounds left.</summary>
    public bool Live(int critId) {
        foreach (var b in Bins) if (b.CritId == critId && b.Pool < Pools.Count && Pools[b.Pool].Total > 0) return true;
        return false;
    }

    /// <summary>Drops a pool's rounds entirely.</summary>
    public void Jettison(int pool) {
        var p = Get(pool);
        if (p == null) return;
        foreach (int b in p.Bins) Bins[b].Count = 0;
        p.Total = 0;
    }

    /// <summary>Bins still holding rounds, as pairs of crit id and coded weapon id.</summary>
    public List<(int ListIndex, int Rounds)> Remaining() {
        var outp = new List<(int, int)>();
        foreach (var b in Bins)
            if (b.Count > 0) outp.Add((b.CritId, b.Type * 100));
        return outp;
    }
}


/// <summary>
/// Animation keyframe data for one moving part: per-track deltas for every frame, and per-frame flags
/// with four state bytes.
/// </summary>
public sealed class Anim {
    public sealed class Track {
        public int Channel;
        public int Type;
        public float[] Deltas; // fixed 16.16 for types ≥3, integer otherwise
    }
    public struct Frame {
        public uint Flags;
        public sbyte S0, S1, S2, S3;
        public sbyte State(int i) => i == 0 ? S0 : i == 1 ? S1 : i == 2 ? S2 : S3;
    }

    public Track[] Tracks;
    public Frame[] Frames;

    public static Anim Decode(byte[] d) {
        // Layout: track count, frame count, then per track channel, type and fc int32 deltas, then
        // fc 8-byte frame records. With 2 tracks and 3 frames that is 8 + 2 × 20 + 24 = 72 bytes.
        int tc = BitConverter.ToInt32(d, 0), fc = BitConverter.ToInt32(d, 4);
        var a = new Anim { Tracks = new Track[tc], Frames = new Frame[fc] };
        int p = 8;
        for (int k = 0; k < tc; k++) {
            var t = new Track { Channel = BitConverter.ToInt32(d, p), Type = BitConverter.ToInt32(d, p + 4), Deltas = new float[fc] };
            for (int i = 0; i < fc; i++) {
                int raw = BitConverter.ToInt32(d, p + 8 + i * 4);
                // 16.16 example: raw 98304 → 1.5.
                t.Deltas[i] = t.Type >= 3 ? raw / 65536f : raw;
            }
            a.Tracks[k] = t; p += 8 + fc * 4;
        }
        for (int i = 0; i < fc; i++, p += 8)
            a.Frames[i] = new Frame { Flags = BitConverter.ToUInt32(d, p), S0 = (sbyte)d[p + 4], S1 = (sbyte)d[p + 5], S2 = (sbyte)d[p + 6], S3 = (sbyte)d[p + 7] };
        return a;
    }
}

/// <summary>
/// Per-unit animation state shared by every anim task bound to a mech.
/// </summary>
public sealed class MechAnimState {
    /// <summary>
    /// -1 means no state.
    /// </summary>
    public int CurrentState = -1;
    public int TargetState = -1;
    public int Gait = 2;
    public int FrameDuration;
    public uint Flags;
    public const uint FlagRunning = 1, FlagFootContact = 2, FlagFootstep = 8, FlagReset = 16;

    /// <summary>
    /// Period 20 gives 30 for creep, 15 for run and 20 otherwise.
    /// </summary>
    public static int GaitDuration(int gait, int period) => gait switch {
        1 /*CREEP*/ => period + (period >> 1),
        3 /*RUN*/ => period - (period >> 2),
        _ => period,
    };
}

/// <summary>
/// One play-anim task: node id, tick period, master/slave flag and the track to apply. Track deltas apply
/// pro-rated over each frame's duration; frame flags decide jumps, loops and the end of the animation.
/// </summary>
public sealed class AnimTask {
    public readonly int Node, Period;
    public readonly bool Master;
    readonly bool _enabled;
    readonly Anim _anim;
    readonly Anim.Track _defaultTrack;
    readonly MechAnimState _mech;
    public Action<int, float> Apply;   // (track type, this tick's share of the deltas)
    Anim.Track _track;
    int _remainingTime, _lastTime, _frame = -1;
    float _remaining;

    public AnimTask(Anim anim, MechAnimState mech, int node, int period, int flags, int track, int now) {
        _anim = anim; _mech = mech;
        Node = node; Period = period;
        // Zero flags disables the task; above 127 makes it the master.
        _enabled = flags != 0; Master = flags > 127;
        _track = _defaultTrack = anim.Tracks[track];
        _lastTime = now;
        // Each new task resets the shared beat and current state.
        mech.FrameDuration = period;
        mech.CurrentState = -1;
    }

    /// <summary>Spec grammar: node, a ';', then period, flags, track separated by ','.</summary>
    public static bool TryParse(string spec, out int node, out int period, out int flags, out int track) {
        // Example: "12;30,128,0" → node 12, period 30, master flags, track 0.
        node = period = flags = track = 0;
        var parts = spec.Split(';');
        if (parts.Length != 2) return false;
        var f = parts[1].Split(',');
        return f.Length == 3 && int.TryParse(parts[0], out node) && int.TryParse(f[0], out period)
            && int.TryParse(f[1], out flags) && int.TryParse(f[2], out track);
    }

    public int CurrentFrame => _frame;

    public void Update(int now) {
        if (!_enabled) return;
        int elapsed = now - _lastTime; _lastTime = now;
        var m = _mech;

        if ((m.Flags & MechAnimState.FlagReset) != 0) {
            _track = _defaultTrack; _frame = -1; _remainingTime = 0; _remaining = 0; _lastTime = now;
            // Every task drops its own progress; only the master clears the shared flags.
            if (!Master) return;
            m.FrameDuration = Period;          // only the master writes the mech-shared beat
            m.Flags &= ~(MechAnimState.FlagRunning | MechAnimState.FlagReset);
            m.CurrentState = -1;
            return;
        }
        if ((m.Flags & MechAnimState.FlagRunning) == 0) {
            // A stopped gait restarts once there's a target or current state
            if (Master && (m.TargetState != -1 || m.CurrentState != -1)) {
                m.Flags |= MechAnimState.FlagRunning;
                m.FrameDuration = MechAnimState.GaitDuration(m.Gait, Period);
            }
            return;
        }
        if (Period == 0 || m.FrameDuration == 0) return;

        // The share is pro-rated over the frame's remaining time, e.g. 6 units left over 30 ticks
        // with 10 elapsed gives 2. Once time is used up, all of it applies.
        float dt = _remainingTime < 1 ? _remaining : elapsed * _remaining / _remainingTime;
        // Sign-aware clamp, so a tick never moves past the frame's total delta.
        if (_remaining < 0 ? dt < _remaining : dt > _remaining) dt = _remaining;
        Apply?.Invoke(_track.Type, dt);
        _remaining -= dt;
        _remainingTime -= elapsed;
        // First tick: zero time forces an immediate step to frame 0.
        if (_frame == -1) { _frame = 0; _remainingTime = 0; m.CurrentState = 0; }

        if (_remainingTime >= 1) return;

        var frames = _anim.Frames;
        int cur = _frame++;
        _remainingTime += m.FrameDuration;
        // Carried lateness is capped at one frame duration, so a long stall can't leave it several
        // frames behind.
        if (_remainingTime < -m.FrameDuration) _remainingTime = -m.FrameDuration;

        uint f = frames[cur].Flags;
        bool jumped = false;
        int tgtState = 0;
        // 0x40 jumps when the target equals S1; 0x80 jumps to S1 on any pending target change;
        // 0x100 jumps to S2 when there is no target.
        if ((f & 0x40) != 0) { tgtState = frames[cur].S1; jumped = m.TargetState == tgtState; }
        if ((f & 0x80) != 0) {
            tgtState = frames[cur].S1;
            jumped |= m.TargetState != -1 && m.TargetState != m.CurrentState;
        }
        if ((f & 0x100) != 0) { tgtState = frames[cur].S2; jumped |= m.TargetState == -1; }

        if (jumped) {
            jumped = false;
            int dir = m.CurrentState < tgtState ? 1 : -1;
            // Find the next frame in this direction that starts the target state, then the frame
            // after the one that marks the entry from the current state.
            int next = cur;
            do {
                next += dir; if (next >= frames.Length) next = -1;
            } while (next != -1 && ((frames[next].Flags & 1) == 0 || frames[next].S0 != tgtState));
            // Lands on the frame after one flagged 0x200 whose S3 is the current state; if either
            // search fails, no jump.
            if (next != -1) {
                bool found;
                do {
                    if (next >= frames.Length) { next = -1; break; }
                    found = (frames[next].Flags & 0x200) != 0 && frames[next].S3 == m.CurrentState;
                    next++;
                } while (!found);
            }
            if (next != -1) { _frame = next; jumped = true; }
        }

        if (!jumped && (f & 12) != 0) {
            bool inPath = true;
            // With flag 4, looping needs the target state among S0..S3, read up to the first -1.
            if ((f & 4) != 0) {
                inPath = false;
                for (int i = 0; i < 4; i++) {
                    int s = frames[cur].State(i);
                    if (s == -1) break;
                    if (inPath = s == (sbyte)m.TargetState) break;
                }
            }
            if (inPath) {
                int start = cur, prev;   // step back to the frame after the last one flagged as a loop start
                do { prev = start - 1; if (prev < 0 || (frames[prev].Flags & 2) != 0) break; start = prev; } while (prev > -1);
                // _frame takes the frame after the nearest earlier one flagged 2, or 0 when there is none.
                _frame = start;
            }
        }

        // Flag 0x400 ends the animation unless a jump happened, as does running past the last
        // frame.
        if ((!jumped && (f & 0x400) != 0) || _frame >= frames.Length) { _remainingTime = 0; _frame = -1; }
        // The new frame's delta is added here and spread over its duration by the next ticks.
        if (_frame != -1) _remaining += _track.Deltas[_frame];

        // Only the master writes the shared mech state.
        if (!Master) return;

        if (jumped) m.CurrentState = tgtState;
        m.Flags &= ~(MechAnimState.FlagFootContact | MechAnimState.FlagFootstep);
        if (_frame == -1) {
            // An ended animation with no target stops the gait.
            if (m.TargetState == -1) { m.Flags &= ~MechAnimState.FlagRunning; m.CurrentState = -1; }
        } else {
            m.FrameDuration = MechAnimState.GaitDuration(m.Gait, Period);
            if ((frames[_frame].Flags & 0x10) != 0) m.Flags |= MechAnimState.FlagFootContact;
            if ((frames[_frame].Flags & 0x800) != 0) m.Flags |= MechAnimState.FlagFootstep;
        }
    }
}
}
