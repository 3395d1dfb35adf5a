/*
 * Plays decoded animation tracks on a mech's node transforms. Setup, or Awake when serialized data
 * exists, decodes the byte blob and builds one AnimTask for each usable spec, and all tasks share
 * one MechAnimState. Each frame, Update advances a clock at 181 units per scaled second unless
 * ExternalClock is set. Tick then copies TargetState and Gait into the shared state and updates
 * each task, whose Apply callback adds deltas to its transform. TakeFootstep reads and clears bit
 * 0x08 of the shared state's flags.
 */
using System;
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Drives a mech's animation tasks on the avatar's transforms.
    /// The clock advances 181 units per second of scaled time.
    /// </summary>
    public class Mw2MechAnimator : MonoBehaviour
    {
        [Tooltip("Requested gait state (+0x88): -1 stop, 0 walk, 1 run, 2 reverse.")]
        public int TargetState = -1;

        [Range(0, 3), Tooltip("1 slow (1.5x frame time), 2 normal, 3 fast (0.75x).")]
        public int Gait = 2;

        public float TimeScale = 1f;

        [Tooltip("SNDS id of the mech's ASND step sound (MECHVFT1 / " +
                 "MECFSMED / MECLIGHT); -1 none, 0 not read (rebuild).")]
        public int StepSound;

        [Tooltip("Set by Mw2MechController: the clock is advanced through " +
                 "Tick() instead of Update().")]
        public bool ExternalClock;

        /// <summary>
        /// Node ids and transforms are parallel arrays of equal length, since Unity does not
        /// serialize dictionaries. InitializeTasks rebuilds the lookup map from them.
        /// </summary>
        [SerializeField, HideInInspector] byte[] _animData;
        [SerializeField, HideInInspector] string[] _taskSpecs;
        [SerializeField, HideInInspector] int[] _nodeIds;
        [SerializeField, HideInInspector] Transform[] _nodeTransforms;
        [SerializeField] string _animName;

        /// <summary>
        /// Every task holds this same instance, so what Tick writes here is seen by all of them.
        /// </summary>
        readonly MechAnimState _state = new MechAnimState();
        readonly List<AnimTask> _tasks = new List<AnimTask>();
        /// <summary>
        /// A double keeps fractional progress between frames; only the value passed to Tick is
        /// truncated. At 60 fps with TimeScale 1, each frame adds about 3.02 units.
        /// </summary>
        double _clock;

        /// <summary>Active motion state the anim table selected.</summary>
        public int CurrentState => _state.CurrentState;

        /// <summary>Foot contact flag this tick (bit 1, 0x02).</summary>
        public bool FootContact => (_state.Flags & 2u) != 0u;

        /// <summary>Tick exit-flag bit 3 (0x08): the active state emits a
        /// footstep. Cleared through TakeFootstep.</summary>
        public bool Footstep => (_state.Flags & 8u) != 0u;

        /// <summary>Requested motion state (+0x88).</summary>
        public int RequestedState => _state.TargetState;

        /// <summary>Consume the footstep flag.</summary>
        public bool TakeFootstep()
        {
            // Clearing the bit here means each footstep is reported to at most one caller.
            if ((_state.Flags & 8u) == 0u) return false;
            _state.Flags &= ~8u;
            return true;
        }

        /// <summary>Runtime setup: raw data, task specs, and named nodes.</summary>
        public void Setup(string animName, byte[] animData, IList<string> taskSpecs,
                          IDictionary<int, Transform> nodes)
        {
            _animName = animName;
            _animData = animData;
            _taskSpecs = new string[taskSpecs.Count];
            taskSpecs.CopyTo(_taskSpecs, 0);
            _nodeIds = new int[nodes.Count];
            _nodeTransforms = new Transform[nodes.Count];
            int i = 0;
            foreach (var kv in nodes)
            {
                _nodeIds[i] = kv.Key;
                _nodeTransforms[i] = kv.Value;
                i++;
            }
            // Setup rebuilds tasks at once, because Awake may already have run with no data.
            InitializeTasks();
        }

        void Awake() => InitializeTasks();

        void InitializeTasks()
        {
            // On null or empty data, any existing tasks are kept unchanged.
            if (_animData == null || _animData.Length == 0) return;
            _tasks.Clear();
            var anim = Anim.Decode(_animData);
            var map = new Dictionary<int, Transform>();
            // If an id appears more than once, the later transform wins.
            for (int i = 0; i < _nodeIds.Length; i++) map[_nodeIds[i]] = _nodeTransforms[i];
            foreach (var spec in _taskSpecs)
            {
                if (!AnimTask.TryParse(spec, out int nodeId, out int extra,
                        out int slot, out int track)) continue;
                // Specs are skipped without notice if they fail to parse, name a track beyond the
                // decoded count, or name an unmapped node.
                if (track >= anim.Tracks.Length || !map.TryGetValue(nodeId, out var target)) continue;
                var task = new AnimTask(anim, _state, nodeId, extra, slot, track, 0);
                // target is a fresh variable on each iteration, so each closure moves its own
                // transform.
                task.Apply = (type, amount) => ApplyDelta(target, type, amount);
                _tasks.Add(task);
            }
        }

        // Task types: 0/1/2 translate X/Y/Z, 3/4/5 rotate X/Y/Z.
        // Deltas accumulate (+= over frames).
        static void ApplyDelta(Transform t, int type, float amount)
        {
            // Type values outside 0 to 5 are ignored.
            switch (type)
            {
                // Translation amounts are scaled by 0.01, so an amount of 50 moves 0.5 units.
                // Rotation amounts are degrees, applied in local space.
                case 0: t.localPosition += new Vector3(amount * 0.01f, 0, 0); break;
                case 1: t.localPosition += new Vector3(0, amount * 0.01f, 0); break;
                case 2: t.localPosition += new Vector3(0, 0, amount * 0.01f); break;
                case 3: t.localRotation *= Quaternion.AngleAxis(amount, Vector3.right); break;
                case 4: t.localRotation *= Quaternion.AngleAxis(amount, Vector3.up); break;
                case 5: t.localRotation *= Quaternion.AngleAxis(amount, Vector3.forward); break;
            }
        }

        void Update()
        {
            // When the controller owns the clock, this component never advances its own clock.
            if (ExternalClock) return;
            _clock += Time.deltaTime * TimeScale * 181.0;
            Tick((int)_clock);
        }

        /// <summary>Updates every task to the given clock time.</summary>
        public void Tick(int now)
        {
            // With no tasks, TargetState and Gait are not copied into the shared state either.
            if (_tasks.Count == 0) return;
            _state.TargetState = TargetState;
            _state.Gait = Gait;
            foreach (var t in _tasks) t.Update(now);
        }
    }
}
