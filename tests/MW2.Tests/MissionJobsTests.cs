using System.IO;
using SampleGame;
using Xunit;

namespace MW2.Tests
{
    /// <summary>
    /// The sample mission played from the Player start as a test child (--mw2-child): the world
    /// built by the mission builder, flown by the autopilot or handed to the keys, and judged
    /// by the mission director.
    /// </summary>
    public class MissionJobsTests
    {
        /// <summary>Plays SMPL as one test child; gives the exit code, log and result.json.</summary>
        static (int Code, string Log, string Result, string Events) Child(params string[] script)
        {
            string home = PlayerRun.NewFolder();
            string game = Path.Combine(home, "game"), output = Path.Combine(home, "out");
            SampleFolder.Write(game);
            var (code, log) = PlayerRun.Run(home, script.Length > 0 ? script : null, "--game-folder", game, "--mw2-child",
                "--mission", SampleMission.Prefix, "--mech", SampleMission.PlayerMech, "--mek", SampleMission.PlayerMek,
                "--output", output, "--timeout", "120", "--speed", "16", "-batchmode");
            string result = Path.Combine(output, "result.json");
            return (code, log, File.Exists(result) ? File.ReadAllText(result) : "", File.ReadAllText(Path.Combine(output, "events.jsonl")));
        }

        [Fact]
        public void Mission_IsBuiltAndTheAutopilotDestroysTheDepotAndWins()
        {
            var (code, log, result, events) = Child();
            Assert.True(code == 0, log);
            Assert.Contains("units spawned=4", log);
            Assert.Contains("Depot (SMPLGEO1) destroyed by SMPLMECH", log);
            Assert.Contains("\"result\":\"Victory\",\"classification\":\"DirectorSuccess\"", result);
            Assert.Contains("1: Destroy the depot -> Succeeded", events);
        }

        [Fact]
        public void Mission_HandedToTheKeysByCtrlShiftF8AndLeftAloneIsLostOnTime()
        {
            var (code, log, result, events) = Child("3 down LeftControl", "3 down LeftShift", "4 key F8", "5 up LeftShift", "5 up LeftControl");
            Assert.True(code == 0, log);
            Assert.Contains("\"pilot_disabled\"", events);
            Assert.Contains("\"result\":\"Defeat\",\"classification\":\"MissionConditionFailure\",\"reason\":\"TimeExceeded\"", result);
        }
    }
}
