/*
 * Decodes a path table into points, angles and per-segment tick counts and plays it back.
 * PathMotion finds the segment holding the elapsed time and interpolates a position target along
 * it, adding a heading and climb angle when Rotate is set. Six ApproachFilter cells, three for
 * position and three for angles in 360-degree mode, then ease the shown values toward those
 * targets, so Position and Angles trail the raw path. Update expects a rising tick count and
 * returns false once the walk has finished or the table has fewer than two points.
 */
using System;
using System.IO;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>Path table: a 64-byte name followed by 28-byte records of
    /// position, angles and ticks.</summary>
    public sealed class PathTable
    {
        public string Name;
        public Vector3[] Points;
        public Vector3[] Angles;            // pitch/yaw/roll
        public int[] Ticks;                 // duration of the segment starting at each point
        public const int MaxTables = 64;
        public const int MaxPoints = 64;

        public static PathTable Decode(byte[] d, int body, int length)
        {
            // Each record is 28 bytes after the 64-byte name, so length 148 gives 3 points. A
            // partial trailing record is dropped, and because division truncates toward zero, a
            // length of 37 to 63 yields an empty table rather than null.
            int n = (length - 64) / 28;
            if (n < 0 || n > MaxPoints) return null;
            var t = new PathTable { Name = BwdChunks.ReadString(d, body, 64),
                                    Points = new Vector3[n], Angles = new Vector3[n], Ticks = new int[n] };
            for (int i = 0; i < n; i++)
            {
                // Each record holds three int32 position components, three int32 angles, then the
                // tick count, all read in the platform byte order.
                int o = body + 64 + i * 28;
                t.Points[i] = new Vector3(
                    BitConverter.ToInt32(d, o), BitConverter.ToInt32(d, o + 4), BitConverter.ToInt32(d, o + 8));
                t.Angles[i] = new Vector3(
                    BitConverter.ToInt32(d, o + 12), BitConverter.ToInt32(d, o + 16), BitConverter.ToInt32(d, o + 20));
                t.Ticks[i] = BitConverter.ToInt32(d, o + 24);
            }
            return t;
        }
    }

    /// <summary>Queued path walk request.</summary>
    public sealed class PathTask
    {
        public string File;
        public int Node;
        /// <summary>
        /// Update only checks for 1 and 2. Value 1 restarts from point 0 with reset filters once
        /// the last point's segment is reached, and 2 stops there. Any other value keeps looping:
        /// it runs the closing segment from the last point back to the first, then wraps the
        /// overrun time.
        /// </summary>
        public int Mode;        // 0 hold, 1 restart, 2 finish
        public bool Rotate;     // turn yaw/pitch along the direction of travel

        public string PathName;
        public PathTable Path;
    }

    /// <summary>Per-axis motion cell: each update the value slides toward the target
    /// in proportion to the elapsed ticks. Period != 0 is angle mode, where the
    /// difference takes the short way round.</summary>
    public struct ApproachFilter
    {
        public int LastTick;
        public float Target, Value, Ticks, Period;

        /// <summary>
        /// Ticks is the easing time at 181 ticks per second, so the 0.3 seconds used by PathMotion
        /// gives 54.3 ticks.
        /// </summary>
        public static ApproachFilter Init(float target, float value, double seconds, int now, float period = 0)
            => new ApproachFilter { Target = target, Value = value, Ticks = (float)(seconds * 181d), LastTick = now, Period = period };

        public float Update(int now)
        {
            float delta = Target - Value;
            if (Period != 0)
            {
                float half = Period / 2;
                delta = CFmod(delta, Period);
                if (delta > half) delta -= Period;
                else if (delta < -half) delta += Period;
            }
            else if (Math.Abs(delta) < 1e-07f)
            {
                Value = Target;
                LastTick = now;
                return Value;
            }
            // Each call closes the share of the gap that elapsed/Ticks gives. For example, a gap
            // of 10 with Ticks 54.3 and 5 elapsed ticks moves about 0.92. A step that reaches or
            // passes the target lands on it exactly.
            float cap = (now - LastTick) * delta / Ticks;
            if ((delta < 0 && cap <= delta) || (delta > 1e-7f && delta <= cap))
                Value = Target;             // direction-aware landing test
            else
                Value += cap;
            if (Period != 0) Value = CFmod(Value, Period);
            LastTick = now;
            return Value;
        }

        // Truncated remainder with the sign of a, like C's fmod.
        public static float CFmod(float a, float b)
            => (float)(a - b * Math.Truncate((double)a / b));
    }

    /// <summary>One running path walk: the table plus the filters that ease toward it.</summary>
    public sealed class PathMotion
    {
        public readonly PathTask Task;
        int _start, _total;
        ApproachFilter _x, _y, _z, _pitch, _yaw, _roll;
        public bool Finished;

        public Vector3 Position => new Vector3(_x.Value, _y.Value, _z.Value);
        public Vector3 Angles => new Vector3(_pitch.Value, _yaw.Value, _roll.Value);

        public PathMotion(PathTask task, int now)
        {
            Task = task;
            _start = now;
            foreach (int t in task.Path.Ticks) _total += t;
            ResetFilters(now);
        }

        public bool Update(int now)
        {
            var t = Task.Path;
            int n = t.Points.Length;
            if (n < 2 || Finished) return false;
            int elapsed = now - _start;
            // Walks the cumulative tick sums to the first segment ending at or after the elapsed
            // time. For example, ticks 10, 20, 30 with elapsed 15 give segment 1, segStart 10 and
            // frac 0.25. i ends at n when the time is past the total.
            int chunk = 0, segStart = 0, i = 0;
            for (; i < n; i++)
            {
                segStart = chunk;
                chunk += t.Ticks[i];
                if (elapsed <= chunk) break;
            }
            if (i >= n - 1)
            {
                if (Task.Mode == 2) { Finished = true; return false; }
                if (Task.Mode == 1) { i = 0; elapsed = 0; _start = now; segStart = 0; ResetFilters(now); }
                else if (i == n)
                {
                    i = 0;
                    elapsed -= _total;
                    _start = now - elapsed;
                    segStart = 0;
                }
            }
            var elementIndex = i;
            var a = t.Points[elementIndex];
            var b = elementIndex == n - 1 ? t.Points[0] : t.Points[elementIndex + 1];
            float frac = (elapsed - segStart) / (float)t.Ticks[elementIndex];

            _x.Target = (b.x - a.x) * frac + a.x;
            _y.Target = (b.y - a.y) * frac + a.y;
            _z.Target = (b.z - a.z) * frac + a.z;
            _x.Update(now); _y.Update(now); _z.Update(now);

            var ang = t.Angles[elementIndex];
            float targetYaw = ang.y;
            if (Task.Rotate)
                targetYaw += Mathf.Atan2(b.x - a.x, b.z - a.z) * Mathf.Rad2Deg;
            SetTarget(ref _yaw, targetYaw);

            float targetPitch = ang.x;
            if (Task.Rotate)
                targetPitch -= (float)(Math.Atan2(b.y - a.y, Math.Sqrt((double)(b.x - a.x) * (b.x - a.x) + (double)(b.z - a.z) * (b.z - a.z))) * (180 / Math.PI));
            SetTarget(ref _pitch, targetPitch);
            SetTarget(ref _roll, ang.z);

            _roll.Update(now); _yaw.Update(now); _pitch.Update(now);
            return true;
        }

        void ResetFilters(int now)
        {
            var p = Task.Path.Points[0];
            _x = ApproachFilter.Init(p.x, p.x, 0.3, now, 0f);
            _y = ApproachFilter.Init(p.y, p.y, 0.3, now, 0f);
            _z = ApproachFilter.Init(p.z, p.z, 0.3, now, 0f);
            _pitch = ApproachFilter.Init(0, 0, 0.3, now, 360f);
            _yaw = ApproachFilter.Init(0, 0, 0.3, now, 360f);
            _roll = ApproachFilter.Init(0, 0, 0.3, now, 360f);
        }

        static void SetTarget(ref ApproachFilter filter, float target)
        {
            filter.Target = target;
            // Shifts Value by whole turns so it lies within 360 of the new target, e.g. 710
            // against target 10 becomes 350. Update then turns the short way, here by +20.
            filter.Value = target - ApproachFilter.CFmod(target - filter.Value, 360f);
        }
    }
}
