using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MW2.Tests
{
    /// <summary>
    /// The career jobs on the sample game folder, each driven by a device script as a player clicks
    /// and types, from the title on: the shell runs in-process on a HOME of the test's own, so its
    /// tables, saves and settings start empty, and each job checks the shell's records.
    /// </summary>
    [Collection("Engine")]
    public class CareerJobsTests : IDisposable
    {
        readonly ITestOutputHelper _out;
        internal string _folder, _home, _oldHome;
        internal Mw2Shell _shell;
        internal int _frame;
        HashSet<int> _clicks = new HashSet<int>();

        public CareerJobsTests(ITestOutputHelper output)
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

        /// <summary>The device script's lines before a new career: the intro flic ended with Space,
        /// then a click on the title's first button (Command a Mercenary Army).</summary>
        internal static readonly string[] NewCareer = { "5 key Space", "40 mouse 500 70", "60 click 500 70" };

        /// <summary>Registration from the main menu: the terminal, then an empty pilot name (refused),
        /// a pilot name and a unit name, each accepted with Enter.</summary>
        internal static readonly string[] Registration =
        {
            "200 click 260 320", "300 key Return", "320 text Ace", "340 key Return", "360 text Wolves", "380 key Return",
        };

        /// <summary>The shell on the sample folder with the script's lines, run to the given frame.</summary>
        internal Mw2Shell Start(int frames, params string[] script)
        {
            _folder = Path.Combine(Path.GetTempPath(), "mw2-career-" + Guid.NewGuid().ToString("N"));
            _home = Path.Combine(_folder, "home");
            string game = Path.Combine(_folder, "game");
            SampleGame.SampleFolder.Write(game);
            Directory.CreateDirectory(_home);
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", _home);
            TableStore.Default = null;
            string path = Path.Combine(_folder, "input.txt");
            File.WriteAllLines(path, script);
            _clicks = new HashSet<int>(script.Where(l => l.Split(' ')[1] == "click").Select(l => int.Parse(l.Split(' ')[0])));
            PlayerLoop.Start(new[] { "--input", path });
            PlayerPrefs.SetString("MW2.GameFolder", game);
            _shell = new GameObject("Shell").AddComponent<Mw2Shell>();
            RunTo(frames);
            return _shell;
        }

        internal string DialogText => string.Join("|", (string[])typeof(Mw2Shell).GetField("_dialogLines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_shell) ?? new string[0]);

        /// <summary>The screen procedure now up, by its class name.</summary>
        internal string Screen => _shell.Handler?.Method.DeclaringType?.Name;

        internal void RunTo(int frame)
        {
            string last = null;
            while (_frame < frame)
            {
                // The shell counts two clicks under 201 ms of the wall clock apart as a double
                // click; the script's clicks are single ones.
                if (_clicks.Contains(_frame + 1)) System.Threading.Thread.Sleep(210);
                PlayerLoop.Step();
                _frame++;
                string now = Screen + (_shell.DialogOpen ? "+dialog" : "");
                if (now != last) _out.WriteLine(_frame + ": " + now + " msg " + _shell.Career.Msg23C7.ToString("x") + " " + DialogText);
                last = now;
            }
        }

        /// <summary>A menu command as a player picks it: the pointer to the top edge shows the
        /// bar, then the popup's button, then the item's.</summary>
        internal static string[] Menu(int frame, string popup, string item) =>
            new[] { frame + " mouse 300 5", (frame + 2) + " button " + popup, (frame + 4) + " button " + item };

        /// <summary>A new career up to the main menu after the news terminal (frame 460), then the lines given.</summary>
        internal Mw2Shell Career(int frames, params string[] lines) =>
            Start(frames, NewCareer.Concat(Registration).Concat(new[] { "450 click 560 450" }).Concat(lines).ToArray());

        [Fact]
        public void NewCareer_RegistersThePilotAndUnitThenTheOfficeLeadsToTheComputer()
        {
            Mw2Shell s = Career(700, "500 click 120 330", "600 click 220 410");
            Assert.Equal("ComputerScreen", Screen);
            Career c = s.Career;
            Assert.True(c.Registered);
            Assert.Equal(1, c.Mode);
            // The empty pilot name was refused; the names typed next were taken, upper-cased.
            PilotRecord player = Assert.Single(c.UnitPilots);
            Assert.Equal("ACE", player.Name);
            Assert.True(player.Player);
            Assert.Equal("WOLVES", c.UnitName);
            // The step's funds and mech, the mech flown by the player.
            Assert.Equal(SampleGame.SampleCareer.StartFunds, c.Funds);
            MechRecord mech = Assert.Single(c.UnitMechs);
            Assert.Equal(player.Id, mech.PilotId);
            Assert.Equal(SampleGame.SampleCareer.Year, c.Year);
        }

        [Fact]
        public void Contracts_ReadsBothOffersAndAcceptsTheSecond()
        {
            Mw2Shell s = Career(900, Menu(500, "Facilities", "Contracts").Concat(new[] { "600 click 180 400", "700 click 450 450" }).ToArray());
            Assert.Equal("ComputerScreen", Screen);
            Career c = s.Career;
            Assert.False(c.Finished239D);
            Assert.Equal(1, c.NextChoice);
            Assert.Equal(SampleGame.SampleCareer.Contract2, c.SuccessStep(1));
            Assert.True(c.Byte23B8);
        }

        [Fact]
        public void Personnel_HiresAPilotAndATechThenFiresThePilot()
        {
            Mw2Shell s = Career(1100, Menu(500, "Facilities", "Personnel").Concat(new[]
            {
                "600 click 450 120", "650 click 530 400",   // the first pilot for hire, Hire
                "700 click 450 220", "750 click 530 400",   // the first tech for hire, Hire
                "800 click 235 120", "850 click 310 400",   // the hired pilot, Fire
                "900 click 550 450",                        // Exit
            }).ToArray());
            Assert.Equal("ComputerScreen", Screen);
            Career c = s.Career;
            Assert.Equal("ACE", Assert.Single(c.UnitPilots).Name);
            Assert.Equal(SampleGame.SampleCareer.Techs[0].Name, Assert.Single(c.UnitTechs).Name);
            Assert.Equal(2, c.HirePilots.Count);
            Assert.Single(c.HireTechs);
        }

        [Fact]
        public void ArmsDealer_BuysAndSellsAWeaponAtTheTablesPricesAndRefusesWhatTheFundsCannotPay()
        {
            Mw2Shell s = Career(1100, Menu(500, "Facilities", "Arms Merchant").Concat(new[]
            {
                "600 click 260 150", "650 click 330 395",   // the dealer's first weapon (the laser), Buy
                "700 click 465 150", "750 click 530 395",   // the unit's laser, Sell
                "800 click 260 183", "850 click 330 395",   // the prototype, Buy: refused
            }).ToArray());
            Career c = s.Career;
            Assert.Equal("Insufficient Funds!", DialogText.Trim('|'));
            var laser = SampleGame.SampleCareer.Weapons[0];
            // Bought at the table's price and sold at 60% of it; the prototype not bought.
            Assert.Equal(SampleGame.SampleCareer.StartFunds - laser.Price + laser.Price * 6 / 10, c.Funds);
            RunTo(900);
            Assert.DoesNotContain(c.UnitWeapons, w => w.Index == 4);
        }

        [Fact]
        public void SaveLoad_ASavedCareerComesBackAfterANewOne()
        {
            Mw2Shell s = Career(1500, Menu(500, "Game", "Save/Load").Concat(new[]
            {
                "600 click 100 100", "620 click 100 100", "640 text Mine", "660 key Return", "700 click 560 405",
            }).ToArray());
            string save = Path.Combine(_home, ".config", "unity3d", "MW2", "mersave0.sav");
            Assert.True(File.Exists(save));
            Career saved = MW2.Shell.Career.Load(File.ReadAllBytes(save));
            Assert.Equal("WOLVES", saved.UnitName);
            Assert.Equal(s.Career.Funds, saved.Funds);
        }
    }
}
