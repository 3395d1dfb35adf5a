using System;

namespace MW2.Formats
{
    /// <summary>
    /// Mech motion: the flat path plus jump-jet force and fuel drain/recharge, on a 181-ticks/sec clock.
    /// </summary>
    public sealed class MechMotion
    {
        /// <summary>The tick clock.</summary>
        public const double TicksPerSecond = 181.0;

        /// <summary>
        /// Both constants are 1/64. An idle throttle rests at the bias, so full forward input at
        /// scale 1 targets 2/64.
        /// </summary>
        private const float ThrottleBias = 0.015625f;
        private const float FullThrottle = 0.015625f;
        private const float MpToSpeed = 105.49f; // one walking MP is 105.49 speed units
        private const float SpeedFootContactTicks = 90.5f;
        private const float JumpThrustPerMp = 0.1184f;
        private const int FullJumpFuel = 1810;
        private const float JumpHeatPerTick = 0.017578125f;
        private const float HardLandingSpeed = -16.15384f;
        private const float LandingDamageScale = -32.30768f;

        public float MaxSpeed;
        public bool MascActive;

        public float X, Y, Z;
        public float Heading;
        public float VelX, VelY, VelZ;     // speed units per tick

        public float Gravity = 0.0296f;
        public readonly ApproachBlock Turn = new ApproachBlock();
        public readonly ApproachBlock Throttle = new ApproachBlock();
        public readonly ApproachBlock Speed = new ApproachBlock();
        public int JumpMp;
        private int _fuelRechargeRemainder;
        /// <summary>Jump fuel in milliseconds of thrust; full storage is 1810.</summary>
        public int JumpFuel { get; private set; }
        public bool InfiniteJumpFuel { get; private set; }
        public float GeneratedJumpHeat { get; private set; }
        public float ThrottleInput;       // −1..1
        public float TurnInput;           // −1..1
        public float ThrottleScale = 1f;
        public float TurnLimit = 90f;
        public bool Reverse;
        public bool JumpInput;
        public bool JumpLeft, JumpRight, JumpForward, JumpBackward;
        /// <summary>A non-null value replaces the computed turn target.</summary>
        public float? TurnTargetOverride;
        /// <summary>Under manual control, lets an idle throttle creep forward as when turning.</summary>
        public bool FeetToTorso;
        public bool ManualControl = true;
        public bool Airborne { get; private set; }
        /// <summary>−1 idle, 0 moving, 1 at the top gait, 2 reversing.</summary>
        public int AnimTarget = -1;
        public int AnimGait;                          // 0 idle, 1 Walk, 2 Run, 3 above run

        /// <summary>Horizontal ground speed in km/h, negative when the speed runs backwards.</summary>
        public float SpeedKph =>
            (float)(Math.Sqrt((double)(VelX * VelX + VelZ * VelZ)) * TicksPerSecond * 3600.0 / 100000.0) * (Speed.Current < 0f ? -1 : 1);

        /// <summary>The speed shown on the HUD, negative when the speed runs backwards.</summary>
        public int HudSpeedKph =>
            (int)(Math.Sqrt((double)(VelX * VelX + VelY * VelY + VelZ * VelZ)) * 63356.0 / 10002.0 * 1.5) * (Speed.Current < 0f ? -1 : 1);

        /// <summary>
        /// <paramref name="walkingMp"/> is the mech's walking MP (max speed is MP × 105.49);
        /// <paramref name="now"/> seeds the approach blocks (0.3 s turn, 0.2 s speed and throttle).
        /// </summary>
        public MechMotion(int walkingMp, int now, int jumpMp = 0)
        {
            MaxSpeed = walkingMp * MpToSpeed;
            JumpMp = jumpMp;
            // A mech without jets starts with no fuel.
            JumpFuel = jumpMp > 0 ? FullJumpFuel : 0;
            Turn.Init(0f, 0f, 0.3, now);
            Speed.Init(0f, 0f, 0.2, now);
            Throttle.Init(ThrottleBias, ThrottleBias, 0.2, now);
        }

