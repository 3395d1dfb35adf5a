using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2.Autopilot;
using MW2.Formats;
using MW2.Shell;
using SampleGame;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>
    /// Mods in play and the test series from a mission. The sample mod's weapon look on the
    /// sample laser when the player fires in DUEL (built in this process as the test child builds
    /// it, with the mod accepted as the mods screen accepts it and the looks started as the
    /// Player starts them): the shot's streak and light, the laser beam, the muzzle flash and the
    /// impact light; a broken look, soft faults in a look, a look named for no weapon and a
    /// prefab whose bundle cannot load. Then Ctrl+Shift+F10 in the mods screen's test range
    /// starts a series whose first child Player flies the range's mission.
    /// </summary>
    [Collection("Engine")]
    public class ModsInPlayTests : MissionFixture
    {
        readonly string _mods;
        readonly List<string> _warnings = new List<string>();

        public ModsInPlayTests()
        {
            _mods = Path.Combine(_folder, "mods");
            SampleFolder.Write(_game);
        }

        public override void Dispose()
        {
            // No mod stays active for the tests after this one. The engine's reset destroys the
            // series runner too, which ends the child Player it still runs.
            Mw2Mods.Apply(ModCatalog.Load(null, null));
            base.Dispose();
        }

        /// <summary>Starts the loop with the device script, the weapon looks as the Player starts
        /// them and the mods folder's mods accepted; builds DUEL as the test child does.</summary>
        Mw2MissionDirector Duel(params string[] script)
        {
            ShellSession.StartLoop(_folder, script);
            Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Warning) _warnings.Add(text); };
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            PlayerLoop.RunInitializeMethods(typeof(Mw2WeaponLooks).Assembly, RuntimeInitializeLoadType.AfterSceneLoad);
            Mw2Mods.Apply(ModCatalog.Load(_mods, null));
            return ShellSession.BuildMission(_game, SamplePlay.Duel);
        }

        /// <summary>Powered up at about frame 600; Return fires the laser and the cannon together.</summary>
        const int Fire = 620;

        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Assert.True(PlayerLoop.Step());
        }

        /// <summary>A look file of the mod "looks" (with its manifest).</summary>
        void Look(string name, string json)
        {
            string dir = Path.Combine(_mods, SampleMods.Looks);
            Directory.CreateDirectory(Path.Combine(dir, "effects", "weapons"));
            File.WriteAllText(Path.Combine(dir, "mod.json"), SampleOptions.ModManifest(SampleMods.Looks, "1"));
            File.WriteAllText(Path.Combine(dir, "effects", "weapons", name + ".json"), json);
        }

        /// <summary>The player's live shot of the weapon.</summary>
        static Mw2Projectile PlayerShot(string weapon) =>
            Mw2Projectile.Active.Single(p => p.Owner != null && p.Owner.IsPlayer && p.Def.Name == weapon);

        static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>The player's laser beam: the one whose first point is on the player's mech.</summary>
        static (Vector3[] Points, MaterialPropertyBlock Block) PlayerLaser(Mw2MissionDirector director)
        {
            foreach (var laser in All<Mw2ModLaser>())
            {
                var flash = laser.GetComponentInChildren<MeshFilter>();
                Vector3[] points = flash.sharedMesh.vertices;
                if (points.Length > 0 && Near(director, points[0]))
                {
                    var block = new MaterialPropertyBlock();
                    flash.GetComponent<MeshRenderer>().GetPropertyBlock(block);
                    return (points, block);
                }
            }
            return (null, null);
        }

        /// <summary>On the player's mech (the foes are 34 m away and more).</summary>
        static bool Near(Mw2MissionDirector director, Vector3 point) => Vector3.Distance(point, director.Player.position) < 15f;

        static void Near(Vector3 expected, Vector3 actual, float within = 0.01f) =>
            Assert.True(Vector3.Distance(expected, actual) <= within, expected + " / " + actual);

        [Fact]
        public void SampleMod_TheLaserLookDrawsItsStreakLightsBeamFlashAndImpactWhenThePlayerFires()
        {
            SampleMods.Write(_mods);
            var director = Duel(Fire + " key Return");
            Run(Fire);
            // The muzzle flash of the look, in place of the original one.
            var flash = All<ParticleSystem>().Single(p => p.name == "mod muzzle flash" && Near(director, p.transform.position));
            Assert.Equal(2f, flash.main.startSize.constant);
            Run(5);

            // The shot: no original bolt, a red streak with a white core hanging 4 m behind its
            // head, and a green light riding on it.
            var shot = PlayerShot(SampleMods.Weapon);
            Assert.Empty(shot.GetComponentsInChildren<MeshFilter>());
            Assert.Null(shot.GetComponent<Mw2PointLight>());
            var lines = shot.GetComponentsInChildren<LineRenderer>();
            Assert.Equal(new[] { "mod beam glow", "mod beam core" }, lines.Select(l => l.name));
            Assert.Equal(new[] { SampleMods.BeamWidth, SampleMods.BeamWidth * SampleMods.BeamCore }, lines.Select(l => l.widthMultiplier));
            Assert.Equal(new[] { Color.red, Color.white }, lines.Select(l => l.startColor));
            Vector3 head = shot.transform.position;
            Near(head, lines[0].GetPosition(1));
            Near(head - shot.transform.forward * SampleMods.BeamLength, lines[0].GetPosition(0));
            var ride = shot.GetComponentInChildren<Mw2ModLight>();
            Assert.Equal((Color.green, SampleMods.ShotLightRange, SampleMods.ShotLightIntensity, 0f), (ride.Color, ride.Range, ride.Intensity, ride.Life));
            // The other gun's shot has no look: its original bolt is drawn.
            Assert.NotEmpty(PlayerShot("SMCANNON").GetComponentsInChildren<MeshFilter>());

            // The laser: a strip from the gun to the shot's head, blue with a core mixed 0.7 of the
            // way to white, its half height the width times the room over two, with two lights.
            var (points, block) = PlayerLaser(director);
            Near(head, points[points.Length - 1]);
            Assert.Equal(new Color(0f, 0f, 1f, 1f), block.GetColor("_OutlineColor"));
            Near(new Vector3(0.7f, 0.7f, 1f), (Vector4)block.GetColor("_Color"), 0.001f);
            Assert.Equal(SampleMods.LaserWidth * 40f * 0.5f, block.GetFloat("_HalfHeight"), 4);
            Assert.Equal(SampleMods.LaserLights, All<Mw2ModLight>().Count(l => l.name == "mod laser light" && Near(director, l.transform.parent.GetComponent<MeshFilter>().sharedMesh.vertices[0])));

            // The shot strikes the foe leader 34 m ahead: the laser stops where it struck, and the
            // impact light burns there for half a second.
            Run(20);
            Assert.True(shot == null);
            (points, block) = PlayerLaser(director);
            Vector3 struck = points[points.Length - 1];
            var impact = All<Mw2ModLight>().Single(l => l.Life > 0f && Vector3.Distance(l.transform.position, struck) < 0.01f);
            Assert.Equal((new Color(1f, 1f, 0f, 1f), SampleMods.ImpactLightRange, SampleMods.ImpactLightSeconds), (impact.Color, impact.Range, impact.Life));
            Run(40);
            Assert.True(impact == null);
            Assert.Null(PlayerLaser(director).Points);
            Assert.Empty(_warnings.Where(w => w.StartsWith("MW2 mods:", StringComparison.Ordinal)));
        }

        [Fact]
        public void BrokenLook_IsReportedOnceAndTheShotsKeepTheOriginalLook()
        {
            Look(SampleMods.Weapon, "[ \"not a look\" ]");
            Duel(Fire + " key Return", (Fire + 100) + " key Return");
            Run(Fire + 102);
            // Two volleys, one report; both shots fly as the game draws them.
            Assert.Single(_warnings, w => w.StartsWith("MW2 mods: looks/effects/weapons/SMLASER.json: ", StringComparison.Ordinal)
                && w.EndsWith("(the original look is used)", StringComparison.Ordinal));
            var shot = PlayerShot(SampleMods.Weapon);
            Assert.NotEmpty(shot.GetComponentsInChildren<MeshFilter>());
            Assert.Null(shot.GetComponent<Mw2ModShot>());
            Assert.Empty(All<Mw2ModLaser>());
        }

        [Fact]
        public void SoftFaults_AreReportedAndReplacedWhileTheRestOfTheLookApplies()
        {
            // An unknown key, a colour that is none, and strands past their limit of 4.
            Look(SampleMods.Weapon, "{ \"laser\": { \"strands\": 9, \"color\": \"green\", \"glitter\": 1, \"width\": 0.4 } }");
            var director = Duel(Fire + " key Return");
            Run(Fire + 2);
            var said = _warnings.Where(w => w.StartsWith("MW2 mods: looks/effects/weapons/SMLASER.json: ", StringComparison.Ordinal)).ToList();
            Assert.Equal(3, said.Count);
            Assert.Contains(said, w => w.Contains("laser.strands"));
            Assert.Contains(said, w => w.Contains("laser.color"));
            Assert.Contains(said, w => w.Contains("glitter"));
            var (points, block) = PlayerLaser(director);
            Assert.NotNull(points);
            Assert.Equal(4f, block.GetFloat("_Strands"));
            Assert.Equal(new Color(0.25f, 0.95f, 0.3f, 1f), block.GetColor("_OutlineColor"));
            Assert.Equal(0.4f * 40f * 0.5f, block.GetFloat("_HalfHeight"), 4);
        }

        [Fact]
        public void LookNames_AFileForNoWeaponIsIgnoredAndTheKindsFileServesTheLaserOnly()
        {
            // "medium-laser" is the kind of the sample laser (type 1); the cannon (type 2) would
            // take "small-laser" or "laser".
            string streak = "{ \"shot\": { \"beam\": { \"length\": 2 } } }";
            Look("NOSUCHGUN", streak);
            Look("medium-laser", streak);
            Duel(Fire + " key Return");
            Run(Fire + 2);
            Assert.NotNull(PlayerShot(SampleMods.Weapon).GetComponent<Mw2ModShot>());
            Assert.Null(PlayerShot("SMCANNON").GetComponent<Mw2ModShot>());
            Assert.Empty(_warnings.Where(w => w.StartsWith("MW2 mods:", StringComparison.Ordinal)));
        }

        [Fact]
        public void PrefabLook_WhoseBundleCannotLoadIsLeftOutOnceAndTheRestOfTheShotLookStays()
        {
            // A file where the bundle should be, which no Unity can load as one.
            string dir = Path.Combine(_mods, SampleMods.Looks, "effects", "weapons");
            Look(SampleMods.Weapon, "{ \"shot\": { \"beam\": { \"length\": 2 }, \"prefab\": { \"bundle\": \"fx\", \"asset\": \"Bolt\" } }," +
                " \"impact\": { \"light\": { \"time\": 0.5 } } }");
            File.WriteAllBytes(Path.Combine(dir, "fx"), new byte[] { 1, 2, 3, 4 });
            Duel(Fire + " key Return", (Fire + 100) + " key Return");
            Run(Fire + 2);
            var shot = PlayerShot(SampleMods.Weapon);
            Assert.NotNull(shot.GetComponent<Mw2ModShot>());
            Assert.Empty(All<Mw2ModPrefab>());
            // With no prefab to hold it, the impact is drawn as soon as the shot strikes the foe.
            Run(17);
            Vector3 last = shot.transform.position;
            Run(1);
            Assert.True(shot == null);
            Assert.Contains(All<Mw2ModLight>(), l => l.Life == 0.5f && Vector3.Distance(l.transform.position, last) < 1f);
            Run(100);
            Assert.Single(_warnings, w => w == "MW2 mods: fx: not an asset bundle this game can read (made by another Unity version, or for another platform?) (the prefab is left out)");
        }

        [Fact]
        public void TestSeries_CtrlShiftF10InTheTestRangeStartsASeriesWhoseFirstChildFliesTheRangesMission()
        {
            // The title, Options > Mods, TEST RANGE (the first mission by name, BET1, with its own
            // player mech), then Ctrl+Shift+F10 in the mission.
            ShellSession.StartLoop(_folder, new[] { "5 key Space", "100 key Space", "300 key Space", "500 key Space",
                "600 mouse 300 5", "602 button Options", "604 button Mods", "900 button TEST RANGE",
                "1000 down LeftControl", "1000 down LeftShift", "1001 key F10", "1002 up LeftShift", "1002 up LeftControl" });
            TableStore.Default = null;
            ShellSession.AddShell(_game);
            Run(1002);
            var director = All<Mw2MissionDirector>().Single();
            Assert.Equal("BET1", director.MissionId);
            Assert.Single(All<MissionTestRunner>());

            // The series folder under the user's folder: its plan (ten attempts of the range's
            // mission with the mech and a copy of its loadout), then the first attempt's record.
            string tests = Path.Combine(Application.persistentDataPath, "MissionTests");
            string series = Path.Combine(Directory.GetDirectories(tests).Single(), "Fair");
            string runs = Path.Combine(series, "runs.jsonl");
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!File.Exists(runs) && DateTime.UtcNow < until) Run(1);
            string plan = File.ReadAllText(Path.Combine(series, "plan.json"));
            Assert.Contains("\"missions\":\"BET1\"", plan);
            Assert.Contains("\"attempts\":10", plan);
            Assert.Contains("\"mech\":\"" + director.PlayerModel + "\"", plan);
            Assert.Equal(director.Player.GetComponent<Mw2MechCombat>().MekBytes,
                File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(series), "player-loadout.mek")));
            string first = File.ReadAllLines(runs).Single();
            Assert.Contains("\"mission\":\"BET1\"", first);
            Assert.Contains("\"attempt\":1,\"seed\":12345", first);
            Assert.Contains("\"result\":\"Victory\"", first);
            Assert.True(File.Exists(Path.Combine(series, "BET1", "attempt-0001-seed-12345", "Player.log")));
            Assert.Contains("\"total\":1", File.ReadAllText(Path.Combine(series, "summary.json")));
        }
    }
}
