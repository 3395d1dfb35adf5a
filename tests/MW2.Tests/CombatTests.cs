using System;
using System.Collections.Generic;
using System.Text;
using MW2.Formats;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>A .mek image in the game's layout: the header, 8 sections of 40 bytes, weapons, then the name.</summary>
    internal static class MekImage
    {
        public static byte[] Write(int tons, int[] front, int[] rear, int[] internals, int[][] items, int[] flags, int[] weapons, string name)
        {
            var d = new byte[512];
            void I32(int at, int v) { BitConverter.GetBytes(v).CopyTo(d, at); }
            I32(0, tons);
            I32(4, 4);
            I32(12, 10);
            I32(16, weapons.Length);
            for (int s = 0; s < 8; s++)
            {
                int o = 24 + s * 40;
                I32(o, front[s]);
                I32(o + 4, rear[s]);
                I32(o + 8, internals[s]);
                int[] list = items[s] ?? new int[0];
                for (int i = 0; i < list.Length; i++) BitConverter.GetBytes((ushort)list[i]).CopyTo(d, o + 12 + i * 2);
                BitConverter.GetBytes((short)list.Length).CopyTo(d, o + 36);
                BitConverter.GetBytes((ushort)flags[s]).CopyTo(d, o + 38);
            }
            for (int i = 0; i < weapons.Length; i++) I32(344 + i * 8, weapons[i]);
            Encoding.ASCII.GetBytes(name).CopyTo(d, 344 + weapons.Length * 8);
            return d;
        }
    }

    /// <summary>Damage as a shot deals it, and the other mission rules mended with it.</summary>
    [Collection("Engine")]
    public class CombatTests : IDisposable
    {
        static readonly IList<WeaponDef> Table = new List<WeaponDef>
        {
            new WeaponDef { Name = "None" }, new WeaponDef { Name = "Laser", Flags = 4, Burst = 1, RangeMeters = 300 },
        };

        // Right torso rear 2, centre torso rear 3, left torso rear 2; weapon 100 in the centre
        // torso; the left arm (5) keeps its overflow (flag 0x100).
        static readonly byte[] Mek = MekImage.Write(50,
            new[] { 3, 4, 5, 4, 2, 2, 4, 4 }, new[] { 0, 2, 3, 2, 0, 0, 0, 0 }, new[] { 3, 10, 12, 10, 4, 4, 8, 8 },
            new[] { null, null, new[] { 100 }, null, null, null, null, null }, new[] { 0, 0, 0, 0, 0, 0x100, 0, 0 },
            new[] { 100 }, "TST00STD");

        static readonly Vector3 Centre = Vector3.zero, RightArm = new Vector3(0.4f, 0f, 0f), LeftArm = new Vector3(-0.4f, 0f, 0f);
        static readonly Vector3 InFront = new Vector3(0f, 0f, 10f), Behind = new Vector3(0f, 0f, -10f);

        public CombatTests()
        {
            PlayerLoop.Reset();
            Mw2MechCombat.Difficulty = 1;
            Mw2MissionDirector.Stats = new CombatCareer();
            Mw2MissionDirector.Salvage = new SalvageFile();
        }

        public void Dispose()
        {
            Mw2UnitView.Current = null;
            PlayerLoop.Reset();
        }

        /// <summary>A unit set up as the mission builder does, standing at the origin facing +z (a 1 m box).</summary>
        static Mw2MechCombat Unit(string name, int side, bool player, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            Mw2MechCombat.Setup(go, MekLoadout.Decode(Mek), Table, side, player, name);
            var unit = go.GetComponent<Mw2MechCombat>();
            unit.MekBytes = Mek;
            unit.MekName = "TST00STD";
            return unit;
        }

        [Fact]
        public void Damage_TakesArmourFirstKeepsFractionsThenStructureWithACritical()
        {
            // An enemy at difficulty 1 carries three times its armour: 15 on the centre torso.
            var unit = Unit("Target", 1, false, Centre);
            Assert.Equal(15, unit.Front[2]);
            unit.ApplyDamage(0.6f, Centre, InFront, null);
            Assert.Equal(15, unit.Front[2]);
            unit.ApplyDamage(0.6f, Centre, InFront, null);
            Assert.Equal(14, unit.Front[2]);
            unit.ApplyDamage(14f, Centre, InFront, null);
            Assert.Equal(new[] { 0, 12 }, new[] { unit.Front[2], unit.Internal[2] });
            Assert.False(unit.Weapons[0].Broken);
            unit.ApplyDamage(5f, Centre, InFront, null);
            Assert.Equal(7, unit.Internal[2]);
            Assert.True(unit.Weapons[0].Broken);
            Assert.Empty(unit.SectionItems[2]);
        }

        [Fact]
        public void Damage_ACriticalOnAHeatSinkLeavesTheItemAfterIt()
        {
            // The centre torso holds a heat sink, then weapon 100; seed 1 makes the critical take slot 0.
            byte[] mek = MekImage.Write(50, new[] { 3, 4, 5, 4, 2, 2, 4, 4 }, new[] { 0, 2, 3, 2, 0, 0, 0, 0 }, new[] { 3, 10, 12, 10, 4, 4, 8, 8 },
                new[] { null, null, new[] { 8000, 100 }, null, null, null, null, null }, new int[8], new[] { 100 }, "TST00STD");
            var go = new GameObject("Target");
            Mw2MechCombat.Setup(go, MekLoadout.Decode(mek), Table, 1, false, "Target");
            var unit = go.GetComponent<Mw2MechCombat>();
            int sinks = unit.HeatSinks;
            UnityEngine.Random.InitState(1);
            unit.ApplyDamage(16f, Centre, InFront, null);
            Assert.Equal(sinks - 1, unit.HeatSinks);
            Assert.Equal(new[] { 100 }, unit.SectionItems[2]);
        }

        [Fact]
        public void Damage_FromBehindTakesRearArmourOnlyOnTheTorso()
        {
            var unit = Unit("Target", 1, false, Centre);
            unit.ApplyDamage(4f, Centre, Behind, null);
            Assert.Equal(new[] { 15, 5 }, new[] { unit.Front[2], unit.Rear[2] });
            // An arm has no rear armour: a hit from behind takes its front armour.
            unit.ApplyDamage(4f, RightArm, Behind, null);
            Assert.Equal(new[] { 2, 4 }, new[] { unit.Front[4], unit.Internal[4] });
        }

        [Fact]
        public void Damage_DestroysASectionAndPassesTheRestInwardUnlessItsFlagKeepsIt()
        {
            var unit = Unit("Target", 1, false, Centre);
            // Right arm: 6 armour and 4 structure, so 5 of 15 pass to the right torso.
            unit.ApplyDamage(15f, RightArm, InFront, null);
            Assert.True(unit.SectionGone[4]);
            Assert.Equal(new[] { 0, 7, 10 }, new[] { unit.Internal[4], unit.Front[1], unit.Internal[1] });
            // A section already gone passes the whole hit on.
            unit.ApplyDamage(3f, RightArm, InFront, null);
            Assert.Equal(4, unit.Front[1]);
            // The left arm's flag 0x100 keeps its overflow from the left torso.
            unit.ApplyDamage(15f, LeftArm, InFront, null);
            Assert.True(unit.SectionGone[5]);
            Assert.Equal(12, unit.Front[3]);
            Assert.False(unit.Destroyed);
        }

        [Fact]
        public void Damage_ThroughTheCentreTorsoKillsTheUnitCreditsThePlayerAndLeavesAWreck()
        {
            var player = Unit("Player", 0, true, InFront);
            var unit = Unit("Target", 1, false, Centre);
            unit.GamepieceType = 1;
            unit.Team = 1;
            unit.ApplyDamage(40f, Centre, InFront, player);
            Assert.True(unit.Destroyed);
            Assert.True(unit.SectionGone[2]);
            Assert.Equal(1, Mw2MissionDirector.Stats[CombatCareer.EnemyMechKills]);
            SalvageFile.Wreck wreck = Assert.Single(Mw2MissionDirector.Salvage.Wrecks);
            Assert.Equal(0x2000, wreck.Flags[2] & 0x2000);
            Assert.Equal(0, wreck.Internal[2]);
            Assert.False(player.Destroyed);
        }

        [Fact]
        public void TextureAnimator_RestartPutsARunningRowBackOnItsFrameAndRestartsTheTimer()
        {
            var anim = new GameObject("Animator").AddComponent<Mw2TextureAnimator>();
            var frames = new[] { new Texture2D(1, 1), new Texture2D(1, 1), new Texture2D(1, 1), new Texture2D(1, 1) };
            var material = new Material(Shader.Find("Standard"));
            anim.Rows.Add(new Mw2TextureAnimator.Row { Key = 5, Materials = new[] { material }, Frames = frames, Period = 45, Mode = 1 });
            anim.enabled = false;
            anim.enabled = true;
            // 181 ticks a second at 60 frames: a 45-tick period is about 15 frames.
            for (int i = 0; i < 40; i++) PlayerLoop.Step();
            Assert.Same(frames[2], anim.Live(material).mainTexture);
            anim.Restart(5, 0);
            Assert.Same(frames[0], anim.Live(material).mainTexture);
            anim.Restart(5, 9);
            Assert.Same(frames[0], anim.Live(material).mainTexture);
            for (int i = 0; i < 10; i++) PlayerLoop.Step();
            Assert.Same(frames[0], anim.Live(material).mainTexture);
            for (int i = 0; i < 10; i++) PlayerLoop.Step();
            Assert.Same(frames[1], anim.Live(material).mainTexture);
        }

        sealed class View : IUnitView
        {
            public bool Answer;
            public bool Throws;
            public bool Died(Mw2MechCombat unit, Vector3 origin)
            {
                if (Throws) throw new InvalidOperationException("view");
                return Answer;
            }
            public bool Burst(Mw2MechCombat unit, Vector3 point) { return Answer; }
            public void SectionLost(Mw2MechCombat unit, int location, Vector3 point) { }
            public void BlownApart(Mw2MechCombat unit, Vector3 origin) { }
        }

        [Fact]
        public void UnitView_DiedTellsWhetherTheOriginalDeathIsDrawn()
        {
            var unit = Unit("Target", 1, false, Centre);
            Assert.True(Mw2UnitView.Died(unit, Centre));
            Mw2UnitView.Current = new View { Answer = false };
            Assert.False(Mw2UnitView.Died(unit, Centre));
            // A failing view is logged and leaves the original drawn.
            Mw2UnitView.Current = new View { Throws = true };
            Assert.True(Mw2UnitView.Died(unit, Centre));
        }
    }
}
