using System;
using System.IO;
using System.Linq;
using MW2.Formats;
using MW2.Shell;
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
        readonly ShellSession _run;

        public CareerJobsTests(ITestOutputHelper output)
        {
            _run = new ShellSession(output, true);
        }

        public void Dispose()
        {
            _run.Dispose();
        }

        [Fact]
        public void NewCareer_RegistersThePilotAndUnitThenTheOfficeLeadsToTheComputer()
        {
            Mw2Shell s = _run.Career(700, "500 click 120 330", "600 click 220 410");
            Assert.Equal("ComputerScreen", _run.Screen);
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
            Mw2Shell s = _run.Career(900, ShellSession.Menu(500, "Facilities", "Contracts").Concat(new[] { "600 click 180 400", "700 click 450 450" }).ToArray());
            Assert.Equal("ComputerScreen", _run.Screen);
            Career c = s.Career;
            Assert.False(c.Finished239D);
            Assert.Equal(1, c.NextChoice);
            Assert.Equal(SampleGame.SampleCareer.Contract2, c.SuccessStep(1));
            Assert.True(c.Byte23B8);
        }

        [Fact]
        public void Personnel_HiresAPilotAndATechThenFiresThePilot()
        {
            Mw2Shell s = _run.Career(1100, ShellSession.Menu(500, "Facilities", "Personnel").Concat(new[]
            {
                "600 click 450 120", "650 click 530 400",   // the first pilot for hire, Hire
                "700 click 450 220", "750 click 530 400",   // the first tech for hire, Hire
                "800 click 235 120", "850 click 310 400",   // the hired pilot, Fire
                "900 click 550 450",                        // Exit
            }).ToArray());
            Assert.Equal("ComputerScreen", _run.Screen);
            Career c = s.Career;
            Assert.Equal("ACE", Assert.Single(c.UnitPilots).Name);
            Assert.Equal(SampleGame.SampleCareer.Techs[0].Name, Assert.Single(c.UnitTechs).Name);
            Assert.Equal(2, c.HirePilots.Count);
            Assert.Single(c.HireTechs);
        }

        [Fact]
        public void ArmsDealer_BuysAndSellsAWeaponAtTheTablesPricesAndRefusesWhatTheFundsCannotPay()
        {
            Mw2Shell s = _run.Career(1100, ShellSession.Menu(500, "Facilities", "Arms Merchant").Concat(new[]
            {
                "600 click 260 150", "650 click 330 395",   // the dealer's first weapon (the laser), Buy
                "700 click 465 150", "750 click 530 395",   // the unit's laser, Sell
                "800 click 260 183", "850 click 330 395",   // the prototype, Buy: refused
            }).ToArray());
            Career c = s.Career;
            Assert.Equal("Insufficient Funds!", _run.DialogText.Trim('|'));
            var laser = SampleGame.SampleCareer.Weapons[0];
            // Bought at the table's price and sold at 60% of it; the prototype not bought.
            Assert.Equal(SampleGame.SampleCareer.StartFunds - laser.Price + laser.Price * 6 / 10, c.Funds);
            _run.RunTo(900);
            Assert.DoesNotContain(c.UnitWeapons, w => w.Index == 4);
        }

        [Fact]
        public void SaveLoad_ASavedCareerComesBackAfterANewOne()
        {
            Mw2Shell s = _run.Career(1500, ShellSession.Menu(500, "Game", "Save/Load").Concat(new[]
            {
                "600 click 100 100", "620 click 100 100", "640 text Mine", "660 key Return", "700 click 560 405",
            }).ToArray());
            string save = Path.Combine(_run.Home, ".config", "unity3d", "MW2", "mersave0.sav");
            Assert.True(File.Exists(save));
            Career saved = MW2.Shell.Career.Load(File.ReadAllBytes(save));
            Assert.Equal("WOLVES", saved.UnitName);
            Assert.Equal(s.Career.Funds, saved.Funds);
        }
    }
}
