using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MW2.Tests
{
    /// <summary>
    /// Instant action on the sample game folder: from the title's Join Battle button the mission
    /// settings, the roster, the random mission, the launch, the flight and the return to the
    /// roster; and the random mission generator's files as the mission reader takes them.
    /// </summary>
    [Collection("Engine")]
    public class InstantActionTests : IDisposable
    {
        readonly ShellSession _run;

        public InstantActionTests(ITestOutputHelper output)
        {
            _run = new ShellSession(output, false);
        }

        public void Dispose()
        {
            _run.Dispose();
        }

        [Fact]
        public void InstantAction_SettingsThenARandomMissionIsLaunchedFlownAndLeftBackAtTheRoster()
        {
            // Join Battle; MISSION SETTINGS: hard, destroy, the next planet, EXIT; then LAUNCH.
            Mw2Shell s = _run.Start(850, "5 key Space", "100 key Space", "300 key Space", "400 click 520 307",
                "500 click 250 450", "600 click 340 70", "650 click 220 110", "700 click 230 145", "800 click 550 450",
                "900 click 500 400");
            Assert.Equal("InstantActionScreen", _run.Screen);
            RandomMissionParams p = InstantAction.Params;
            Assert.Equal(("Sample Minor", 1, 3), (p.Planet, p.Type, p.Difficulty));
            _run.Output.WriteLine(s.Data.RmgLog);
            Assert.Contains("(Sample Minor)", s.Data.RmgLog);
            foreach (string file in new[] { "ran0scn1.bwd", "randwld1.bwd", "userstar.bwd", "en01star.bwd", "rnd0cam1.bwd" })
                Assert.True(s.Data.Files.ContainsKey(file), file);
            Assert.False(s.Data.Files.ContainsKey("ran0wld1.bwd"));
            // Point 0 flies the sample mech; point 3's random mech is the generator's first enemy.
            Assert.Equal((1, 1), (InstantAction.InUse(0), InstantAction.InUse(1)));
            Assert.Equal(p.Str(40, 3), InstantAction.SlotMek(1, 0).Substring(0, 3));

            _run.RunTo(1000);
            var director = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
            Assert.NotNull(director);
            Assert.False(s.enabled);
            Assert.NotNull(director.Player);
            Assert.Contains(Mw2MechCombat.All, m => m != null && !m.IsPlayer && m.Team == 1);

            // The player team's time limit ends the mission; the shell is back at the roster.
            _run.RunTo(5000);
            Assert.Equal("InstantActionScreen", _run.Screen);
            Assert.True(s.enabled);
            Assert.Equal(0xC029u, s.Career.Msg23C7);
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>());
            // Leaving for the launch saved the settings.
            byte[] cfg = File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "mw2rmg.cfg"));
            Assert.Equal("Sample Minor", Encoding.ASCII.GetString(cfg, 14, 12));

            // The Player started again on the same HOME: Join Battle and LAUNCH at once build the
            // mission of the saved settings, which the launch saves again.
            string[] again = new[] { "5 key Space", "100 key Space", "300 key Space", "400 click 520 307", "700 click 500 400" }
                .Concat(Enumerable.Range(701, 100).Select(f => f + " capture " + Path.Combine(_run.Folder, "c.png"))).Append("1100 quit").ToArray();
            var (code, log) = PlayerRun.Run(_run.Home, again, "--game-folder", Path.Combine(_run.Folder, "game"));
            Assert.Equal(0, code);
            Assert.Contains("MW2: mission RAN0: ", log);
            cfg = File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "mw2rmg.cfg"));
            Assert.Equal(("Sample Minor", 1, 3), (Encoding.ASCII.GetString(cfg, 14, 12), (int)cfg[30], (int)cfg[225]));
        }

        /// <summary>The generator on the sample's tables and maps with a fixed seed.</summary>
        static (int Result, RandomMissionGenerator Rmg) Generate(ShellData data, RandomMissionParams p)
        {
            data.Random.Srand(7);
            var rmg = new RandomMissionGenerator(data.Tables, data.Random.Rand, data.ReadRmg);
            return (rmg.Generate(p), rmg);
        }

        static RandomMissionParams Params(string planet)
        {
            var p = new RandomMissionParams { Number = 0, Date = 3050, Type = 1, Difficulty = 2, SuccessPay = 250000 };
            p.Planet = planet;
            return p;
        }

        [Fact]
        public void RandomMission_FilesPlaceEachRoomInItsBlockAndTheMissionReaderFindsObjectivesNavsAndStars()
        {
            string game = _run.NewGame();
            var prj = new PrjArchive(Path.Combine(game, "MW2.PRJ"));
            var data = new ShellData(prj, new ShellTables(Path.Combine(game, "MW2SHELL.DLL")), game);

            // A world not among the fifteen is a bad parameter, and nothing is written.
            var (bad, badRmg) = Generate(data, Params("Nowhere"));
            Assert.Equal(2, bad);
            Assert.Empty(badRmg.Files);
            Assert.Equal("RMG: bad parameter", RandomMissionGenerator.ErrorText(bad, data.Tables));

            var p = Params("Sample Prime");
            var (result, rmg) = Generate(data, p);
            _run.Output.WriteLine(rmg.Log.ToString());
            Assert.Equal(0, result);
            // Every file is a BWD whose header gives its length and a largest chunk no smaller
            // than any chunk in it.
            foreach (var (name, bytes) in rmg.Files.Select(f => (f.Key, f.Value)))
            {
                if (name.StartsWith("mis", StringComparison.Ordinal) || name.StartsWith("ran0scn1", StringComparison.Ordinal)) continue;
                Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 4));
                foreach (var (kind, o, length) in BwdChunks.Enumerate(bytes))
                    Assert.True(length + 8 <= BitConverter.ToInt32(bytes, 8), name + " " + kind);
            }

            // The mission reader takes the generated files as the launch hands them over.
            foreach (var f in rmg.Files) data.Files[f.Key] = f.Value;
            Career.RenameWorld("RAN0", data);
            byte[] userstar = UserStar.File(new List<byte[]>
            {
                UserStar.RosterGps("SMA00std", "SAMPLE PILOT", "", 0, 0, 0, data.Tables, prj),
            });
            Mission.LooseBwd = name => name.Equals("userstar", StringComparison.OrdinalIgnoreCase) ? userstar : data.ReadLoose(name);
            Mission mission = Mission.Load(prj, "RAN0");
            Assert.Empty(mission.Missing);
            Assert.NotNull(mission.PaletteIds);

            // One objective area, nav and star per objective of the template; the objective's
            // nav and its structure sit in the same room, inside the bounds and off the origin.
            int objectives = mission.Teams.Count - 1;
            Assert.InRange(objectives, 1, 2);
            Assert.Equal(objectives, mission.NavPoints.Count(n => n.File.StartsWith("rannav", StringComparison.Ordinal)));
            Assert.Equal(objectives, mission.Destructibles.Count);
            var rooms = new List<Vector3>();
            for (int j = 1; j <= objectives; j++)
            {
                mission.TryGetNav("rannav" + j, out NavPoint nav);
                var area = mission.Areas.Single(a => a.File == mission.Teams[0].Orders[j].Target);
                Vector3 structure = area.Nodes[0].Position;
                Assert.Equal(nav.Position.x, structure.x, 2);
                Assert.Equal(nav.Position.z, structure.z, 2);
                Assert.InRange(Math.Abs(nav.Position.x), 0f, 1250f);
                Assert.InRange(Math.Abs(nav.Position.z), 0f, 1250f);
                Assert.Contains(mission.Destructibles, d => d.File == area.File);
            }
            // No two rooms share a spot: every area's first node stands at its own place.
            var spots = mission.Areas.Where(a => a.Nodes.Count > 0).Select(a => (Mathf.Round(a.Nodes[0].Position.x), Mathf.Round(a.Nodes[0].Position.z))).ToList();
            Assert.Equal(SampleGame.SampleInstantAction.TemplateRooms - SampleGame.SampleInstantAction.TemplateBuildings + 1, spots.Count);
            Assert.Equal(spots.Count, spots.Distinct().Count());

            // Each star is its own team with one leader; the first star's mechs are written back
            // into the parameters for the roster's random point.
            var enemies = mission.Spawns.Where(sp => !sp.Player).ToList();
            Assert.Equal(Enumerable.Range(1, objectives), enemies.Select(e => e.Team).Distinct().OrderBy(t => t));
            foreach (var star in enemies.GroupBy(e => e.Team)) Assert.Single(star, e => e.Leader);
            var first = enemies.Where(e => e.Team == 1).ToList();
            for (int i = 0; i < first.Count; i++) Assert.Equal(first[i].Loadout, p.Str(40 + i * 16, 8));
            Assert.Single(mission.Spawns, sp => sp.Player);

            // The contract names the generated scene and the employer's code.
            byte[] contract = data.Files["rnd0cam1.bwd"];
            Assert.Equal("CPGN", Encoding.ASCII.GetString(contract, 52, 4));
            Assert.Equal("ran0scn1.bwd", Encoding.ASCII.GetString(contract, 52 + 20, 12));

            // A map the generator cannot open is an open error.
            File.Delete(Path.Combine(game, "RMG", "mis" + mission.Teams[0].Orders[1].Target[3] + "scn" + objectives + ".bwd"));
            Assert.Equal(3, Generate(data, Params("Sample Prime")).Result);
        }
    }
}
