using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SampleGame;
using Xunit;

namespace MW2.Tests
{
    /// <summary>
    /// The player's mech handed to the keys (Ctrl+Shift+F8) in a test child on the sample
    /// folder's WALK and DUEL missions: throttle, turn, the wall and the ground; the player's
    /// fire on an enemy mech and the enemy's fire back. Positions, hits and sections are read
    /// from events.jsonl and the tactical log (--pilot-tactical-log).
    /// </summary>
    public class PilotingTests
    {
        static readonly string[] ToTheKeys = { "30 down LeftControl", "30 down LeftShift", "31 key F8", "32 up LeftShift", "32 up LeftControl" };

        /// <summary>Plays a mission as one test child with the keys' script; gives the log, the events and the tactical lines.</summary>
        static (string Log, string[] Events, JsonElement[] Tactical) Child(string mission, params string[] script)
        {
            string home = PlayerRun.NewFolder();
            string game = Path.Combine(home, "game"), output = Path.Combine(home, "out");
            SampleFolder.Write(game);
            var (code, log) = PlayerRun.Run(home, ToTheKeys.Concat(script).ToArray(), "--game-folder", game, "--mw2-child",
                "--mission", mission, "--mech", SampleMission.PlayerMech, "--mek", SampleMission.PlayerMek,
                "--output", output, "--timeout", "120", "--speed", "16", "--pilot-tactical-log", "-batchmode");
            Assert.True(code == 0, log);
            var tactical = File.ReadAllLines(Path.Combine(output, "tactical.jsonl")).Select(l => JsonDocument.Parse(l).RootElement).ToArray();
            return (log, File.ReadAllLines(Path.Combine(output, "events.jsonl")), tactical);
        }

        /// <summary>The values of one position line of events.jsonl by name (x, z, heading, speed).</summary>
        static Dictionary<string, float> Position(string line)
        {
            var detail = JsonDocument.Parse(line).RootElement.GetProperty("detail").GetString();
            var values = new Dictionary<string, float>();
            foreach (var pair in detail.Split(';'))
            {
                var kv = pair.Split('=');
                if (float.TryParse(kv[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) values[kv[0]] = v;
            }
            return values;
        }

        static IEnumerable<Dictionary<string, float>> Positions(string[] events) =>
            events.Where(e => e.Contains("\"kind\":\"position\"")).Select(Position);

        /// <summary>The units of the tactical log's last snapshot (the finish).</summary>
        static JsonElement[] FinalUnits(JsonElement[] tactical) =>
            tactical.Last(t => t.GetProperty("kind").GetString() == "finish").GetProperty("units").EnumerateArray().ToArray();

        static JsonElement Unit(JsonElement[] units, string name) => units.First(u => u.GetProperty("name").GetString().StartsWith(name, StringComparison.Ordinal));

        static int[] Ints(JsonElement unit, string field) => unit.GetProperty(field).EnumerateArray().Select(e => e.GetInt32()).ToArray();

        [Fact]
        public void Throttle_WalksTheMechForwardOntoThePlatformUntilTheWallStopsIt()
        {
            // W raises the throttle; the mech walks once powered up (about 8 s in).
            var (log, events, tactical) = Child(SamplePlay.Walk, "40 down W");
            var positions = Positions(events).ToList();
            Assert.Contains(positions, p => p["z"] > 10f && p["speed"] > 0f);
            // The wall's near face is at z 89: the mech stops a radius short of it, standing on
            // the platform, which the ground rule raises it onto.
            var player = Unit(FinalUnits(tactical), SampleMission.PlayerMech);
            float z = player.GetProperty("z").GetSingle(), y = player.GetProperty("y").GetSingle();
            Assert.InRange(z, SamplePlay.PlatformNear, SamplePlay.PlatformFar);
            Assert.Equal(SamplePlay.PlatformTop, y, 2);
        }

        [Fact]
        public void Turn_HoldingDTurnsTheLegsAndTheHeadingChanges()
        {
            var (log, events, tactical) = Child(SamplePlay.Walk, "40 down D", "100 up D");
            var headings = Positions(events).Select(p => p["heading"]).Distinct().ToList();
            // The mech turns on the spot (creeping forward), so the heading keeps changing.
            Assert.True(headings.Count > 3, string.Join(",", headings));
        }

        [Fact]
        public void Fire_ThePlayersShotsDamageTheFoeLeadersCentreTorsoArmour()
        {
            // DUEL puts the foe leader 40 m ahead; Enter fires the selected weapons.
            var presses = Enumerable.Range(0, 10).Select(i => (480 + i * 45) + " key Return").ToArray();
            var (log, events, tactical) = Child(SamplePlay.Duel, presses);
            var units = FinalUnits(tactical);
            int player = Unit(units, SampleMission.PlayerMech).GetProperty("id").GetInt32();
            int foe = Unit(units, "Foe leader").GetProperty("id").GetInt32();
            var hits = tactical.Where(t => t.GetProperty("kind").GetString() == "damage" && t.GetProperty("unitId").GetInt32() == foe
                && t.GetProperty("detail").GetString().EndsWith("sourceId=" + player, StringComparison.Ordinal)).ToList();
            Assert.NotEmpty(hits);
            // Sections in the log count from 1: 3 is the centre torso (index 2), 20 armour at the start.
            Assert.StartsWith("section=3;amount=5;", hits[0].GetProperty("detail").GetString());
            Assert.True(Ints(Unit(units, "Foe leader"), "front")[2] < 20);
        }

        [Fact]
        public void EnemyLance_FiresBackAndThePlayerTakesDamage()
        {
            var (log, events, tactical) = Child(SamplePlay.Duel);
            Assert.Contains(events, e => e.Contains("\"kind\":\"damage\"") && e.Contains("source=Foe"));
            int[] front = Ints(Unit(FinalUnits(tactical), SampleMission.PlayerMech), "front");
            Assert.True(front.Sum() < 36 + 60 + 80 + 60 + 40 + 40 + 60 + 60, string.Join(",", front));
        }
    }
}
