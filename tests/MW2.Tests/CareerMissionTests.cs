using System;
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
    /// The career's mission round on the sample game folder, driven by a device script from a new
    /// career with the second contract accepted: the briefing, the launch, the mission (flown by
    /// the autopilot), the debrief and back at base; the Game menu's Exit to Main; and the rules
    /// these rest on.
    /// </summary>
    [Collection("Engine")]
    public class CareerMissionTests : IDisposable
    {
        readonly ShellSession _run;

        public CareerMissionTests(ITestOutputHelper output)
        {
            _run = new ShellSession(output, true);
        }

        public void Dispose()
        {
            _run.Dispose();
        }

        /// <summary>A new career to the news terminal and the main menu, the
        /// second contract (the third offer) accepted, back through the office to the
        /// main menu at frame 1200.</summary>
        static readonly string[] Accepted = ShellSession.ToMainMenu.Concat(ShellSession.Menu(500, "Facilities", "Contracts")).Concat(new[]
        {
            "600 click 180 400", "650 click 180 400", "700 click 450 450", "900 click 560 450", "1000 click 150 250",
        }).ToArray();

        /// <summary>From the main menu: board the drop ship, mission command, the drop ship's
        /// launch, the briefing's launch (the mission is built at about frame 1511).</summary>
        static readonly string[] ToLaunch =
        {
            "1200 click 470 330", "1300 click 280 250", "1400 click 120 420", "1500 click 420 445",
        };

        /// <summary>The player's pilot handed to the autopilot: Ctrl+Shift+F8 after the mission is built.</summary>
        static readonly string[] Autopilot =
        {
            "1800 down LeftControl", "1801 down LeftShift", "1802 key F8", "1804 up LeftShift", "1805 up LeftControl",
        };

        [Fact]
        public void MissionRound_TheBriefingLaunchesTheMissionAndTheDebriefPaysTheWinThenReturnsToBase()
        {
            Mw2Shell s = _run.Start(1600, Accepted.Concat(ToLaunch).Concat(Autopilot).Concat(new[] { "4000 click 520 445" }).ToArray());
            // The launch built the contract's mission; the shell is off while it runs.
            var director = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
            Assert.NotNull(director);
            Assert.NotNull(director.Player);
            Assert.False(s.enabled);
            Assert.Equal("SMPLSCN1", s.Career.Mission);

            _run.RunTo(3900);
            Assert.Equal("DebriefScreen", _run.Screen);
            Career c = s.Career;
            // The mission report says won, the combat record is in the career, and the win is booked.
            Assert.Equal(2, new ShellMissionReport(s.MissionReportFile).TeamByte38);
            Assert.Equal(s.CombatCareerFile.Take(80), c.Data.Skip(11791).Take(80));
            Assert.NotNull(s.SalvageFile);
            Assert.True(c.Outcome239C);
            Assert.True(c.Finished239D);

            // The hangar: the contract's pay, the depot's target pay and the kills' bounties, less the expenses.
            int kills = BitConverter.ToUInt16(s.CombatCareerFile, 30) + BitConverter.ToUInt16(s.CombatCareerFile, 74);
            int expenses = c.UnitExpenses(false);
            _run.RunTo(4300);
            Assert.Equal("MainMenuScreen", _run.Screen);
            Assert.Equal(SampleGame.SampleCareer.StartFunds + SampleGame.SampleCareer.SuccessPay + c.TargetPay
                + kills * c.BountyPay - expenses, c.Funds);
            Assert.Null(s.SalvageFile);
        }

        [Theory]
        [InlineData("Exit to Main", "No")]
        [InlineData("Exit to Main", "Yes")]
        public void MenuCommands_ExitToMainLeavesForANewCareerOrTheSaveScreen(string item, string answer)
        {
            var script = Accepted.Concat(ShellSession.Menu(1200, "Game", item)).Concat(new[] { "1210 button " + answer });
            if (answer == "No") script = script.Concat(new[] { "1300 click 500 70" });
            Mw2Shell s = _run.Start(1400, script.ToArray());
            // None of them records a score.
            Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "mw2high.cfg")));
            if (answer == "No")
            {
                // The title, and its first button starts a new career from nothing.
                Assert.Equal("MainMenuScreen", _run.Screen);
                Assert.False(s.Career.Registered);
                Assert.Empty(s.Career.UnitPilots);
            }
            else
            {
                // Yes saves first: the save screen, marked as before a new career.
                Assert.Equal("SaveLoadScreen", _run.Screen);
                Assert.True(SaveLoadScreen.BeforeNewCareer);
            }
        }

        [Fact]
        public void ContractOffers_AnEndlessCareerOffersItsUnfinishedPlanetsBeforeThreeRandomMissions()
        {
            string game = _run.NewGame();
            var tables = ShellTables.FromStore(game, new TableStore(Path.Combine(_run.Folder, "tables")));
            var data = new ShellData(new PrjArchive(Path.Combine(game, "MW2.PRJ")), tables, game);
            Career c = Career.New(1, data);
            c.SetI32(9263, 1);
            // Planets 0 and 2 finished: 1, 3 and 4 are the first three unfinished.
            c.SetI32(9171, 1);
            c.SetI32(9171 + 2 * 4, 1);
            for (int p = 0; p < 23; p++) tables.Economy.Planets[p] = "p" + (char)('a' + p) + "a1scn1";
            var offers = ContractOffers.Read(c, data, 777);
            Assert.Equal(new[] { "PBA1CAM1", "PDA1CAM1", "PEA1CAM1", "RAN1CAM1", "RAN1CAM1", "RAN1CAM1" },
                offers.Select(o => o.Step.ToUpperInvariant()));
        }

        [Fact]
        public void SalvageAllowed_OnlyTheListedMissionFamiliesAndTheirStepsOfferSalvage()
        {
            // The sample mission's family is not listed, so its debrief offers no salvage.
            Assert.False(Debriefing.SalvageAllowed(SampleGame.SampleMission.Prefix + "SCN1"));
            Assert.True(Debriefing.SalvageAllowed("SPA1SCN1"));
            Assert.True(Debriefing.SalvageAllowed("bet3scn1"));
            Assert.False(Debriefing.SalvageAllowed("BET2SCN1"));
            Assert.False(Debriefing.SalvageAllowed("betXscn1"));
            Assert.False(Debriefing.SalvageAllowed(null));
        }

        [Fact]
        public void CareerEnd_AScoreMustBeatTheLowestRowAndTheEndingFlicFollowsTheWorth()
        {
            var defaults = new ShellDefaultTables();
            for (int i = 0; i < HighScores.Count; i++)
                defaults.HighScores.Add(new HighScoreDef { Pilot = "P" + i, Unit = "U" + i, Score = 1000 * (10 - i) });
            var tables = new ShellTables("none.dll", new ShellEconomyTables(), new ShellLabTables(), new ShellRmgTables(),
                new ShellInstantActionTables(), defaults);
            var career = new Career { Mode = 1, Funds = 1000 };
            var pilot = new PilotRecord();
            pilot.SetStr(0, "ACE");
            career.UnitPilots.Add(pilot);
            HighScores table = HighScores.Load(null, tables);
            // Without the player's pilot nothing is offered; a tie with the lowest row does not enter.
            Assert.False(table.Offer(career, tables));
            pilot.Data[8292] = 1;
            Assert.False(table.Offer(career, tables));
            career.Funds = 5500;
            Assert.True(table.Offer(career, tables));
            Assert.Equal(new object[] { "P4", "ACE", 5500, true, "P5" }, new object[] { table.Pilot(4), table.Pilot(5), table.Score(5), table.NewRecord(5), table.Pilot(6) });
            Assert.Equal("P8", table.Pilot(9));
            // The saved table comes back; a file with another count falls back to the defaults.
            Assert.Equal("ACE", HighScores.Load(table.Save(), tables).Pilot(5));
            byte[] bad = table.Save();
            bad[0] = 9;
            Assert.Equal("P5", HighScores.Load(bad, tables).Pilot(5));

            Assert.Equal("mpoorw", career.EndingFlic(tables));
            career.Funds = 15000000;
            Assert.Equal("mrich", career.EndingFlic(tables));
            Assert.Equal(4, career.StepType);
        }

        [Fact]
        public void Briefing_TheMissionsPagesAreNamedFromItsFirstFourLettersAndNameThePilotAndUnit()
        {
            Assert.Equal("SMPLBRF1", ShellBriefing.ResourceName("smplscn1"));
            Assert.Equal("AB__BRF1", ShellBriefing.ResourceName("ab.map"));
            var career = new Career { UnitName = "WOLVES" };
            var pilot = new PilotRecord();
            pilot.SetStr(0, "ACE");
            career.UnitPilots.Add(pilot);
            // \p is the player's pilot (none yet), \m the unit, \q the insert, \r dropped, others kept.
            Assert.Equal("[] of WOLVES: 2 \\x", ShellBriefing.ExpandNames("[\\p] of \\m: \\q\\r \\x", career, "2"));
            pilot.Data[8292] = 1;
            Assert.Equal("ACE", ShellBriefing.ExpandNames("\\P", career));
        }

        [Fact]
        public void TextPage_AWordWiderThanTheBoxStaysOnTheFirstLineAndTheLastWordStays()
        {
            var db = new ShellDatabase(Path.Combine(_run.NewGame(), "DATABASE.MW2"));
            var font = new ShellFont(db.Raw(ShellDatabase.SlotFont11));
            var page = new ShellTextPage(font, font, 0, 0, 20, 100);
            Assert.Equal(-1, page.Layout("Sampleworld news "));
            Assert.Equal(new[] { "Sampleworld ", "news " }, page.Lines.Select(l => l.Text));
            Assert.Equal(0, page.Lines[0].Y);
            // A text that ends mid-word keeps its last word.
            var ending = new ShellTextPage(font, font, 0, 0, 100, 100);
            Assert.Equal(-1, ending.Layout("Cash bounty 150,000"));
            Assert.Equal("Cash bounty 150,000", string.Concat(ending.Lines.Select(l => l.Text)));
            // A translated text is drawn as Layout translated it, not translated once more.
            ShellFont.Translate = t => t == "news" ? "nova" : t == "nova" ? "wrong" : null;
            try
            {
                var translated = new ShellTextPage(font, font, 0, 0, 100, 100);
                translated.Layout("news");
                translated.Create(new ShellSurface(), null, null);
                Assert.Equal("nova", translated.Lines[0].Object.Text);
            }
            finally { ShellFont.Translate = null; }
        }

        [Fact]
        public void NewsTerminal_AHeldPageKeyTurnsOnePage()
        {
            Mw2Shell s = _run.Career(470, ShellSession.Menu(500, "Facilities", "Newsfeed").Concat(new[] { "540 down PageDown", "550 up PageDown" }).ToArray());
            // Long news, three pages or more, from the main menu's Newsfeed.
            System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("Sample news: the sample world is quiet. ", 90))).CopyTo(s.Career.Data, 834);
            _run.RunTo(560);
            Assert.Equal("NewsTerminalScreen", _run.Screen);
            Assert.Equal(1, typeof(NewsTerminalScreen).GetField("_page", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        }
    }
}