        public void SetJumpMp(int jumpMp)
        {
            var hadJets = JumpMp > 0;
            JumpMp = Math.Max(0, jumpMp);
            // Fuel is refilled only when jets first appear, not when the jump MP changes between
            // non-zero values.
            if (JumpMp > 0 && !hadJets) { JumpFuel = FullJumpFuel; }
        }

        public void SetInfiniteJumpFuel(bool enabled)
        {
            InfiniteJumpFuel = enabled;
            // Enabling infinite fuel refills the tank only if jets are installed.
            if (enabled && JumpMp > 0) { JumpFuel = FullJumpFuel; }
        }

        public void Step(int now, int dt, int animState, bool footContact)
        {
            // The turn target is scaled by the sine of 90° plus the speed lean.
            float turnIn = Math.Clamp(TurnInput, -1f, 1f) * 1024f;
            // The lean is speed/10000 capped at 80, and sin(90 + lean) equals cos(lean), so faster
            // mechs turn less; a lean of 60 halves the turn.
            var leanIn = Math.Min(Speed.Current / 10000f, 80f);
            Turn.Target = turnIn / 1024f * TurnLimit * (float)Math.Sin((leanIn + 90f) * Math.PI / 180.0);
            Throttle.Target = ThrottleInput * FullThrottle * ThrottleScale + ThrottleBias;
            // This is exact float equality, so only a zero throttle input (or zero scale) triggers
            // the creep. The creep target is 1/64 + 1/512, a throttle speed of 1/512.
            if (ManualControl && Throttle.Target == ThrottleBias && (TurnInput != 0f || FeetToTorso))
            {
                Throttle.Target = JumpHeatPerTick;   // turn-in-place on the legs creeps forward
            }
            if (TurnTargetOverride is { } turnOverride)
            {
                Turn.Target = turnOverride;
            }

            var throttleSpeed = Throttle.Current - ThrottleBias;
            // Anything below 1/2048, including reverse throttle, yields a zero speed target, so
            // backward speed comes only from animState 2.
            if (throttleSpeed < 0.00048828125f) { throttleSpeed = 0f; }
            Speed.Target = throttleSpeed * MaxSpeed;
            if (Speed.Target != 0f && animState == 2)
            {
                // animState 2 halves the target and reverses its sign.
                Speed.Target = Speed.Target / 2f * -1f;
            }
            // MASC gives ×1.5 only with foot contact, and not while jets are installed and jump is
            // held.
            if (footContact && MascActive && (JumpMp <= 0 || !JumpInput))
            {
                Speed.Target *= 1.5f;
            }
            // Foot contact sets the speed time constant to 90.5 ticks; nothing here restores the
            // 0.2 s value.
            if (footContact) { Speed.TimeConstant = SpeedFootContactTicks; }

            // 0.016113281 is the bias plus 1/2048. Gait thresholds are 1/256 for walk and 3/256
            // for run above the bias.
            if (Throttle.Current > 0.016113281f)
            {
                var gaitSpeed = Throttle.Current - ThrottleBias;
                if (gaitSpeed < 0f) { gaitSpeed = 0f; }
                AnimTarget = 0;
                if (gaitSpeed < 0.00390625f) { AnimGait = 1; }
                else if (gaitSpeed < 0.01171875f) { AnimGait = 2; }
                else { AnimGait = 3; AnimTarget = 1; }
                if (animState == 2 && AnimGait > 2) { AnimGait = 2; }
                if (Reverse) { AnimTarget = 2; }
            }
            else
            {
                AnimGait = 0;
                AnimTarget = -1;
            }

            // The blocks update after their targets are set, so this tick's targets already pull
            // the values.
            Turn.Update(now);
            Throttle.Update(now);
            Speed.Update(now);
            var speed = Speed.Current;
            if (speed < 0.00048828125f && speed > -0.00048828125f) { speed = 0f; }

            var rad = Heading * Math.PI / 180.0;
            var gx = speed * (float)Math.Sin(rad);
            var gz = speed * (float)Math.Cos(rad);
            // Fuel is checked before this tick's drain, so a tick starting with 1 fuel still
            // thrusts.
            var thrusting = JumpMp > 0 && JumpInput && JumpFuel > 0;
            GeneratedJumpHeat = thrusting ? JumpHeatPerTick * dt : 0f;
            // MaxSpeed / 105.49 recovers walking MP, so the thrust is 0.1184 × jump MP / walking
            // MP; for example, 5 and 5 gives 0.1184.
            var jumpHaccel = MaxSpeed > 0f ? JumpThrustPerMp * JumpMp / (MaxSpeed / MpToSpeed) : 0f;

            float ax = 0f, ay = -Gravity, az = 0f;
            var readyToFall = Airborne || thrusting;
            if (readyToFall)
            {
                // In the air the horizontal velocity is damped by a drag that grows with its square.
                var velocity = (float)Math.Sqrt((double)(VelX * VelX + VelZ * VelZ));
                // Walking MP 4 gives 421.96 × 2.5/64 ≈ 16.48.
                var walkingSpeed = MaxSpeed * 0.015625f * 2.5f;
                if (velocity > 0.0000001f && walkingSpeed > 0.0000001f && jumpHaccel > 0.0000001f)
                {
                    var cap = walkingSpeed * walkingSpeed;
                    // The coefficients are chosen so that at walkingSpeed, (seed × w + linear) × w
                    // equals jumpHaccel: drag exactly cancels jump thrust there.
                    var newtonSeed = (jumpHaccel - jumpHaccel / walkingSpeed / 3f) / (cap - 3f * walkingSpeed / 4f);
                    var linear = (jumpHaccel - newtonSeed * cap) / walkingSpeed;
                    var decel = -((newtonSeed * velocity + linear) * velocity);
                    ax = decel * VelX / velocity;
                    az = decel * VelZ / velocity;
                }
            }
            else
            {
                // On the ground, velocity closes the gap to the heading velocity over at least 45
                // ticks; dt 10 covers 10/45 of the gap, and dt 0 adds nothing.
                var dto = dt < 45 ? 45f : dt;
                ax = dt < 1 ? 0f : (gx - VelX) / dto;
                az = dt < 1 ? 0f : (gz - VelZ) / dto;
            }

            if (thrusting)
            {
                Airborne = true;
                if (VelY > 0f)
                {
                    ay += (Gravity - jumpHaccel) * 3620f * VelY / 100000f;
                }
                ay += jumpHaccel;
                if (TurnInput == 0f && (JumpLeft || JumpRight || JumpForward || JumpBackward))
                {
                    // A directional jump puts the full thrust on the requested horizontal side.
                    ay = VelY > 0f ? -Gravity : 0f;
                    var sin = (float)Math.Sin(rad);
                    var cos = (float)Math.Cos(rad);
                    // Left is perpendicular to the heading vector (sin, cos). Only one direction
                    // applies, in the order left, right, forward, back, and only when not turning.
                    if (JumpLeft) { ax -= cos * jumpHaccel; az += sin * jumpHaccel; }
                    else if (JumpRight) { ax += cos * jumpHaccel; az -= sin * jumpHaccel; }
                    else if (JumpForward) { ax += sin * jumpHaccel; az += cos * jumpHaccel; }
                    else { ax -= sin * jumpHaccel; az -= cos * jumpHaccel; }
                }
            }

            // Jump fuel for installed jets: drains one per millisecond of thrust, recharges at a quarter of that.
            if (JumpMp > 0 && JumpInput && InfiniteJumpFuel)
            {
                JumpFuel = FullJumpFuel;
                _fuelRechargeRemainder = 0;
            }
            else if (JumpMp > 0 && JumpInput)
            {
                // Holding jump drains dt per tick down to zero even with no fuel left, and
                // discards any recharge remainder.
                JumpFuel = Math.Max(0, JumpFuel - dt);
                _fuelRechargeRemainder = 0;
            }
            else if (JumpMp > 0)
            {
                _fuelRechargeRemainder += dt;
                // The remainder carries odd ticks: dt 6 adds 1 and keeps 2, then the next dt 6
                // adds 2 and keeps 0.
                JumpFuel = Math.Min(FullJumpFuel, JumpFuel + _fuelRechargeRemainder / 4);
                _fuelRechargeRemainder %= 4;
            }

            float xStep = 0f, yStep = 0f, zStep = 0f;
            Integrate(ref xStep, ref VelX, ax, dt);
            // Vertical motion integrates only while airborne.
            if (Airborne) { Integrate(ref yStep, ref VelY, ay, dt); }
            Integrate(ref zStep, ref VelZ, az, dt);
            // Horizontal velocities under 1/16 snap to zero after integration.
            if (VelX < 0.0625f && VelX > -0.0625f) { VelX = 0f; }
            if (VelZ < 0.0625f && VelZ > -0.0625f) { VelZ = 0f; }

            X += xStep; Y += yStep; Z += zStep;

            // Heading turns Turn.Current degrees per second (dt/181 s per step); the remainder
            // keeps it within ±360, and it may be negative.
            Heading = (float)((Heading + dt / TicksPerSecond * Turn.Current) % 360.0);
        }

