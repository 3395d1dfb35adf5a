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
        /// within about ten frames, so small gaps serve everywhere but the screens with lists (the
        /// arms dealer, lab, grouping, personnel, factory, roster, salvage), where a click under
        /// 201 ms of the wall clock after the click before counts as a double click: there the
        /// Player's unthrottled frames (about 30,000 a second) need gaps of about a second. The
        /// main menu runs about 500 frames a second, so it takes the small gaps only.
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
            string[] script = Script(NewCareer("Ace", "Wolves").Concat(new (int, string)[]
                {
                    (G, "click 120 330"), (G, "click 220 410"),                        // the office, its computer
                    (G, "click 150 60"), (G, "click 180 400"), (G, "click 180 400"),   // contracts: the fourth offer,
                    (G, "click 180 400"), (G, Shot("contracts")), (1, "click 450 450"), // the generated one, accepted
                })
                .Concat(Menu("Facilities", "Arms Merchant")).Concat(new (int, string)[]
                {
                    (A, "click 260 150"), (A, "click 330 395"),                        // the dealer's laser, Buy
                    (A, "click 465 150"), (A, "click 530 395"),                        // the unit's laser, Sell
                    (A, "click 260 183"), (A, "click 330 395"), (G, "key Return"),     // the prototype, Buy: refused
                    (G, Shot("dealer")),
                })
                .Concat(SaveAs("Mine")).Concat(new (int, string)[] { (G, "quit") }).ToArray());
            var (code, log) = PlayerRun.Run(_home, script, "--game-folder", game);
            Assert.Equal(0, code);
            Assert.Contains("MW2 shell ready; game folder: " + game, log);
            Assert.DoesNotContain("cannot afford", log);
            Assert.All(new[] { "news", "contracts", "dealer" }, n => Assert.True(File.Exists(Path.Combine(_home, n + ".png")), n));
            string save = Path.Combine(_home, ".config", "unity3d", "MW2", "mersave0.sav");
            Career c = Career.Load(File.ReadAllBytes(save));
            Assert.Equal("MINE", c.SaveName);
            Assert.Equal("WOLVES", c.UnitName);
            Assert.Equal("ACE", Assert.Single(c.UnitPilots).Name);
            // The fourth offer, made by the random mission generator, accepted: its seed and tier
            // are the career's; the laser bought at the table's price and sold at 60% of it; the
            // prototype, dearer than the funds, not bought.
            Assert.Equal(3, c.NextChoice);
            Assert.Equal(SampleCareer.RandomContract, c.SuccessStep(3));
            Assert.True(c.OfferSeed(3) >= 0);
            Assert.Equal(c.OfferSeed(3), c.RandomSeed);
            Assert.Equal(1, c.RanNumber);
            var laser = SampleCareer.Weapons[0];
            Assert.Equal(SampleCareer.StartFunds - laser.Price + laser.Price * 6 / 10, c.Funds);
            Assert.DoesNotContain(c.UnitWeapons, w => w.Index == SampleCareer.Weapons[3].Index);
        }
        /// <summary>The intro ended, a new career registered as the given pilot and unit (an empty
        /// name refused first), the news terminal captured and left for the main menu.</summary>
        (int, string)[] NewCareer(string pilot, string unit)
        {
            const int G = 300;
            return new (int, string)[]
            {
                (5, "key Space"), (35, "mouse 500 70"), (20, "click 500 70"), (G, "click 260 320"),
                (G, "key Return"), (G, "text " + pilot), (G, "key Return"), (G, "text " + unit), (G, "key Return"),
                (G, Shot("news")), (1, "click 560 450"),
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
                .Concat(SaveAs("Mine")).Concat(new (int, string)[] { (G, "quit") }).ToArray());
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
                .Concat(Menu("Facilities", "Retire")).Concat(new (int, string)[] { (20, "button Yes") })
                .Concat(Menu("Game", "Lords")).Concat(new (int, string)[] { (G, Shot("lords")), (1, "rclick 300 300"), (G, "quit") }).ToArray());
            (code, log) = PlayerRun.Run(_home, second, "--game-folder", game);
            Assert.Equal(0, code);
            Assert.Contains("MW2 shell ready; game folder: " + game, log);
            Assert.True(File.Exists(Path.Combine(_home, "lords.png")));
            HighScores table = HighScores.Load(File.ReadAllBytes(Path.Combine(_home, ".config", "unity3d", "MW2", "mw2high.cfg")), tables);
            // The loaded career's row, once and flagged as new, scored by its funds and assets;
            // the sample's rows below it each one down.
            int row = Enumerable.Range(0, HighScores.Count).Single(i => table.Pilot(i) == "ACE");
            Assert.True(table.NewRecord(row));
            Assert.Equal(SampleCareerMission.HighScores.Skip(row).Take(HighScores.Count - 1 - row).Select(h => h.Pilot),
                Enumerable.Range(row + 1, HighScores.Count - 1 - row).Select(table.Pilot));
            Assert.Equal("WOLVES", table.Unit(row));
            Assert.Equal(c.Funds + ShellEconomy.UnitAssets(c, tables), table.Score(row));
            Assert.DoesNotContain(Enumerable.Range(0, HighScores.Count), i => table.Unit(i) == "HAWKS");
        }
        /// <summary>Slot 0 of the save screen named as given (its second click edits the name), then Save.</summary>
        static (int, string)[] SaveAs(string name) => Menu("Game", "Save/Load").Concat(new (int, string)[]
        {
            (300, "click 100 100"), (300, "click 100 100"), (300, "text " + name), (300, "key Return"), (300, "click 560 405"),
        }).ToArray();

        /// <summary>A capture line for a picture in the test's folder.</summary>
        string Shot(string name) => "capture " + Path.Combine(_home, name + ".png");

        [Fact]
        public void StoresLabGroupsAndDropShip_FromThePlayerStart()
        {
            string game = Path.Combine(_home, "G");
            SampleFolder.Write(game);
            const int G = 300, A = 30000;
            string[] shots = { "finance", "inventory", "refused", "lab", "groups", "dropship", "roster" };
            string[] script = Script(NewCareer("Ace", "Wolves")
                .Concat(Menu("Facilities", "Financial")).Concat(new (int, string)[] { (G, Shot("finance")), (1, "click 550 450") })
                .Concat(Menu("Facilities", "Arms Merchant")).Concat(new (int, string)[]
                {
                    (A, "click 260 170"), (A, "click 330 395"), (A, "click 260 150"), (A, "click 330 395"),   // the heavy gun and the laser bought
                })
                .Concat(Menu("Facilities", "Inventory")).Concat(new (int, string)[] { (G, "click 197 58"), (G, Shot("inventory")), (1, "click 550 450") })
                .Concat(Menu("Facilities", "Customization")).Concat(new (int, string)[]
                {
                    // The left torso takes the heavy gun and Exit's Yes is refused; Remove takes it
                    // out, Add puts the laser in, the left arm's cannon is removed, Exit's Yes pays.
                    (A, "click 149 128"), (A, "click 500 130"), (A, "click 537 398"), (A, "click 550 450"), (G, "key Y"),
                    (G, Shot("refused")), (1, "key Return"),
                    (A, "click 300 118"), (A, "click 330 398"), (A, "click 500 119"), (A, "click 537 398"),
                    (A, "click 190 170"), (A, "click 300 118"), (A, "click 330 398"),
                    // Equipment's armour row opens the armour panel: the left arm's front armour
                    // up two points with its arrow.
                    (A, "click 325 26"), (A, "click 500 130"), (A, "click 537 398"),
                    (A, "click 568 327"), (A, "click 568 327"), (A, Shot("lab")),
                    (1, "click 550 450"), (G, "key Y"), (G, "key Return"),
                })
                .Concat(Menu("Facilities", "Weapons Grouping")).Concat(new (int, string)[]
                {
                    (A, "click 400 127"), (A, "click 400 127"), (A, "click 400 138"), (A, Shot("groups")), (1, "click 550 450"),
                })
                .Concat(Menu("Facilities", "Contracts")).Concat(new (int, string)[] { (G, "click 450 450") })
                .Concat(Menu("Facilities", "Personnel")).Concat(new (int, string)[]
                {
                    (A, "click 450 120"), (A, "click 530 400"), (A, "click 450 220"), (A, "click 530 400"), (A, "click 550 450"),
                })
                .Concat(Menu("Facilities", "Mech Factory")).Concat(new (int, string)[] { (A, "click 330 395"), (G, "key Y"), (A, "click 550 450") })
                .Concat(Menu("Facilities", "Dropship")).Concat(new (int, string)[]
                {
                    (A, "click 280 250"), (A, Shot("dropship")), (1, "click 120 240"),   // the roster: the hired pilot, Next, the tech
                    (A, "click 200 128"), (A, "click 570 315"), (A, "click 60 342"), (A, Shot("roster")), (1, "click 550 450"),
                })
                .Concat(SaveAs("Mine")).Concat(new (int, string)[] { (G, "quit") }).ToArray());
            var (code, log) = PlayerRun.Run(_home, script, "--game-folder", game);
            Assert.Equal(0, code);
            Assert.All(shots, s => Assert.True(File.Exists(Path.Combine(_home, s + ".png")), s));
            Career c = Career.Load(File.ReadAllBytes(Path.Combine(_home, ".config", "unity3d", "MW2", "mersave0.sav")));
            var tables = ShellTables.FromStore(game, new TableStore(Path.Combine(_home, "T")));
            // The lab's left torso (the record's section 3) holds the laser only, the left arm no
            // cannon and two more points of front armour; the refused heavy gun and the cannon
            // are in stock.
            MechRecord mech = c.UnitMechs[0];
            int[] Section(int n) => Enumerable.Range(0, 12).Select(j => mech.Crit(n, j)).ToArray();
            Assert.Equal(SampleCareer.Weapons[0].Index, Assert.Single(Section(3), x => x > 0) / 100);
            Assert.DoesNotContain(Section(5), x => x / 100 == SampleCareer.Weapons[1].Index);
            Assert.Equal(c.UnitMechs[1].I32(2272 + 5 * 18 + 8) + 2, mech.I32(2272 + 5 * 18 + 8));
            Assert.Equal(new[] { 2, 3 }, c.UnitWeapons.Select(w => w.Index).OrderBy(i => i));
            // The first row clicked twice, the second once.
            Assert.Equal(new[] { 2, 1 }, MekLoadout.Decode(mech.ToMek()).WeaponGroups);
            // The roster gave the hired pilot the bought mech and assigned the tech.
            Assert.Equal(c.UnitMechs[1].MechId, c.UnitPilots.Single(p => !p.Player).MechId);
            Assert.Equal(1, Assert.Single(c.UnitTechs).Data[44]);
            // The weapons at the table's prices, two criticals changed at 50,000 each and two
            // armour points at 625, the mech at its value.
            Assert.Equal(SampleCareer.StartFunds - SampleCareer.Weapons[2].Price - SampleCareer.Weapons[0].Price - 100000 - 2 * 625
                - new MechFactory(c, tables).Value(c.UnitMechs[1]), c.Funds);
        }

        /// <summary>
        /// The briefing's launch, then a capture on each of the next frames: a capture takes tens
        /// of milliseconds of the wall clock, so these frames cover the launch window's two
        /// seconds and the mission is built among them, a few dozen frames of game time before
        /// the autopilot (Ctrl+Shift+F8) takes the player's pilot.
        /// </summary>
        (int, string)[] LaunchAndAutopilot() =>
            new (int, string)[] { (300, "click 420 445") }.Concat(Enumerable.Repeat((1, Shot("launch")), 100)).Concat(new (int, string)[]
            {
                (5, "down LeftControl"), (1, "down LeftShift"), (1, "key F8"), (2, "up LeftShift"), (1, "up LeftControl"),
            }).ToArray();

        [Fact]
        public void MissionRoundSalvageRepairAndSellOut_FromThePlayerStart()
        {
            string game = Path.Combine(_home, "G");
            SampleFolder.Write(game);
            const int G = 300, A = 30000;
            // First run: the second offer (a mission that offers salvage) accepted, the drop ship,
            // mission command and the briefing; the mission flown; on the debrief the salvage
            // screen strips the wreck's leg and accepts; back at base the career saved as Won.
            string[] first = Script(NewCareer("Ace", "Wolves")
                .Concat(Menu("Facilities", "Contracts")).Concat(new (int, string)[]
                {
                    (G, "click 180 400"), (G, "click 450 450"), (G, "click 560 450"), (G, "click 150 250"),
                    (G, "click 470 330"), (G, "click 280 250"), (G, "click 120 420"), (G, Shot("briefing")),
                })
                .Concat(LaunchAndAutopilot()).Concat(new (int, string)[]
                {
                    (5000, Shot("debrief")), (1, "click 330 445"),
                    (A, "click 320 25"), (A, "click 50 300"), (A, "click 300 115"), (A, "click 330 400"), (A, "click 100 440"),
                    (A, Shot("salvage")), (1, "click 550 450"), (G, "button Yes"), (A, "click 520 445"),
                })
                .Concat(SaveAs("Won")).Concat(new (int, string)[] { (G, "quit") }).ToArray());
            // The fight is random (the Player seeds it from the clock): a round where the career's
            // autopilot did not win, or the foe never hit, is flown again from a fresh start, up
            // to three times.
            string save = Path.Combine(_home, ".config", "unity3d", "MW2", "mersave0.sav"), log = null;
            var tables = ShellTables.FromStore(game, new TableStore(Path.Combine(_home, "T")));
            Career c = null;
            MechRecord mech = null;
            int code, repairs = 0;
            for (int round = 0; round < 3 && repairs == 0; round++)
            {
                if (Directory.Exists(Path.Combine(_home, ".config"))) Directory.Delete(Path.Combine(_home, ".config"), true);
                (code, log) = PlayerRun.Run(_home, first, "--game-folder", game);
                Assert.Equal(0, code);
                if (!log.Contains("MW2: Mission successful")) continue;
                c = Career.Load(File.ReadAllBytes(save));
                mech = c.UnitMechs[0];
                repairs = new MechRepair(c, tables).Cost(mech.Clone(), c.UnitCopies.Single(m => m.MechId == mech.MechId), true);
            }
            // The career's own mech flew, and the saved mech carries the foe's hits.
            Assert.True(repairs > 0, log);
            Assert.Contains("/" + mech.MekName.Substring(0, 8) + "]", log);
            Assert.All(new[] { "briefing", "launch", "debrief", "salvage" }, s => Assert.True(File.Exists(Path.Combine(_home, s + ".png")), s));
            Assert.Equal(SampleCareerMission.SalvagePrefix + "SCN1", c.Mission);
            // The heat sink stripped from the wreck is in the stores.
            Assert.Contains(c.UnitWeapons, i => i.Kind == 2 && (i.Index == 1 || i.Index == 2));

            // Second run on the same HOME: a new career loads Won and accepts the first offer; at
            // the drop ship, Facilities' repair bay's Repair All, Accept and Yes, Won saved again
            // (Replace: Yes), then Sell Out and Yes.
            string[] second = Script(NewCareer("Bob", "Hawks")
                .Concat(Menu("Game", "Save/Load")).Concat(new (int, string)[] { (A, "click 100 100"), (A, "click 450 405"), (G, "key Y") })
                .Concat(Menu("Facilities", "Contracts")).Concat(new (int, string)[] { (G, "click 450 450") })
                .Concat(Menu("Facilities", "Dropship")).Concat(Menu("Facilities", "Repair")).Concat(new (int, string)[]
                {
                    (A, "click 118 406"), (A, Shot("repair")), (1, "click 550 450"), (G, "key Y"),
                })
                .Concat(Menu("Game", "Save/Load")).Concat(new (int, string)[] { (A, "click 100 100"), (A, "click 560 405"), (G, "key Y") })
                .Concat(Menu("Game", "Sell Out")).Concat(new (int, string)[] { (20, "button Yes"), (G, Shot("after")), (G, "quit") }).ToArray());
            (code, log) = PlayerRun.Run(_home, second, "--game-folder", game);
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(_home, "repair.png")));
            // Sell Out quits at once and records no score.
            Assert.False(File.Exists(Path.Combine(_home, "after.png")));
            Assert.False(File.Exists(Path.Combine(_home, ".config", "unity3d", "MW2", "mw2high.cfg")));
            Career fixedUp = Career.Load(File.ReadAllBytes(save));
            MechRecord repaired = fixedUp.UnitMechs[0];
            MechRecord pristine = fixedUp.UnitCopies.Single(m => m.MechId == repaired.MechId);
            Assert.Equal(c.Funds - repairs, fixedUp.Funds);
            int[] Sections(MechRecord m) => Enumerable.Range(0, 8).SelectMany(n => new[] { 0, 8, 12 }.Select(o => m.I32(2272 + n * 18 + o))).ToArray();
            Assert.Equal(Sections(pristine), Sections(repaired));
        }
    }
}
