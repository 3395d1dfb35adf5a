using System;

namespace MW2.Formats
{
    /// <summary>
    /// The fall state machine. Tick-driven: a falling mech tips over until a lower-body node touches
    /// ground, then stays down.
    /// </summary>
    public sealed class MechFall
    {
        /// <summary>Divides a fall normal into the starting rate: <c>normal / 1024</c>.</summary>
        public const float NormalScale = 1024f;

        /// <summary>Angular acceleration per tick².</summary>
        public const float Acceleration = 0.0001f;

        /// <summary>How far from the ground, in either direction, a non-standing unit may be and still count
        /// as grounded.</summary>
        public const float NearGround = 100f;

        /// <summary>When the rate does not keep its sign, the fall only advances while the angle lies inside
        /// this band around zero.</summary>
        public const float FreeAngle = 5f;

        /// <summary>Set by <c>Start</c>; cleared the tick a lower-body node reaches ground.</summary>
        public bool Falling;

        /// <summary>Set when the fall reaches ground; never cleared.</summary>
        public bool Down;

        /// <summary>The accumulated fall angle, wrapped within ±360.</summary>
        public float Angle;

        /// <summary>The angular rate per tick.</summary>
        public float Rate;

        /// <summary>The display pitch; kept out of the 90..270 band.</summary>
        public float Pitch;

        /// <summary>True while falling or down.</summary>
        public bool Frozen => Falling || Down;

        /// <summary>Begins a fall with a rate of <paramref name="normal"/> / <see cref="NormalScale"/>.</summary>
        public void Start(int normal)
        {
            Falling = true;
            // The starting rate is the normal over 1024, so a normal of 512 gives 0.5 degrees per
            // tick.
            Rate = normal / NormalScale;
        }

        /// <summary>A standing unit is always grounded; any other one only within <see cref="NearGround"/>
        /// of the ground.</summary>
        public static bool Grounded(bool standing, float heightAboveGround) =>
            standing || Math.Abs(heightAboveGround) <= NearGround;

        /// <summary>One tick. <paramref name="grounded"/> gates the step; <paramref name="nodeTouches"/> ends
        /// the fall. Returns the change of the display pitch.</summary>
        public float Step(int dt, bool grounded, bool nodeTouches)
        {
            // A fall that is not grounded loses the tick: nothing advances and it is not made up
            // later.
            if (!Falling || !grounded) { return 0f; }
            // Touching ground ends the fall before any angle update, so the final tick adds no
            // pitch.
            if (nodeTouches) { Falling = false; Down = true; return 0f; }
            var angle = Angle;
            var slope = Rate;
            // Constant-acceleration step; for example, dt 10 at rate 0.5 adds (10 × 0.0001 × 0.5 +
            // 0.5) × 10 = 5.005 degrees.
            angle += (dt * Acceleration * 0.5f + slope) * dt;
            slope += dt * Acceleration;
            angle %= 360f;
            // When the new rate and the stored rate do not share a sign (including a zero stored
            // rate), the whole step is dropped unless the previous angle lies strictly inside ±5.
            if (!(slope > 0f && Rate > 0f) && !(slope < 0f && Rate < 0f) && (Angle <= -FreeAngle || Angle >= FreeAngle))
            {
                return 0f;
            }

            var raw = angle - Pitch;
            Angle = angle;
            Rate = slope;
            var prior = Pitch;
            Pitch += raw;
            // Pitch strictly between 90 and 270 snaps to the nearer edge, but exactly 180 is left
            // alone; the returned change includes the snap.
            if (Pitch < 180f && Pitch > 90f) { Pitch = 90f; }
            if (Pitch > 180f && Pitch < 270f) { Pitch = 270f; }
            return Pitch - prior;
        }
    }
}
