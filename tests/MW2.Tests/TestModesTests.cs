/*
 * Starts the Player's test modes through PlayerRun.Run on a sample game written to a fresh folder,
 * then reads the reports each mode writes under its output folder. A series writes runs.jsonl and
 * summary.json, the self-test writes selftest.json and PNG captures, a campaign series writes
 * missions.json, and the playthrough writes career-segment.json. The last three tests call
 * MissionTestRunner.Quote, MissionTestPlan.MissionList and MissionCatalog directly, with no Player
 * run. Step and PrjWriter build a small campaign of BWD resources in an MW2.PRJ for the
 * story-mission walk. Each exit-code assert passes the log as its message, so a failure shows the
 * Player's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MW2.Autopilot;
using MW2.Formats;
using SampleGame;
using Xunit;

namespace MW2.Tests
{
    /// <summary>
    /// The game's test modes from the Player start on the sample folder (a series of child
    /// Players, the self-test, the mission behaviour checks, the career playthrough), and the
    /// rules the series rests on: the child's argument quoting and the mission list.
    /// </summary>
    public class TestModesTests
    {
        /// <summary>
        /// The game folder sits under home and out is only a path; neither is created for output
        /// here, and nothing deletes these folders afterwards.
        /// </summary>
        static (string Home, string Game, string Output) Folders()
        {
            string home = PlayerRun.NewFolder();
            string game = Path.Combine(home, "game");
            SampleFolder.Write(game);
            return (home, game, Path.Combine(home, "out"));
        }

        [Fact]
        public void Series_StartsOneChildPlayerPerAttemptAndWritesRunsAndSummary()
        {
            var (home, game, output) = Folders();
            // A null script leaves the run to its switches. Two attempts on the one mission should
            // give two lines in runs.jsonl.
            var (code, log) = PlayerRun.Run(home, null, "--game-folder", game, "--mw2-tests", "--missions", "smplscn1.bwd",
                "--mech", SampleMission.PlayerMech, "--mek", SampleMission.PlayerMek, "--attempts", "2", "--speed", "16",
                "--quit", "--headless", "--output", output, "-batchmode");
            Assert.True(code == 0, log);
            string[] runs = File.ReadAllLines(Path.Combine(output, "Fair", "runs.jsonl"));
            Assert.Equal(2, runs.Length);
            // Each attempt is its own child process with its own seed, and each won.
            Assert.All(runs, r => Assert.Contains("\"result\":\"Victory\"", r));
            // runs[1] is the second attempt. The same seed names its folder
            // attempt-0002-seed-12346 under Fair/SMPL, where that attempt's own Player.log is
            // kept.
            Assert.Contains("\"seed\":12346", runs[1]);
            Assert.True(File.Exists(Path.Combine(output, "Fair", "SMPL", "attempt-0002-seed-12346", "Player.log")));
            // The summary counts all attempts and the victories among them: 2 of 2.
            Assert.Contains("\"total\":2,\"victory\":2", File.ReadAllText(Path.Combine(output, "Fair", "summary.json")));
        }

        [Fact]
        public void SelfTestWithSystemsCapture_PassesEveryCheckItsMissionChecksChildAndTheCockpitPictures()
        {
            var (home, game, output) = Folders();
            // --systems-capture adds the three systems-status PNGs checked below to the
            // self-test's report.
            var (code, log) = PlayerRun.Run(home, null, "--game-folder", game, "--mw2-selftest", "--systems-capture", "--output", output, "-batchmode");
            Assert.True(code == 0, log);
            string report = File.ReadAllText(Path.Combine(output, "selftest.json"));
            Assert.Contains("\"passed\":true", report);
            Assert.Contains("BET3 uses a public NAV instead of 40 km dummy objectives", report);
            Assert.Contains("Registered CAMP career advances to the original TRA1 contract", report);
            // The title check's child runs the mission checks: the isolated cases, TRA1's four
            // full-table cases and the story missions' eleven.
            Assert.Contains("\"casesPassed\":33,\"casesTotal\":33", File.ReadAllText(Path.Combine(output, "title-child", "mission-behavior.json")));
            byte[] status = File.ReadAllBytes(Path.Combine(output, "systems-status.png"));
            byte[] hudOff = File.ReadAllBytes(Path.Combine(output, "systems-status-hud-off.png"));
            // A PNG file starts with the byte 0x89 and then the letters PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, status.Take(4));
            // Turning the HUD off must change the picture, so the two captures cannot be
            // byte-equal.
            Assert.NotEqual(status, hudOff);
            Assert.True(File.Exists(Path.Combine(output, "systems-status-enhanced.png")));
        }

        [Fact]
        public void CampaignSeries_FliesEveryStoryMissionTheCareerStepsReach()
        {
            var (home, game, output) = Folders();
            var (code, log) = PlayerRun.Run(home, null, "--game-folder", game, "--mw2-tests", "--campaign", "mercenaries",
                "--attempts", "1", "--speed", "16", "--quit", "--headless", "--output", output, "-batchmode");
            Assert.True(code == 0, log);
            string folder = Path.Combine(output, "Fair");
            // The campaign walk's story missions are written as a JSON array of four-letter
            // prefixes.
            Assert.Equal("[\"BET1\",\"BET2\",\"BET3\",\"SMPL\",\"WOL1\"]", File.ReadAllText(Path.Combine(folder, "missions.json")));
            Assert.Equal("[]", File.ReadAllText(Path.Combine(folder, "unreachable-campaign-references.json")));
            // With one attempt each, the five missions give five lines.
            Assert.Equal(5, File.ReadAllLines(Path.Combine(folder, "runs.jsonl")).Length);
        }

        [Fact]
        public void CareerPlaythrough_FliesItsSortiesAndExitsZero()
        {
            var (home, game, output) = Folders();
            var (code, log) = PlayerRun.Run(home, null, "--game-folder", game, "--mw2-career-playthrough", "--output", output, "-batchmode");
            Assert.True(code == 0, log);
            Assert.Contains("\"passed\":true", File.ReadAllText(Path.Combine(output, "career-segment.json")));
        }

        /// <summary>
        /// Quoting follows the Windows command-line rules: wrap the value in quotes and put a
        /// backslash before each inner quote. Backslashes are doubled only where a quote follows
        /// them. So C:\dir\ keeps its inner backslash single but doubles the trailing one, and x\"y
        /// becomes x, three backslashes, a quote, y.
        /// </summary>
        [Theory]
        [InlineData("plain", "\"plain\"")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("a\"b", "\"a\\\"b\"")]
        [InlineData("C:\\dir\\", "\"C:\\dir\\\\\"")]
        [InlineData("x\\\"y", "\"x\\\\\\\"y\"")]
        public void Quote_WritesOneArgumentThatTheChildReadsBack(string value, string quoted)
        {
            Assert.Equal(quoted, MissionTestRunner.Quote(value));
        }

        [Fact]
        public void MissionList_NormalisesEachNameAndDropsRepeatsKeepingTheFirstPlace()
        {
            // Names are trimmed, upper-cased and cut to their four-letter prefix. Tra1 repeats
            // TRA1 and bet3SCN1 repeats BET3, so only the first two places stay.
            var plan = new MissionTestPlan { missions = "tra1scn1.bwd,BET3, Tra1 ,bet3SCN1" };
            Assert.Equal(new[] { "TRA1", "BET3" }, plan.MissionList(null));
            // A five-letter name is refused rather than cut to BET3.
            Assert.Throws<ArgumentException>(() => MissionCatalog.Prefix("BET33"));
        }

        static byte[] Step(int type, string mission, params string[] next)
        {
            // The CPGN body is 152 bytes: the step's type as a little-endian int at 0, and the
            // mission name in ASCII at 12, NUL-padded by the zeroed array.
            var cpgn = new byte[152];
            BitConverter.GetBytes(type).CopyTo(cpgn, 0);
            Encoding.ASCII.GetBytes(mission).CopyTo(cpgn, 12);
            // SLST holds the next steps' names, each in its own 16-byte NUL-padded slot.
            var list = new byte[next.Length * 16];
            for (int i = 0; i < next.Length; i++) Encoding.ASCII.GetBytes(next[i]).CopyTo(list, i * 16);
            return new BwdWriter().Add("CPGN", cpgn).Add("SLST", list).ToBytes();
        }

        [Fact]
        public void StoryMissions_WalkFromTheFirstStepsAndKeepOnlyStoryTypesOutsideTrainingAndRandom()
        {
            string dir = PlayerRun.NewFolder();
            string path = Path.Combine(dir, "MW2.PRJ");
            // From CAMP the walk reaches S1, S2, S3 and S4. S1 links back to CAMP, so the walk
            // must not revisit a step. Only S1 has type 1 and a story prefix.
            new PrjWriter()
                .Add("BWD", "CAMP", 1, Step(0, "", "S1", "S2"))
                .Add("BWD", "S1", 2, Step(1, "bet3scn1", "S3", "CAMP"))
                .Add("BWD", "S2", 3, Step(2, "TRA1SCN1", "S4"))
                .Add("BWD", "S3", 4, Step(3, "BET4SCN1"))
                .Add("BWD", "S4", 5, Step(2, "RAN1SCN1"))
                .Add("BWD", "LOST", 6, Step(1, "BET5SCN1"))
                .Write(path);
            using var prj = new PrjArchive(path);
            // Type 3 and the training and random prefixes are left out; LOST is never reached.
            Assert.Equal(new[] { "BET3" }, MissionCatalog.StoryMissions(prj));
            // BET5 from the unreached LOST step is included, so this reads every step in the
            // archive under the same type and prefix rules. BET4 is still left out by its type 3.
            Assert.Equal(new[] { "BET3", "BET5" }, MissionCatalog.ReferencedStoryMissions(prj));
        }
    }
}
