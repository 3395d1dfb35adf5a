using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MW2.Tests
{
    /// <summary>
    /// The salvage job on the sample game folder, driven by a device script: a new career takes the
    /// first contract, whose mission is in a family that offers salvage; the autopilot wrecks its
    /// one foe; the debrief's salvage button opens the salvage screen, a critical is stripped from
    /// the wreck, the chassis is recovered when its roll allows, the salvage is accepted, and back
    /// at base the career holds what was taken.
    /// </summary>
    [Collection("Engine")]
    public class CareerSalvageTests : IDisposable
    {
        readonly ShellSession _run;

        public CareerSalvageTests(ITestOutputHelper output)
        {
            _run = new ShellSession(output, true);
        }

        public void Dispose()
        {
            _run.Dispose();
        }

        /// <summary>A new career (as CareerMissionTests) that accepts the first contract, then the
        /// drop ship, the launch and the autopilot (Ctrl+Shift+F8); the debrief shows by about
        /// frame 3400. Then the debrief's salvage button; on the salvage screen the equipment tab,
        /// the wreck's seventh section, its first slot, take, recover chassis, exit and Yes; back
        /// on the debrief, the hangar.</summary>
        static readonly string[] Script = ShellSession.ToMainMenu.Concat(ShellSession.Menu(500, "Facilities", "Contracts")).Concat(new[]
        {
            "700 click 450 450", "900 click 560 450", "1000 click 150 250",
        }).Concat(CareerMissionTests.ToLaunch).Concat(CareerMissionTests.Autopilot).Concat(new[]
        {
            "4000 click 330 445",
            "4100 click 320 25", "4150 click 50 300", "4200 click 300 115", "4250 click 330 400",
            "4300 click 100 440", "4350 click 550 450", "4360 button Yes",
            "4600 click 520 445",
        }).ToArray();

        static List<SalvageRecovery.Candidate> Listed =>
            (List<SalvageRecovery.Candidate>)typeof(SalvageScreen).GetField("Candidates", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void Salvage_TheDebriefOpensTheSalvageScreenAndWhatIsTakenFromTheWreckStaysWithTheUnit()
        {
            Mw2Shell shell = _run.Start(3990, Script);

            // The first contract's mission offers salvage; the one wreck is the foe the player destroyed.
            Career c = shell.Career;
            Assert.Equal(SampleGame.SampleCareerMission.SalvagePrefix + "SCN1", c.Mission);
            Assert.Equal("DebriefScreen", _run.Screen);
            SalvageFile.Wreck wreck = Assert.Single(SalvageFile.Read(shell.SalvageFile).Wrecks);
            Assert.Equal(SampleGame.SampleCareerMission.SalvageFoeMek, wreck.Mek);
            bool recoverable = SalvageRecovery.Prepare(wreck, shell.Data, wreck.Rolls[0]).CanRecover;
            int mechs = c.UnitMechs.Count, stores = c.UnitWeapons.Count;
            _run.Output.WriteLine("recoverable " + recoverable + " roll " + wreck.Rolls[0]);

            // The salvage screen lists the wreck under its chassis.
            _run.RunTo(4050);
            Assert.Equal("SalvageScreen", _run.Screen);
            SalvageRecovery.Candidate listed = Assert.Single(Listed);
            Assert.Equal(SampleGame.SampleCareer.Mechs[1].Name, listed.Current.Str(0, 256));
            Assert.Equal(SampleGame.SampleCareerMission.HeatSinkCrit, listed.Current.Crit(7, 0));

            // The leg's heat sink is stripped; the chassis is set aside if the roll allows.
            _run.RunTo(4340);
            Assert.Equal(0, listed.Current.Crit(7, 0));
            Assert.Equal(recoverable ? 0 : 1, Listed.Count);

            // Accepted, back through the debrief to base: the heat sink is in the stores and the
            // recovered chassis, stripped, is in the unit with no pilot.
            _run.RunTo(4800);
            Assert.Equal("MainMenuScreen", _run.Screen);
            Assert.Null(shell.SalvageFile);
            Assert.Equal(stores + 1, c.UnitWeapons.Count);
            Assert.Contains(c.UnitWeapons, i => i.Kind == 2 && (i.Index == 1 || i.Index == 2));
            Assert.Equal(mechs + (recoverable ? 1 : 0), c.UnitMechs.Count);
            if (recoverable)
            {
                MechRecord m = c.UnitMechs.Last();
                Assert.Same(listed.Current, m);
                Assert.Equal(-1, m.PilotId);
            }
        }
    }
}
