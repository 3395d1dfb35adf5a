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
        readonly ITestOutputHelper _out;
        string _folder, _home, _oldHome;
        Mw2Shell _shell;
        int _frame;
        HashSet<int> _clicks = new HashSet<int>();
        int _launchFrames;

        public CareerSalvageTests(ITestOutputHelper output)
        {
            _out = output;
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            TableStore.Default = null;
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            if (_folder != null) Directory.Delete(_folder, true);
        }

        /// <summary>A new career (as CareerMissionTests) that accepts the first contract, then the
        /// drop ship, the launch and the autopilot (Ctrl+Shift+F8); the debrief shows by about
        /// frame 3400. Then the debrief's salvage button; on the salvage screen the equipment tab,
        /// the wreck's seventh section, its first slot, take, recover chassis, exit and Yes; back
        /// on the debrief, the hangar.</summary>
        static readonly string[] Script =
        {
            "5 key Space", "40 mouse 500 70", "60 click 500 70",
            "200 click 260 320", "300 key Return", "320 text Ace", "340 key Return", "360 text Wolves", "380 key Return",
            "450 click 560 450",
            "500 mouse 300 5", "502 button Facilities", "504 button Contracts", "700 click 450 450",
            "900 click 560 450", "1000 click 150 250",
            "1200 click 470 330", "1300 click 280 250", "1400 click 120 420", "1500 click 420 445",
            "1800 down LeftControl", "1801 down LeftShift", "1802 key F8", "1804 up LeftShift", "1805 up LeftControl",
            "4000 click 330 445",
            "4100 click 320 25", "4150 click 50 300", "4200 click 300 115", "4250 click 330 400",
            "4300 click 100 440", "4350 click 550 450", "4360 button Yes",
            "4600 click 520 445",
        };

        string Screen => _shell.Handler?.Method.DeclaringType?.Name;

        void RunTo(int frame)
        {
            string last = null;
            while (_frame < frame)
            {
                if (_clicks.Contains(_frame + 1)) System.Threading.Thread.Sleep(210);
                // The launch window waits two seconds of the wall clock before the mission is built.
                if (_launchFrames < 2 && UnityEngine.Object.FindAnyObjectByType<Mw2LaunchScreen>() != null && ++_launchFrames == 2)
                    System.Threading.Thread.Sleep(2100);
                if (!PlayerLoop.Step()) break;
                _frame++;
                var dir = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
                string now = Screen + (_shell.DialogOpen ? "+dialog" : "") + (dir != null ? " mission " + dir.MissionResult : "");
                if (now != last) _out.WriteLine(_frame + ": " + now);
                last = now;
            }
        }

        static List<SalvageRecovery.Candidate> Listed =>
            (List<SalvageRecovery.Candidate>)typeof(SalvageScreen).GetField("Candidates", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void Salvage_TheDebriefOpensTheSalvageScreenAndWhatIsTakenFromTheWreckStaysWithTheUnit()
        {
            _folder = Path.Combine(Path.GetTempPath(), "mw2-salvage-" + Guid.NewGuid().ToString("N"));
            _home = Path.Combine(_folder, "home");
            string game = Path.Combine(_folder, "game");
            SampleGame.SampleFolder.Write(game);
            Directory.CreateDirectory(_home);
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", _home);
            TableStore.Default = null;
            string path = Path.Combine(_folder, "input.txt");
            File.WriteAllLines(path, Script);
            _clicks = new HashSet<int>(Script.Where(l => l.Split(' ')[1] == "click").Select(l => int.Parse(l.Split(' ')[0])));
            PlayerLoop.Start(new[] { "--input", path });
            PlayerPrefs.SetString("MW2.GameFolder", game);
            _shell = new GameObject("Shell").AddComponent<Mw2Shell>();
            RunTo(3990);

            // The first contract's mission offers salvage; the one wreck is the foe the player destroyed.
            Career c = _shell.Career;
            Assert.Equal(SampleGame.SampleCareerMission.SalvagePrefix + "SCN1", c.Mission);
            Assert.Equal("DebriefScreen", Screen);
            SalvageFile.Wreck wreck = Assert.Single(SalvageFile.Read(_shell.SalvageFile).Wrecks);
            Assert.Equal(SampleGame.SampleCareerMission.SalvageFoeMek, wreck.Mek);
            bool recoverable = SalvageRecovery.Prepare(wreck, _shell.Data, wreck.Rolls[0]).CanRecover;
            int mechs = c.UnitMechs.Count, stores = c.UnitWeapons.Count;
            _out.WriteLine("recoverable " + recoverable + " roll " + wreck.Rolls[0]);

            // The salvage screen lists the wreck under its chassis.
            RunTo(4050);
            Assert.Equal("SalvageScreen", Screen);
            SalvageRecovery.Candidate listed = Assert.Single(Listed);
            Assert.Equal(SampleGame.SampleCareer.Mechs[1].Name, listed.Current.Str(0, 256));
            Assert.Equal(SampleGame.SampleCareerMission.HeatSinkCrit, listed.Current.Crit(7, 0));

            // The leg's heat sink is stripped; the chassis is set aside if the roll allows.
            RunTo(4340);
            Assert.Equal(0, listed.Current.Crit(7, 0));
            Assert.Equal(recoverable ? 0 : 1, Listed.Count);

            // Accepted, back through the debrief to base: the heat sink is in the stores and the
            // recovered chassis, stripped, is in the unit with no pilot.
            RunTo(4800);
            Assert.Equal("MainMenuScreen", Screen);
            Assert.Null(_shell.SalvageFile);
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
