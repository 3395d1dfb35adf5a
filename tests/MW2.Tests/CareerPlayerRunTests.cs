using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2.Formats;
using MW2.Shell;
using SampleGame;
using Xunit;

namespace MW2.Tests
{
    /// <summary>
    /// The career jobs from the Player start, as a player runs them: the Player's own process on a
    /// sample game folder and a HOME of the test's own, driven by a device script, checked from the
    /// log and the saved file.
    /// </summary>
    public class CareerPlayerRunTests : IDisposable
    {
        readonly string _home = PlayerRun.NewFolder();

        public void Dispose()
        {
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// The script's lines, each the given number of frames after the one before. Screens change
        /// within about ten frames, so small gaps serve everywhere but the arms dealer, where a
        /// click on a list under 201 ms of the wall clock after the click before counts as a
        /// double click and buys or sells at once: there the Player's unthrottled frames (about
        /// 30,000 a second) need gaps of about a second.
        /// </summary>
        static string[] Script(params (int Gap, string Line)[] steps)
        {
            var lines = new List<string>();
            int frame = 0;
            foreach (var (gap, line) in steps)
            {
                frame += gap;
                lines.Add(frame + " " + line);
            }
            return lines.ToArray();
        }

        [Fact]
        public void NewCareer_ContractArmsDealerAndSave_FromThePlayerStart()
        {
            string game = Path.Combine(_home, "G");
            SampleFolder.Write(game);
            const int G = 300, A = 30000;
            string[] script = Script(
                (5, "key Space"), (35, "mouse 500 70"), (20, "click 500 70"),     // the intro ended, a new career
                (G, "click 260 320"),                                              // the main menu's terminal
                (G, "key Return"), (G, "text Ace"), (G, "key Return"),             // an empty name refused, then the pilot
                (G, "text Wolves"), (G, "key Return"),                             // and the unit
                (G, "click 560 450"),                                              // the news terminal's exit
                (G, "click 120 330"), (G, "click 220 410"),                        // the office, its computer
                (G, "click 150 60"), (G, "click 180 400"), (G, "click 450 450"),   // contracts: next offer, accept
                (G, "mouse 300 5"), (20, "button Facilities"), (20, "button Arms Merchant"),
                (A, "click 260 150"), (A, "click 330 395"),                        // the dealer's laser, Buy
                (A, "click 465 150"), (A, "click 530 395"),                        // the unit's laser, Sell
                (G, "mouse 300 5"), (20, "button Game"), (20, "button Save/Load"),
                (G, "click 100 100"), (G, "click 100 100"), (G, "text Mine"), (G, "key Return"),
                (G, "click 560 405"),                                              // slot 0 named Mine, Save
                (G, "quit"));
            var (code, log) = PlayerRun.Run(_home, script, "--game-folder", game);
            Assert.Equal(0, code);
            Assert.Contains("MW2 shell ready; game folder: " + game, log);
            Assert.DoesNotContain("cannot afford", log);
            string save = Path.Combine(_home, ".config", "unity3d", "MW2", "mersave0.sav");
            Career c = Career.Load(File.ReadAllBytes(save));
            Assert.Equal("MINE", c.SaveName);
            Assert.Equal("WOLVES", c.UnitName);
            Assert.Equal("ACE", Assert.Single(c.UnitPilots).Name);
            // The second offer accepted; the laser bought at the table's price and sold at 60% of it.
            Assert.Equal(1, c.NextChoice);
            Assert.Equal(SampleCareer.Contract2, c.SuccessStep(1));
            var laser = SampleCareer.Weapons[0];
            Assert.Equal(SampleCareer.StartFunds - laser.Price + laser.Price * 6 / 10, c.Funds);
        }
        /// <summary>The intro ended, a new career registered as the given pilot and unit (an empty
        /// name refused first), and the news terminal left for the main menu.</summary>
        static (int, string)[] NewCareer(string pilot, string unit)
        {
            const int G = 300;
            return new (int, string)[]
            {
                (5, "key Space"), (35, "mouse 500 70"), (20, "click 500 70"), (G, "click 260 320"),
                (G, "key Return"), (G, "text " + pilot), (G, "key Return"), (G, "text " + unit), (G, "key Return"),
                (G, "click 560 450"),
            };
        }

        /// <summary>A menu command: the pointer to the top edge, the popup's button, the item's.</summary>
        static (int, string)[] Menu(string popup, string item) =>
            new (int, string)[] { (300, "mouse 300 5"), (20, "button " + popup), (20, "button " + item) };

        [Fact]
        public void PersonnelFactorySave_ThenLoadAndRetireToTheHallOfFame_FromThePlayerStart()
        {
            string game = Path.Combine(_home, "G");
            SampleFolder.Write(game);
            const int G = 300, A = 30000;
            // First run: a pilot and a tech hired and the pilot fired, the market's first mech
            // bought (Yes), the career saved to slot 0 as Mine.
            string[] first = Script(NewCareer("Ace", "Wolves")
                .Concat(Menu("Facilities", "Personnel")).Concat(new (int, string)[]
                {
                    (A, "click 450 120"), (A, "click 530 400"), (A, "click 450 220"), (A, "click 530 400"),
                    (A, "click 235 120"), (A, "click 310 400"), (A, "click 550 450"),
                })
                .Concat(Menu("Facilities", "Mech Factory")).Concat(new (int, string)[]
                {
                    (A, "click 330 395"), (G, "key Y"), (A, "click 550 450"),
                })
                .Concat(Menu("Game", "Save/Load")).Concat(new (int, string)[]
                {
                    (G, "click 100 100"), (G, "click 100 100"), (G, "text Mine"), (G, "key Return"), (G, "click 560 405"),
                    (G, "quit"),
                }).ToArray());
            var (code, log) = PlayerRun.Run(_home, first, "--game-folder", game);
            Assert.Equal(0, code);
            Assert.Contains("MW2 shell ready; game folder: " + game, log);
            string save = Path.Combine(_home, ".config", "unity3d", "MW2", "mersave0.sav");
            Career c = Career.Load(File.ReadAllBytes(save));
            var tables = ShellTables.FromStore(game, new TableStore(Path.Combine(_home, "T")));
            Assert.Equal("ACE", Assert.Single(c.UnitPilots).Name);
            Assert.Equal(SampleCareer.Techs[0].Name, Assert.Single(c.UnitTechs).Name);
            Assert.Equal(2, c.UnitMechs.Count);
            Assert.Equal(SampleCareer.StartFunds - new MechFactory(c, tables).Value(c.UnitMechs[1]), c.Funds);

            // Second run on the same HOME: a new career of other names, slot 0's Load and Yes to
            // "Lose current game?", then Retire and Yes: the loaded career's score is recorded.
            string[] second = Script(NewCareer("Bob", "Hawks")
                .Concat(Menu("Game", "Save/Load")).Concat(new (int, string)[]
                {
                    (A, "click 100 100"), (A, "click 450 405"), (G, "key Y"),
                })
                .Concat(Menu("Facilities", "Retire")).Concat(new (int, string)[] { (20, "button Yes"), (G, "quit") }).ToArray());
            (code, log) = PlayerRun.Run(_home, second, "--game-folder", game);
            Assert.Equal(0, code);
            Assert.Contains("MW2 shell ready; game folder: " + game, log);
            HighScores table = HighScores.Load(File.ReadAllBytes(Path.Combine(_home, ".config", "unity3d", "MW2", "mw2high.cfg")), tables);
            // The loaded career's row, flagged as new, scored by its funds and assets.
            int row = Enumerable.Range(0, HighScores.Count).Single(i => table.Pilot(i) == "ACE" && table.NewRecord(i));
            Assert.Equal("WOLVES", table.Unit(row));
            Assert.Equal(c.Funds + ShellEconomy.UnitAssets(c, tables), table.Score(row));
            Assert.DoesNotContain(Enumerable.Range(0, HighScores.Count), i => table.Unit(i) == "HAWKS");
        }
    }
}