        private static void Integrate(ref float position, ref float velocity, float accel, int dt)
        {
            position += (dt * accel * 0.5f + velocity) * dt;
            velocity += dt * accel;
        }

        /// <summary>Takes off when more than 100 units above <paramref name="groundY"/>, otherwise settles on
        /// it once descending; returns the hard-landing damage.</summary>
        public float LandAt(float groundY)
        {
            // Only a grounded mech more than 100 above the ground takes off; a grounded one
            // otherwise snaps to the ground below.
            if (!Airborne && Y > groundY + 100f) { Airborne = true; return 0f; }
            float drop = 0f;
            if (!Airborne || (VelY <= 0f && Y <= groundY))
            {
                if (Airborne && VelY < HardLandingSpeed && Y < groundY)
                {
                    // Damage requires being strictly below ground; VelY −48.46152 gives (−32.30768
                    // / −32.30768) × 50 = 50.
                    drop = (VelY - HardLandingSpeed) / LandingDamageScale * 50f;
                }
                Y = groundY;
                VelY = 0f;
                Airborne = false;
            }
            return drop;
        }
    }

    /// <summary>
    /// One first-order control block: a gap the next update would cover or overshoot lands whole, everything
    /// else integrates toward the target over the block's time constant.
    /// </summary>
    public sealed class ApproachBlock
    {
        public int LastTime;
        public float Target;
        public float Current;
        public float TimeConstant;

        public void Init(float current, float target, double seconds, int now)
        {
            Current = current;
            Target = target;
            // Seconds convert to ticks; 0.3 s gives 54.3.
            TimeConstant = (float)(seconds * MechMotion.TicksPerSecond);
            LastTime = now;
        }

        public float Update(int now)
        {
            var gap = Target - Current;
            // Gaps under 1e-7 snap to the target.
            if (Math.Abs(gap) < 0.0000001f)
            {
                Current = Target;
            }
            else
            {
                // For example, gap 10, constant 54.3 and 10 elapsed ticks give a step of 1.84.
                // Once elapsed ticks reach the constant, the value lands on the target; zero
                // elapsed leaves it unchanged.
                var step = (now - LastTime) * gap / TimeConstant;
                if ((gap < 0f && step <= gap) || (gap > 0.0000001f && gap <= step))
                {
                    Current = Target;
                }
                else
                {
                    Current += step;
                }
            }
            LastTime = now;
            return Current;
        }
    }

}
