/*
 * Checks the pure movement, contact, aiming, heat, power and animation rules without the engine:
 * each test builds one rule object or calls one static rule, drives it with tick times or sample
 * values, and compares the results with numbers traced by hand. Tick arguments are absolute times,
 * so a repeated time adds no elapsed ticks. The tests share no state and need no engine
 * collection.
 */
using System.Collections.Generic;
using MW2.Formats;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The movement, contact, aiming and heat rules the mission runs on.</summary>
    public class MotionRulesTests
    {
        [Fact]
        public void ApproachBlock_StepsByElapsedOverConstantAndLandsOnOvershoot()
        {
            var block = new ApproachBlock();
            block.Init(0f, 10f, 0.3, 0);
            Assert.Equal(54.3f, block.TimeConstant, 3);
            // Linear, not exponential: the value moves elapsed over constant of the gap, 0 + (10 -
            // 0) * 10 / 54.3 = 1.8416.
            Assert.Equal(1.8416f, block.Update(10), 3);
            // The next 60 ticks would pass the target, so the value lands on it.
            Assert.Equal(10f, block.Update(70));
            block.Target = 20f;
            // Same time as the last update, so no ticks pass and the new target does not move the
            // value.
            Assert.Equal(10f, block.Update(70));
        }

        [Fact]
        public void MechMotion_JumpFuelDrainsPerTickAndRechargesAQuarterWithRemainder()
        {
            var mech = new MechMotion(4, 0, 5);
            Assert.Equal(1810, mech.JumpFuel);
            mech.JumpInput = true;
            mech.Step(10, 10, 0, false);
            Assert.Equal(1800, mech.JumpFuel);
            Assert.True(mech.Airborne);
            Assert.Equal(0.17578125f, mech.GeneratedJumpHeat, 6);
            mech.JumpInput = false;
            // Recharge is a quarter of the elapsed ticks with the remainder kept: 6 ticks give 1
            // with 2 left over, then 6 + 2 = 8 give 2, so 1800 becomes 1801 and then 1803.
            mech.Step(16, 6, 0, false);
            Assert.Equal(1801, mech.JumpFuel);
            mech.Step(22, 6, 0, false);
            Assert.Equal(1803, mech.JumpFuel);

            // A mech without jets has no fuel; jets appearing fill the tank, a changed jump MP does not.
            var walker = new MechMotion(4, 0);
            Assert.Equal(0, walker.JumpFuel);
            walker.SetJumpMp(3);
            Assert.Equal(1810, walker.JumpFuel);
            walker.JumpInput = true;
            walker.Step(10, 10, 0, false);
            // Jets were already there, so a new jump MP leaves the drained tank at 1800 instead of
            // refilling it.
            walker.SetJumpMp(6);
            Assert.Equal(1800, walker.JumpFuel);
        }

        [Fact]
        public void MechMotion_LandAtTakesOffAboveHundredAndDamagesOnlyHardLandings()
        {
            var hard = new MechMotion(4, 0);
            // 150 is more than 100 above the ground, so the grounded mech takes off and the
            // landing deals no damage.
            hard.Y = 150f;
            Assert.Equal(0f, hard.LandAt(0f));
            Assert.True(hard.Airborne);
            hard.VelY = -48.46152f;
            hard.Y = -1f;
            // A fall at about 48.46 counts as hard and returns 50 damage; the soft mech's fall at
            // 10 returns 0. Both are put back on the ground at Y 0.
            Assert.Equal(50f, hard.LandAt(0f), 3);
            Assert.False(hard.Airborne);
            Assert.Equal(0f, hard.Y);

            var soft = new MechMotion(4, 0);
            soft.Y = 150f;
            soft.LandAt(0f);
            soft.VelY = -10f;
            soft.Y = -1f;
            Assert.Equal(0f, soft.LandAt(0f));
            Assert.False(soft.Airborne);

            // A grounded mech up to 100 above the ground snaps down to it.
            var step = new MechMotion(4, 0);
            step.Y = 100f;
            Assert.Equal(0f, step.LandAt(0f));
            Assert.False(step.Airborne);
            Assert.Equal(0f, step.Y);
        }

        [Fact]
        public void MechSphereContact_ResolvePushesOutToTouchingWithHalfRelativeSpeed()
        {
            // The length is approximate: 4.75 where the exact length is 5.
            Assert.Equal(4.75, MechSphereContact.Length(3f, 4f, 0f), 6);

            var self = new MechSphereContact.Body { X = 3f, Y = 4f, Z = 0f, Radius = 2f, Vx = 6f };
            var other = new MechSphereContact.Body { Radius = 3f };
            Assert.Equal(MechSphereContact.Result.Contact, MechSphereContact.Resolve(ref self, other, false, false));
            // The mover is pushed along its own direction to the combined radius, 2 + 3 = 5. It is
            // normalised by the approximate length 4.75, and its speed of 6 becomes half, 3, along
            // the same direction.
            Assert.Equal(3f / 4.75f * 5f, self.X, 4);
            Assert.Equal(4f / 4.75f * 5f, self.Y, 4);
            Assert.Equal(3f / 4.75f * 3f, self.Vx, 4);
            Assert.Equal(4f / 4.75f * 3f, self.Vy, 4);

            // An approximate distance equal to the combined radius is a miss; a dead body stops the mover where it is.
            var touching = new MechSphereContact.Body { X = 3f, Y = 4f, Radius = 2f };
            // Approximate distance 4.75 equals the radii 2 + 2.75, and touching alone is not
            // contact.
            Assert.Equal(MechSphereContact.Result.Miss, MechSphereContact.Resolve(ref touching, new MechSphereContact.Body { Radius = 2.75f }, false, false));
            var intoDead = new MechSphereContact.Body { X = 1f, Radius = 2f };
            // With the last flag set, the result is DeadImpact and the position is not pushed.
            Assert.Equal(MechSphereContact.Result.DeadImpact, MechSphereContact.Resolve(ref intoDead, other, false, true));
            Assert.Equal(1f, intoDead.X);

            // Coincident centres push along +Z, and a slow relative speed still leaves at speed 1.
            var same = new MechSphereContact.Body { Radius = 1f };
            // With no direction to push along, the mover goes to +Z at the combined radius 2, and
            // the relative speed of 0 is raised to 1.
            MechSphereContact.Resolve(ref same, new MechSphereContact.Body { Radius = 1f }, false, false);
            Assert.Equal(2f, same.Z);
            Assert.Equal(1f, same.Vz);
            // Either flag value, in the first or in the second argument, makes a pair ineligible.
            Assert.False(MechSphereContact.Eligible(0x100, 0));
            Assert.False(MechSphereContact.Eligible(0, 0x4000));
            Assert.True(MechSphereContact.Eligible(0, 0));
        }

        [Fact]
        public void AiLeadPoint_HeadingByQuadrant()
        {
            // Degrees of the angle of (x, z) measured from +Z, so (1, 2) gives 26.57. Zero input
            // returns 45 rather than 0.
            Assert.Equal(45f, AiLeadPoint.Heading(0f, 0f));
            Assert.Equal(0f, AiLeadPoint.Heading(0f, 5f));
            Assert.Equal(180f, AiLeadPoint.Heading(0f, -5f));
            Assert.Equal(-90f, AiLeadPoint.Heading(-3f, 0f));
            Assert.Equal(135f, AiLeadPoint.Heading(1f, -1f));
            Assert.Equal(-135f, AiLeadPoint.Heading(-1f, -1f));
            Assert.Equal(26.57f, AiLeadPoint.Heading(1f, 2f), 1);
        }

        [Fact]
        public void AiLeadPoint_PredictProjectsWholeTicksAndRejectsOutOfRangeFlights()
        {
            var self = new AiLeadPoint.Vector(0f, 0f, 0f);
            var target = new AiLeadPoint.Vector(0f, 0f, 1000f);
            var away = new AiLeadPoint.Vector(0f, 0f, 10f);
            var point = default(AiLeadPoint.Vector);
            float bearing = 0f, pitch = 0f;
            // A target moving away at 10 against a weapon speed of 50 is met after 1000 / 40 = 25 ticks.
            Assert.True(AiLeadPoint.Predict(self, target, away, 1000f, 50f, 100, 1, 170f, ref point, ref bearing, ref pitch));
            Assert.Equal(1250f, point.Z);
            Assert.Equal(-170f, bearing);
            Assert.Equal(0f, pitch);

            // A target that does not move gives no prediction.
            Assert.False(AiLeadPoint.Predict(self, target, new AiLeadPoint.Vector(0f, 0f, 0f), 1000f, 50f, 100, 1, 0f, ref point, ref bearing, ref pitch));
            // The 25-tick flight fails with 24 as the first tick limit and with 25 as the second.
            Assert.False(AiLeadPoint.Predict(self, target, away, 1000f, 50f, 24, 1, 0f, ref point, ref bearing, ref pitch));
            Assert.False(AiLeadPoint.Predict(self, target, away, 1000f, 50f, 100, 25, 0f, ref point, ref bearing, ref pitch));
        }

        [Fact]
        public void AimConvergence_HitSetsLongDistanceAndDistanceChasesItOverThirtySixTicks()
        {
            var aim = new AimConvergence();
            aim.Update(0, true, 1000f);
            Assert.Equal(2000, aim.LongDistance);
            Assert.Equal(50000, aim.Distance);
            // 18 of 36 ticks close half the gap; the long distance drifts back by 48000 * 18 / 3620.
            aim.Update(18, false, 0f);
            Assert.Equal(2238, aim.LongDistance);
            Assert.Equal(26119, aim.Distance);
            // After the full 36 ticks the distance has reached the long distance.
            aim.Update(54, false, 0f);
            Assert.Equal(aim.LongDistance, aim.Distance);
            // A new hit replaces the drifted long distance outright.
            aim.Update(55, true, 7000f);
            Assert.Equal(7000, aim.LongDistance);
        }

        [Fact]
        public void MechHeatExplosion_FirstLiveAmmoBinSkippingGoneSections()
        {
            var sections = new IList<int>[]
            {
                new List<int> { 10001 },
                new List<int> { 10002 },
                new List<int> { 500, 10003 },
            };
            var gone = new[] { false, true };
            // The second section is marked gone and is skipped. A filter that passes no id gives
            // (0, -1).
            Assert.Equal((3, 1), MechHeatExplosion.FirstLiveAmmo(sections, gone, id => id != 10001));
            Assert.Equal((0, -1), MechHeatExplosion.FirstLiveAmmo(sections, gone, id => false));
        }

        [Fact]
        public void MechPowerTiming_DeadlineIsSixSecondsPlusRandomAndReadyAfterIt()
        {
            int deadline = MechPowerTiming.Deadline(1000, 100);
            // The random part is passed in as 100, which makes the deadline exact.
            Assert.Equal(2186, deadline);
            // Ready only strictly after the deadline.
            Assert.False(MechPowerTiming.Ready(2186, deadline));
            Assert.True(MechPowerTiming.Ready(2187, deadline));
            Assert.True(MechPowerTiming.WeaponControlsEnabled(2));
            Assert.False(MechPowerTiming.WeaponControlsEnabled(1));
        }

        [Fact]
        public void AnimTask_LoopRestartsOnTheFrameAfterTheLoopStart()
        {
            var anim = new Anim
            {
                Tracks = new[] { new Anim.Track { Deltas = new float[4] } },
                Frames = new[] { new Anim.Frame(), new Anim.Frame { Flags = 2 }, new Anim.Frame(), new Anim.Frame { Flags = 8 } },
            };
            // Frame 1 carries flag 2 and frame 3 flag 8. Updates every 10 step one frame, and past
            // the last one the task returns to frame 2, the frame after the flagged loop start.
            var task = new AnimTask(anim, new MechAnimState { TargetState = 0 }, 0, 10, 128, 0, 0);
            for (int now = 0; now <= 30; now += 10) task.Update(now);
            task.Update(40);
            Assert.Equal(2, task.CurrentFrame);
        }
    }
}
