using System;
using System.IO;
using System.Linq;
using MW2.Formats;
using SampleGame;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>
    /// The sample's WALK and DUEL missions built in this process and played by the keys of the
    /// sample's inputw.map: Q/E twist the torso, Space fires the jump jets (on the jump-jet
    /// variant MEK), T targets the unit at the reticle, whose damage the target display shows.
    /// </summary>
    [Collection("Engine")]
    public class TorsoJumpTargetTests : MissionFixture
    {
        /// <summary>Writes the sample folder, starts the loop with the device script and builds the
        /// mission with the given player MEK.</summary>
        GameObject Build(string mission, string mek, params string[] script)
        {
            SampleFolder.Write(_game);
            ShellSession.StartLoop(_folder, script);
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            return ShellSession.BuildMission(_game, mission, mek).Player.gameObject;
        }

        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Assert.True(PlayerLoop.Step());
        }

        [Fact]
        public void TorsoTwist_HoldingETurnsTheTorsoRightWhileTheLegsKeepTheirHeading()
        {
            var player = Build(SamplePlay.Walk, SampleMission.PlayerMek, "600 down E", "630 up E", "700 down Q");
            var twist = player.GetComponent<Mw2TorsoTwist>();
            var legs = player.GetComponent<Mw2MechController>();
            Run(599);
            float heading = legs.HeadingDeg;
            Assert.Equal(0f, twist.Current);
            Run(100);
            // Released, the twist settles where the key left it; the legs have not turned.
            Assert.True(twist.Current > 5f, twist.Current.ToString());
            Assert.True(Math.Abs(twist.Target - twist.Current) < 0.5f, twist.Target + " vs " + twist.Current);
            Assert.Equal(heading, legs.HeadingDeg, 1);
            Assert.Equal(heading + twist.Current, twist.TorsoYaw.eulerAngles.y, 1);
            // Q twists it back to the left.
            float right = twist.Current;
            Run(60);
            Assert.True(twist.Current < right - 5f, twist.Current.ToString());
        }

        [Fact]
        public void Jump_HoldingSpaceOnTheJumpJetMekLiftsTheMechAndBurnsFuelThenItLands()
        {
            var player = Build(SamplePlay.Walk, SamplePlay.JumpMek, "600 down Space", "720 up Space");
            var legs = player.GetComponent<Mw2MechController>();
            Run(599);
            Assert.Equal(SamplePlay.JumpMp, legs.JumpMp);
            Assert.False(legs.Airborne);
            float ground = legs.AltitudeUnits;
            int fuel = legs.JumpFuel;
            Run(60);
            Assert.True(legs.Airborne);
            Assert.True(legs.AltitudeUnits > ground + 100f, legs.AltitudeUnits + " from " + ground);
            Assert.True(legs.JumpFuel < fuel, legs.JumpFuel + " of " + fuel);
            // The jets' loop plays while they thrust.
            Assert.Contains(player.GetComponents<AudioSource>(), a => a.isPlaying && a.clip.name == "JETS");
            for (int i = 0; i < 1200 && legs.Airborne; i++) Run(1);
            Assert.False(legs.Airborne);
            Assert.Equal(ground, legs.AltitudeUnits, 0);
        }

        [Fact]
        public void Target_TKeyTargetsTheFoeAtTheReticleAndItsDisplayShowsTheSectionsTheShotsDamage()
        {
            // V pitches the torso down onto the foe leader 40 m ahead, T targets it, Enter fires.
            var presses = Enumerable.Range(0, 10).Select(i => (640 + i * 45) + " key Return");
            var player = Build(SamplePlay.Duel, SampleMission.PlayerMek, new[] { "600 down V", "620 up V", "630 key T" }.Concat(presses).ToArray());
            var combat = player.GetComponent<Mw2MechCombat>();
            Run(629);
            Assert.Null(combat.Target);
            Run(3);
            var foe = combat.Target;
            Assert.NotNull(foe);
            Assert.Equal(1, foe.Team);
            // The target display shades each part of the target by its section's damage level.
            var map = foe.GetComponent<Mw2HitMap>();
            var centre = map.Nodes.Where(n => map.SectionOf(n) == 2).ToArray();
            Assert.NotEmpty(centre);
            int armour = foe.Front[2], level = centre.Max(n => map.LevelOf(n));
            Run(500);
            Assert.Same(foe, combat.Target);
            Assert.True(foe.Front[2] < armour, string.Join(",", foe.Front));
            Assert.True(centre.Max(n => map.LevelOf(n)) > level, level.ToString());
        }
    }
}
