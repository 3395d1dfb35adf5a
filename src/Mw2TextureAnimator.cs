using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Frame-based texture animation: each row swaps the albedo map of its
    /// materials through a set of frames, at a period and mode the level
    /// script sets.
    /// </summary>
    public class Mw2TextureAnimator : MonoBehaviour
    {
        public static Mw2TextureAnimator Instance;

        /// <summary>
        /// Runtime copies of the animated materials, keyed by the original,
        /// so the shared material asset stays untouched.
        /// </summary>
        private readonly Dictionary<Material, Material> _copies = new();

        /// <summary>Animated rows of the level.</summary>
        public System.Collections.Generic.List<Row> Rows = new();
        /// <summary>
        /// Key to row; a later row with the same key replaces an earlier one.
        /// </summary>
        private readonly Dictionary<int, Row> _byKey = new();

        /// <summary>
        /// Starts at 1 so the tick count is never 0; a Start of 0 then always means the row's timer
        /// has not started.
        /// </summary>
        private double _clock = 1.0;

        /// <summary>One animated row: which materials it paints, its frames,
        /// and the level script's speed/mode record.</summary>
        [System.Serializable]
        public class Row
        {
            public int Key;
            public Material[] Materials;
            public Texture2D[] Frames;
            public int Period;
            public int Mode;
            /// <summary>
            /// Runtime state only; Start 0 means the timer starts on the next Update.
            /// </summary>
            [System.NonSerialized] public int Frame;
            [System.NonSerialized] public int Start;
        }

        /// <summary>Resolves a display material to the one the animation
        /// writes to: its per-level override, else itself.</summary>
        public Material Live(Material m) => m != null && _copies.TryGetValue(m, out var c) ? c : m;

        private void OnEnable()
        {
            Instance = this;
            // Lookups are rebuilt on every enable.
            _byKey.Clear();
            _copies.Clear();
            foreach (var row in Rows)
            {
                // Rows left out here are absent from _byKey, so SetSpeed and Restart ignore their
                // keys.
                if (row == null || row.Frames == null || row.Frames.Length == 0 || row.Materials == null)
                {
                    continue;
                }

                // Clone each material once.
                for (var i = 0; i < row.Materials.Length; i++)
                {
                    var m = row.Materials[i];
                    if (m == null)
                    {
                        continue;
                    }

                    // A material shared by several rows is cloned once, so all of them write the
                    // same copy.
                    if (!_copies.TryGetValue(m, out var copy))
                    {
                        copy = new Material(m) { name = m.name + " (animated)" };
                        _copies[m] = copy;
                    }

                    // The row now paints the copy, not the asset.
                    row.Materials[i] = copy;
                }

                _byKey[row.Key] = row;
            }

            // Nothing cloned: the scene scan is skipped.
            if (_copies.Count == 0)
            {
                return;
            }

            // Swap the copies into every renderer that uses an original.
            foreach (var renderer in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // sharedMaterials returns an array copy without creating per-renderer material
                // instances; edits count only once assigned back.
                var mats = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null && _copies.TryGetValue(mats[i], out var copy))
                    {
                        mats[i] = copy;
                        changed = true;
                    }
                }

                if (changed)
                {
                    renderer.sharedMaterials = mats;
                }
            }
        }

        private void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>Sets a row's mode; a row without a period gets the
        /// 45-tick default.</summary>
        public void SetSpeed(int key, int mode)
        {
            if (!_byKey.TryGetValue(key, out var row))
            {
                return;
            }

            row.Mode = mode;
            // An existing nonzero period is kept.
            if (row.Period == 0)
            {
                row.Period = 45;
            }
        }

        /// <summary>Moves a row's frame pointer directly; the row's timer
        /// starts again from there. Frames past 31 clamp to 0.</summary>
        public void Restart(int key, int frame)
        {
            if (!_byKey.TryGetValue(key, out var row))
            {
                return;
            }

            // Example: frame 40 becomes 0; frame 10 in a set of 8 is then ignored below.
            if (frame > 31)
            {
                frame = 0;
            }

            if (frame >= row.Frames.Length)
            {
                // Frames past the end of the set are ignored.
                return;
            }

            row.Frame = frame;
            // Start 0 makes the next Update restart the timer from the current tick.
            row.Start = 0;
            Apply(row);
        }

        private static void Apply(Row row)
        {
            // Rows without materials or without the frame paint nothing.
            if (row.Materials == null || row.Frame >= row.Frames.Length || row.Frames[row.Frame] == null)
            {
                return;
            }

            foreach (var m in row.Materials)
            {
                if (m != null)
                {
                    m.mainTexture = row.Frames[row.Frame];
                }
            }
        }

        private void Update()
        {
            _clock += Time.deltaTime * 181d;
            var ticks = (int)_clock;
            foreach (var row in Rows)
            {
                // Mode 0 or no period leaves the row frozen on its frame.
                if (row.Mode == 0 || row.Period == 0 || row.Frames == null || row.Frames.Length == 0)
                {
                    continue;
                }

                if (row.Start == 0)
                {
                    row.Start = ticks;
                }

                // Example: period 45, 100 ticks since Start: 2 laps.
                var laps = (ticks - row.Start) / row.Period;
                if (laps <= 0)
                {
                    continue;
                }

                // One frame per elapsed period, wrapping at 32 or at the end
                // of the set.
                var frame = row.Frame;
                for (var f = 0; f < laps; f++)
                {
                    // Example: in a set of 5 frames, frame 4 steps to 0.
                    frame = (frame + 1) % 32;
                    if (frame >= row.Frames.Length)
                    {
                        frame = 0;
                    }
                }

                // A frame lower than the last marks a wrap.
                if (row.Mode == 2 && frame < row.Frame)
                {
                    // Mode 2 stops once the frames wrap, back on frame 0.
                    row.Mode = 0;
                    frame = 0;
                }

                row.Frame = frame;
                // Equals Start + laps * Period, keeping the remainder: Start 10, tick 110, period
                // 45 gives 2 laps and Start 100, carrying 10 ticks.
                row.Start = ticks - (ticks - row.Start - laps * row.Period);
                Apply(row);
            }
        }

    }
}
