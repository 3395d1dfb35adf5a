/*
 * Tests that build small scene records in memory (MTBL orders, FTBL formations, WTHR weather) and
 * load them through Mission.Load from a one-entry project archive. They then check the loaded
 * records and the runtime rules that use them: the director's timing and gating, order conditions,
 * formation slots, weather flags, sky and ground lookup, the shot slot pool and the salvage file
 * round trip. Tests that drive components start the player loop and start it again in finally, so
 * the next test gets a fresh loop even after a failed assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MW2.Formats;
using SampleGame;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The mission records that Mission.Load fills and the rules the mission code runs on them.</summary>
    public class MissionRulesTests
    {
        /// <summary>One 151-byte MTBL order; conditions are (type, team, order).</summary>
        static byte[] Order(uint mask, bool all, int timeLimit, bool mandatory, string text, params (char type, byte a, byte b)[] conditions)
        {
            // Eight condition slots of four bytes each: type, team, order and a zero fourth byte.
            // Unused slots stay zero, and at most eight conditions fit.
            var slots = new byte[32];
            for (int i = 0; i < conditions.Length; i++)
            {
                slots[i * 4] = (byte)conditions[i].type;
                slots[i * 4 + 1] = conditions[i].a;
                slots[i * 4 + 2] = conditions[i].b;
            }
            // Byte count: mask 4, flags 6, conditions 32, limit 4, mandatory block 6, names
            // 11+11+9, two shorts 4, text 64, giving 151. The all flag sits third after 'V', and
            // 'M' marks a mandatory order.
            return new TestBytes().Int((int)mask).Byte((byte)'V', 0, (byte)(all ? 1 : 0), 0, 0, 0).Byte(slots)
                .Int(timeLimit).Byte(0, (byte)(mandatory ? 'M' : 0), 0, 0, 0, 0)
                .Text("START", 11).Text("FINISH", 11).Text("NAV1", 9).Short(0, 0).Text(text, 64).ToArray();
        }

        static Mission LoadScene(BwdWriter scene)
        {
            // The scene is stored as entry TSTSCN1 so that loading prefix TST reads it as the
            // mission's scene.
            return FormatsReadersTests.LoadMission(new PrjWriter().Add("BWD", "TSTSCN1", 1, scene.ToBytes()), "TST");
        }

        [Fact]
        public void Director_OrderTimesOutAfterItsLimitAndConditionsGateTheOrdersThatFollow()
        {
            // Head of two ints, a short and the success and failure sound names, then three
            // orders. Order 0 is all-conditions with an empty list and a 2 s limit. Order 1 waits
            // on team 0 order 0 succeeding, and order 2 waits on its failing.
            var table = new TestBytes().Int(0, 0).Short(0).Text("WIN", 11).Text("LOSE", 9)
                .Byte(Order(0x800, true, 2, false, "wait two seconds"))
                .Byte(Order(0x10, false, -1, true, "after success", ('S', 0, 0)))
                .Byte(Order(0x10, false, -1, false, "after failure", ('F', 0, 0)))
                .ToArray();
            Mission mission = LoadScene(new BwdWriter().Add("MTBL", table));
            TeamOrders team = Assert.Single(mission.Teams);
            Assert.Equal("WIN", team.SuccessSound);
            Assert.Equal(3, team.Orders.Count);
            Assert.Equal("S", team.Orders[1].ConditionTypes);
            Assert.True(team.Orders[1].Mandatory);
            Assert.Equal("after success", team.Orders[1].Text);

            PlayerLoop.Start(new string[0]);
            try
            {
                // The director gets only the loaded team orders and no other mission objects.
                var director = new GameObject("director").AddComponent<Mw2MissionDirector>();
                director.Teams = mission.Teams;
                // A limit of 2 still holds at second 2.
                while (director.MissionTime < 2.95f) PlayerLoop.Step();
                // At 2.95 s the timed order is still running, its follower waits and the mission
                // has no result.
                Assert.Equal(Mw2MissionDirector.State.Active, director.StateOf(0, 0));
                Assert.Equal(Mw2MissionDirector.State.Waiting, director.StateOf(0, 1));
                Assert.Equal(Mw2MissionDirector.Result.Running, director.MissionResult);
                while (director.MissionTime < 3.05f) PlayerLoop.Step();
                // By 3.05 s order 0 has succeeded. Order 1's 'S' condition is met and it succeeds
                // in the same window, while order 2 keeps waiting because order 0 never failed.
                Assert.Equal(Mw2MissionDirector.State.Succeeded, director.StateOf(0, 0));
                Assert.Equal(Mw2MissionDirector.State.Succeeded, director.StateOf(0, 1));
                Assert.Equal(Mw2MissionDirector.State.Waiting, director.StateOf(0, 2));
                Assert.Equal(Mw2MissionDirector.Result.Success, director.MissionResult);
            }
            finally
            {
                // Starting the loop again in finally clears what the director left for later
                // tests.
                PlayerLoop.Start(new string[0]);
            }
        }

        [Fact]
        public void MissionOrder_CanEvaluateByConditionKindAndAllOrAny()
        {
            // State stub for any team: order 0 reads 5, order 1 reads 6, every other order reads
            // 3.
            Func<int, int, int> states = (team, order) => order == 0 ? 5 : order == 1 ? 6 : 3;
            var any = new MissionOrder();
            var all = new MissionOrder { AllConditions = true };
            // No list: an all-conditions order runs and an any-condition order waits; a finished order never runs.
            Assert.True(all.CanEvaluate(0, states));
            // An any-condition order with an empty list has nothing to match, so it waits.
            Assert.False(any.CanEvaluate(0, states));
            // The first argument is the order's own state; 5 and 6 stop it, while 8 lets it run.
            Assert.False(all.CanEvaluate(5, states));
            Assert.False(all.CanEvaluate(6, states));
            Assert.True(all.CanEvaluate(8, states));

            any.ConditionTypes = "FS";
            any.ConditionA = new[] { 0, 0 };
            any.ConditionB = new[] { 0, 1 };
            // 'F' on order 0 and 'S' on order 1 match neither state. With the orders swapped a
            // match is found, and one is enough for an any-order.
            Assert.False(any.CanEvaluate(0, states));
            any.ConditionB = new[] { 1, 0 };
            Assert.True(any.CanEvaluate(0, states));

            all.ConditionTypes = "CC";
            all.ConditionA = new[] { 0, 0 };
            all.ConditionB = new[] { 0, 1 };
            // 'C' holds for orders 0 and 1 (states 5 and 6), so the all-order runs. Pointing the
            // second condition at order 2 (state 3) blocks it.
            Assert.True(all.CanEvaluate(3, states));
            all.ConditionB = new[] { 0, 2 };
            Assert.False(all.CanEvaluate(3, states));
        }

        [Fact]
        public void Formation_SlotsFromFtblGiveOffsetsAndHeadingsExceptForTheLeader()
        {
            // Slots are (x, z, heading) with the heading in 16.16 fixed point. The nine-slot
            // TOOBIG table is not kept, as the single-formation check shows.
            var scene = new BwdWriter()
                .Add("FTBL", FormatsReadersTests.Ftbl("WEDGE", (0, 0, 0), (-1500, -1000, 90 << 16), (1500, -1000, -(45 << 16))))
                .Add("FTBL", FormatsReadersTests.Ftbl("TOOBIG", new (int, int, int)[9]));
            Formation wedge = Assert.Single(LoadScene(scene).Formations);
            Assert.Equal("WEDGE", wedge.Name);
            Assert.Equal(3, wedge.Slots.Count);
            // Offsets divide by 100 and leave y zero: (-1500, -1000) becomes (-15, 0, -10).
            Vector3 left = wedge.InitialOffset(1);
            Assert.Equal(-15f, left.x, 4);
            Assert.Equal(0f, left.y);
            Assert.Equal(-10f, left.z, 4);
            // The leader's slot 0 and the out-of-range slot 3 give no offset and keep the heading
            // passed in.
            Assert.Equal(Vector3.zero, wedge.InitialOffset(0));
            Assert.Equal(Vector3.zero, wedge.InitialOffset(3));
            // Slot headings add to the given one: 10 + 90 = 100, and 10 - 45 = -35.
            Assert.Equal(100f, wedge.InitialHeading(1, 10f));
            Assert.Equal(-35f, wedge.InitialHeading(2, 10f));
            Assert.Equal(10f, wedge.InitialHeading(0, 10f));
            Assert.Equal(10f, wedge.InitialHeading(3, 10f));
        }

        [Fact]
        public void Weather_WthrSetsPaletteRateAndVelocityOnlyByTheirFlags()
        {
            // Layout used here: [0] type, [1] flags, [2..33] the 32 palette entries, [41] and [42]
            // velocity, [44] rate. Flags 1 and 4 apply palette and rate, and bits 0x30000 come
            // back as EmitterFlags.
            var ints = new int[45];
            ints[0] = 2;
            ints[1] = 1 | 4 | 0x30000;
            ints[2] = 11;
            ints[33] = 44;
            ints[44] = 7;
            Weather snow = LoadScene(new BwdWriter().Add("WTHR", new TestBytes().Int(ints).ToArray())).Weather;
            Assert.Equal(2, snow.Type);
            Assert.Equal(11, snow.Palette[0]);
            Assert.Equal(44, snow.Palette[31]);
            Assert.Equal(7, snow.Rate);
            // The velocity flag 8 is not set, yet this type-2 weather reads a downward velocity of
            // 5000.
            Assert.Equal(new Vector3(0, -5000, 0), snow.Velocity);
            Assert.Equal(0x30000, snow.EmitterFlags);

            // Type 5 comes back as 1. Flag 8 alone takes the velocity from [41] and [42], leaves
            // the palette at zero and gives rate 14 instead of [44].
            ints[0] = 5;
            ints[1] = 8;
            ints[41] = 100;
            ints[42] = -300;
            Weather wind = LoadScene(new BwdWriter().Add("WTHR", new TestBytes().Int(ints).ToArray())).Weather;
            Assert.Equal(1, wind.Type);
            Assert.Equal(0, wind.Palette[0]);
            Assert.Equal(14f, wind.Rate);
            Assert.Equal(new Vector3(100, -300, 0), wind.Velocity);
        }

        [Fact]
        public void SkyGround_LoadReadsThePrefixLineIgnoringCaseAndGivesNullWithoutOne()
        {
            string folder = TestBytes.TempFolder();
            try
            {
                // The parameter file has one line per prefix. Looking up "tra1" finds TRA1
                // regardless of case.
                SkyGroundWriter.Write(folder, new[] { "DES1", "TRA1" });
                string path = Path.Combine(folder, SkyGroundWriter.FileName);
                SkyGround sky = SkyGround.Load(path, "tra1");
                Assert.True(sky.HasGround);
                Assert.Equal(5000f, sky.GroundRepeatUnits);
                Assert.Equal(new Color32(64, 64, 255, 255), sky.Sky);
                Assert.Equal(0.2f, sky.Density.y, 5);
                Assert.Equal(40000f, sky.FogDistanceUnits);
                Assert.Equal(0.01f, sky.SkyAnim.x, 5);
                Assert.Equal(128, sky.GlobalIntensity);
                Assert.Equal(new Color32(255, 255, 255, 255), sky.LightA.Color);
                Assert.Equal(-1f, sky.LightA.Vector.y);
                Assert.True(sky.LightA.IsDirection);

                // "TRA" is only the start of a line's prefix and matches nothing, and a missing
                // file also gives null.
                Assert.Null(SkyGround.Load(path, "TRA"));
                Assert.Null(SkyGround.Load(Path.Combine(folder, "NONE.PAR"), "TRA1"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ShotModels_TakeHandsOutTheLowestFreeSlotOfATypeAndKeepsTrailsUnlessFreshStart()
        {
            PlayerLoop.Start(new string[0]);
            try
            {
                // FreshStart is static and shared, so it is set here and put back in finally.
                ShotSlotPool.FreshStart = false;
                var models = new GameObject("shots").AddComponent<Mw2ShotModels>();
                models.Slots = new List<Mw2ShotModels.Slot>
                {
                    new Mw2ShotModels.Slot { Type = 1 }, new Mw2ShotModels.Slot { Type = 2, HasNode = true }, new Mw2ShotModels.Slot { Type = 1 },
                };
                // Take(1) returns the lowest free slot of type 1, skipping the type-2 slot 1. It
                // gives -1 once slots 0 and 2 are taken, and -1 for a type no slot has.
                Assert.Equal(0, models.Take(1));
                int generation = models.Pool.Generation;
                Assert.Equal(2, models.Take(1));
                Assert.Equal(-1, models.Take(1));
                Assert.Equal(-1, models.Take(3));

                ShotSlotPool pool = models.Pool;
                pool.Start(0, new AiLeadPoint.Vector(1f, 0f, 0f));
                pool.Advance(0, new AiLeadPoint.Vector(2f, 0f, 0f));
                // Release frees slot 0, so the next Take(1) hands it out again.
                pool.Release(0);
                Assert.Equal(0, models.Take(1));
                // The reused slot keeps the previous shot's last point as the new shot's first.
                pool.Start(0, new AiLeadPoint.Vector(9f, 0f, 0f));
                Assert.Equal(2f, pool.Previous(0).X);
                // With FreshStart set, the new start point replaces the previous one: 9, not 2.
                ShotSlotPool.FreshStart = true;
                pool.Start(0, new AiLeadPoint.Vector(9f, 0f, 0f));
                Assert.Equal(9f, pool.Previous(0).X);

                // Another level's first Take rebinds the shared pool from scratch.
                var next = new GameObject("shots2").AddComponent<Mw2ShotModels>();
                next.Slots = new List<Mw2ShotModels.Slot> { new Mw2ShotModels.Slot { Type = 1 } };
                Assert.Equal(0, next.Take(1));
                // The rebind raises the generation by one and clears the stored previous point to
                // 0.
                Assert.Equal(generation + 1, pool.Generation);
                Assert.Equal(0f, pool.Previous(0).X);
                // The new level's only slot is type 1, so type 2 finds nothing.
                Assert.Equal(-1, next.Take(2));
            }
            finally
            {
                ShotSlotPool.FreshStart = false;
                PlayerLoop.Start(new string[0]);
            }
        }

        [Fact]
        public void SalvageFile_RoundTripsWrecksWithSharedRollsAndRejectsBadData()
        {
            var front = new[] { 10, 20 };
            var items = new IList<int>[] { new List<int> { 5, 6 }, null };
            var salvage = new SalvageFile();
            salvage.Add("ATLAS", new byte[] { 1, 2, 3 }, front, null, new int[0], items, new[] { 0x2000 }, 2);
            salvage.Add(null, null, null, null, null, null, null, 0);
            // Changing the caller's array after Add does not reach the file: Front still reads
            // back as 10, 20.
            front[0] = 99;
            int next = 0;
            // Write draws its rolls from the callback RollCount times. Here they are 1, 2, 3 and
            // so on, which is why Rolls[95] is 96.
            byte[] bytes = salvage.Write(() => ++next);
            // The file opens with the wreck count.
            Assert.Equal(2, BitConverter.ToInt32(bytes, 0));
            Assert.Equal(SalvageFile.RollCount, next);

            SalvageFile back = SalvageFile.Read(bytes);
            Assert.Equal(2, back.Wrecks.Count);
            SalvageFile.Wreck atlas = back.Wrecks[0];
            Assert.Equal("ATLAS", atlas.Mek);
            Assert.Equal(new byte[] { 1, 2, 3 }, atlas.MekBytes);
            Assert.Equal(new[] { 10, 20 }, atlas.Front);
            Assert.Null(atlas.Rear);
            Assert.Empty(atlas.Internal);
            Assert.Equal(new[] { 5, 6 }, atlas.Items[0]);
            Assert.Null(atlas.Items[1]);
            Assert.Equal(2, atlas.Difficulty);
            Assert.Equal(96, atlas.Rolls[95]);
            // Both wrecks read back the very same rolls array. The second wreck, added with nulls,
            // has null items.
            Assert.Same(atlas.Rolls, back.Wrecks[1].Rolls);
            Assert.Null(back.Wrecks[1].Items);

            // Four bad inputs must throw InvalidDataException: one byte short, one trailing byte,
            // a negative count, and -2 in the first length after the count and the RollCount
            // rolls.
            Assert.Throws<InvalidDataException>(() => SalvageFile.Read(new ArraySegment<byte>(bytes, 0, bytes.Length - 1).ToArray()));
            var longer = new byte[bytes.Length + 1];
            bytes.CopyTo(longer, 0);
            Assert.Throws<InvalidDataException>(() => SalvageFile.Read(longer));
            var negative = (byte[])bytes.Clone();
            BitConverter.GetBytes(-1).CopyTo(negative, 0);
            Assert.Throws<InvalidDataException>(() => SalvageFile.Read(negative));
            var badLength = (byte[])bytes.Clone();
            BitConverter.GetBytes(-2).CopyTo(badLength, 4 + 4 * SalvageFile.RollCount);
            Assert.Throws<InvalidDataException>(() => SalvageFile.Read(badLength));
        }
    }
}
