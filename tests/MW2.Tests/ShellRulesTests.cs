/*
 * Salvage recovery is tested on an in-memory MEK image and a one-wreck salvage file over minimal
 * shell tables, and the in-process shell is driven by device scripts for its dialog box and title
 * regions. The engine loop is reset before and after each test. _folder is set only when a test
 * builds the shell, and Dispose deletes it only then. Shell steps ten frames past the intro, so
 * the script lines a test adds start at frame 12.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>Salvage recovery on the shell's records, and the shell's dialog and regions as a player works them.</summary>
    [Collection("Engine")]
    public class ShellRulesTests : IDisposable
    {
        // Weapon 2100 fills two centre torso slots, 2200 the right torso's first, 1000 the right arm's.
        static readonly int[] Internals = { 3, 12, 16, 12, 8, 8, 12, 12 };
        /// <summary>
        /// Section indices follow the existing comment: 1 right torso, 2 centre torso, 4 right arm,
        /// and the head at 0, as the head-gone test flags it. The third array, Internals, totals
        /// 83.
        /// </summary>
        static readonly byte[] Mek = MekImage.Write(50,
            new[] { 9, 15, 20, 15, 8, 8, 12, 12 }, new[] { 0, 5, 8, 5, 0, 0, 0, 0 }, Internals,
            new[] { null, new[] { 2200 }, new[] { 2100, 2100 }, null, new[] { 1000 }, null, null, null },
            new int[8], new[] { 2100, 1000, 2200 }, "TST00STD");

        static ShellData Data()
        {
            // The economy holds one mech, code TST, so that a MEK named TST… resolves. Each weapon
            // takes two slots and weapon i costs 1000 + i, which gives weapon 21 the price 1021
            // asserted later.
            var economy = new ShellEconomyTables();
            economy.Mechs.Add(new ShellMechDef { ShortCode = "TS", Code = "TST", Model = "TESTER", Name = "Tester", Tons = 50 });
            for (int i = 0; i < ShellTables.WeaponCount; i++)
                economy.Weapons.Add(new ShellWeaponDef { Name = "W" + i, Slots = 2, Price = 1000 + i, AmmoPrice = 10 });
            var tables = new ShellTables("none.dll", economy, new ShellLabTables(), new ShellRmgTables(),
                new ShellInstantActionTables(), new ShellDefaultTables());
            return new ShellData(null, tables, null);
        }

        /// <summary>The wreck a mission leaves: the right arm gone (still listing its weapon), the right torso's weapon lost, 67 of 83 structure left.</summary>
        static SalvageFile.Wreck Wreck()
        {
            var file = new SalvageFile();
            // The third array is the structure left, totalling 67. Index 1's empty list loses its
            // weapon, and index 4 has structure 0 and flag 0x2000, so the arm is gone while still
            // listing 1000.
            file.Add("TST00STD", Mek, new[] { 9, 10, 0, 15, 0, 8, 12, 12 }, new[] { 0, 5, 2, 5, 0, 0, 0, 0 },
                new[] { 3, 12, 8, 12, 0, 8, 12, 12 },
                new IList<int>[] { null, new List<int>(), new List<int> { 2100, 2100 }, null, new List<int> { 1000 }, null, null, null },
                new[] { 0, 0, 0, 0, 0x2000, 0, 0, 0 }, 1);
            return file.Wrecks[0];
        }

        public ShellRulesTests()
        {
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            if (_folder != null) Directory.Delete(_folder, true);
        }

        [Fact]
        public void SalvagePrepare_CarriesTheWrecksDamageAndSurvivingCriticalsAndRollsForTheChassis()
        {
            ShellData data = Data();
            // The seed 179 gives a roll of 79 of its hundred, the last one that recovers. A seed
            // of 80 is the first refused.
            SalvageRecovery.Candidate c = SalvageRecovery.Prepare(Wreck(), data, 179);
            MechRecord m = c.Current;
            // Section entries are 18 apart from 2272, so the centre torso sits at 2308. It reads
            // structure 8, front armour 0 and rear armour 2, the wreck's values rather than the
            // MEK's.
            int ct = 2272 + 2 * 18;
            Assert.Equal(new[] { 8, 0, 2 }, new[] { m.I32(ct), m.I32(ct + 8), m.I32(ct + 12) });
            Assert.Equal(new[] { 2100, 2100 }, new[] { m.Crit(2, 0), m.Crit(2, 1) });
            // The lost weapon and the gone arm's weapon leave empty slots, and their entries go.
            Assert.Equal(new[] { 0, 0, 0 }, new[] { m.Crit(1, 0), m.Crit(4, 0), m.I32(2272 + 4 * 18) });
            // Of the three weapons, only 2100 stays in the list at 752. The entry 8 bytes on reads
            // -1.
            Assert.Equal(new[] { 2100, -1 }, new[] { m.I32(752), m.I32(760) });
            // 67 of 83 is 80%: rolls 0..79 of each hundred recover the chassis.
            Assert.True(c.CanRecover);
            Assert.False(SalvageRecovery.Prepare(Wreck(), data, 80).CanRecover);
            // XYZ has no mech in the economy, so Prepare gives null rather than a candidate.
            Assert.Null(SalvageRecovery.Prepare(new SalvageFile.Wreck { Mek = "XYZ00STD", MekBytes = Mek }, data, 0));
        }

        [Fact]
        public void SalvagePrepare_AWreckWithItsHeadGoneCannotBeRecovered()
        {
            SalvageFile.Wreck wreck = Wreck();
            // Setting the 0x2000 flag on section 0 marks the head gone, and no roll then recovers
            // the chassis, even 0.
            wreck.Flags[0] = 0x2000;
            Assert.False(SalvageRecovery.Prepare(wreck, Data(), 0).CanRecover);
        }

        [Fact]
        public void SalvageTakeCritical_StripsAWeaponFromEverySlotUnlessTheDropshipIsFull()
        {
            ShellData data = Data();
            SalvageRecovery.Candidate c = SalvageRecovery.Prepare(Wreck(), data, 0);
            var weapons = new List<ItemRecord>();
            var ammo = new List<ItemRecord>();
            // With 199 items in ammo, the take is refused. Removing one item in the next step lets
            // it through.
            for (int i = 0; i < 199; i++) ammo.Add(new ItemRecord());
            string failure;
            Assert.Null(SalvageRecovery.TakeCritical(c, 2, 1, weapons, ammo, data.Tables, out failure));
            Assert.Equal("Cannot remove critical, dropship inventory is full", failure);
            Assert.Equal(2100, c.Current.Crit(2, 1));

            ammo.RemoveAt(0);
            ItemRecord item = SalvageRecovery.TakeCritical(c, 2, 1, weapons, ammo, data.Tables, out failure);
            Assert.Null(failure);
            Assert.Same(item, Assert.Single(weapons));
            // 2100 becomes item index 21, kind 0, priced 1000 + 21 from the table.
            Assert.Equal(new[] { 21, 0, 1021 }, new[] { item.Index, item.Kind, item.Price });
            // The weapon's two slots both empty, and its list entry goes to -1.
            Assert.Equal(new[] { 0, 0, -1 }, new[] { c.Current.Crit(2, 0), c.Current.Crit(2, 1), c.Current.I32(752) });
            // An empty slot gives nothing.
            Assert.Null(SalvageRecovery.TakeCritical(c, 2, 1, weapons, ammo, data.Tables, out failure));
            // A take from an empty slot gives no item and also no failure text.
            Assert.Null(failure);
        }

        [Fact]
        public void SalvageCommit_TakesARecoverableChassisIntoTheUnitUnderAFreshNameAndId()
        {
            ShellData data = Data();
            // NextIdCounter 40 becomes the new mech's MechId. The TST00STD already in the unit
            // pushes the new name to TST01.
            var career = new Career { NextIdCounter = 40 };
            career.UnitMechs.Add(MechRecord.FromMek("TST00STD", Mek, data.Tables, () => 7));
            // A roll of 99 is past the 80% line, so Commit gives null and the unit is unchanged.
            Assert.Null(SalvageRecovery.Commit(SalvageRecovery.Prepare(Wreck(), data, 99), career, data.Tables));
            Assert.Single(career.UnitMechs);

            MechRecord m = SalvageRecovery.Commit(SalvageRecovery.Prepare(Wreck(), data, 0), career, data.Tables);
            Assert.Equal(2, career.UnitMechs.Count);
            Assert.Same(m, career.UnitMechs[1]);
            Assert.StartsWith("TST01", m.MekName);
            Assert.Equal(new[] { 40, -1 }, new[] { m.MechId, m.PilotId });
            Assert.Equal(m.MekName, Assert.Single(career.UnitCopies).MekName);
        }

        /// <summary>
        /// This stays null in the salvage tests, which build no shell.
        /// </summary>
        string _folder;

        /// <summary>The shell on the sample game folder, past its intro flic (a click at frame 5 ends it), with the device script's other lines.</summary>
        Mw2Shell Shell(params string[] script)
        {
            _folder = Path.Combine(Path.GetTempPath(), "mw2-shell-rules-" + Guid.NewGuid().ToString("N"));
            SampleGame.SampleFolder.Write(_folder);
            // The click at frame 5 ends the intro flic. Run(10) then leaves the shell on the
            // screen whose handler is Tick.
            ShellSession.StartLoop(_folder, new[] { "5 click 10 300" }.Concat(script));
            Mw2Shell shell = ShellSession.AddShell(_folder);
            Run(10);
            Assert.NotNull(shell.Handler);
            Assert.Equal("Tick", shell.Handler.Method.Name);
            return shell;
        }

        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Step();
        }

        [Fact]
        public void Dialog_AButtonClickOrKeyAnswersItsCallback()
        {
            var answers = new List<int>();
            // Each Run(2) covers the next scripted answer at frames 12, 14, 16, 18 and 20. A
            // callback receives the button's index: Yes/OK gives 0 and No gives 1, so N and No
            // give 1.
            Mw2Shell shell = Shell("12 button No", "14 button OK", "16 key Y", "18 key N", "20 button OK");
            shell.Dialog("Sell Out?#Yes|No", answers.Add);
            Run(2);
            shell.Dialog("Select point first!#Ok", answers.Add);
            Run(2);
            shell.Dialog("Save game?#Yes|No", answers.Add);
            Run(2);
            shell.Dialog("Retire Mercenary?#Yes|No", answers.Add);
            Run(2);
            Assert.Equal(new[] { 1, 0, 0, 1 }, answers);
            // A box without a callback closes on its answer.
            shell.Dialog("No salvage !!!!!|#Ok");
            // The box opens at once, before any frame is stepped.
            Assert.True(shell.DialogOpen);
            Run(2);
            Assert.False(shell.DialogOpen);
        }

        [Fact]
        public void Regions_AClickOnTheTitlesCommandRegionStartsACareerAndLeavesTheTitle()
        {
            // The click at frame 12 leaves the Tick handler in place. Only the click at frame 14
            // clears it and sets Career.Mode to 1.
            Mw2Shell shell = Shell("12 click 500 420", "14 click 500 60");
            Run(3);
            Assert.Equal("Tick", shell.Handler.Method.Name);
            Run(2);
            Assert.Null(shell.Handler);
            Assert.Equal(1, shell.Career.Mode);
        }
    }
}
