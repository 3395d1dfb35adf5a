using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2.Formats;
using SampleGame;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MW2.Tests
{
    /// <summary>
    /// The sample mission SMPL built in this process as the test child builds it, played by a
    /// device script: the cockpit's radar, map and menu, the pause, lance commands, sounds and
    /// radio through AudioSource, music from a disc image, and mods in play.
    /// </summary>
    [Collection("Engine")]
    public class CockpitAndSoundTests : IDisposable
    {
        readonly ITestOutputHelper _out;
        readonly string _folder, _game, _oldHome;

        public CockpitAndSoundTests(ITestOutputHelper output)
        {
            _out = output;
            PlayerLoop.Reset();
            _folder = PlayerRun.NewFolder();
            _game = Path.Combine(_folder, "game");
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            Directory.CreateDirectory(Path.Combine(_folder, "home"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(_folder, "home"));
            TableStore.Default = new TableStore(Path.Combine(_folder, "tables"));
        }

        public void Dispose()
        {
            Mw2Pause.ResetForMissionExit();
            PlayerLoop.Reset();
            TableStore.Default = null;
            Mw2Input.GameFolder = null;
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Directory.Delete(_folder, true);
        }

        /// <summary>Writes the sample folder, starts the loop with the device script and builds
        /// SMPL as the test child does (seed 12345, 60 frames a second of game time).</summary>
        Mw2MissionDirector Build(params string[] script)
        {
            SampleFolder.Write(_game);
            string input = Path.Combine(_folder, "input.txt");
            File.WriteAllLines(input, script);
            PlayerLoop.Start(new[] { "--input", input });
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            Time.captureFramerate = 60;
            DifficultyConfig.UserFolder = Application.persistentDataPath;
            Mw2Input.GameFolder = _game;
            UnityEngine.Random.InitState(12345);
            GameObject root;
            using (var prj = new PrjArchive(Path.Combine(_game, "MW2.PRJ")))
                root = Mw2MissionBuilder.Build(prj, _game, SampleMission.Prefix, SampleMission.PlayerMech, 1, SampleMission.PlayerMek);
            return root.GetComponent<Mw2MissionDirector>();
        }

        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Assert.True(PlayerLoop.Step());
        }

        [Fact]
        public void Explore()
        {
            var director = Build("600 key B", "700 key R", "800 key P", "900 key P", "1000 key M", "1100 key Escape", "1200 key F");
            var cockpit = director.Player.GetComponent<Mw2Cockpit>();
            _out.WriteLine("cockpit " + (cockpit != null));
            for (int f = 0; f < 1300; f += 50)
            {
                Run(50);
                var sources = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
                _out.WriteLine(f + " t=" + director.MissionTime + " radar=" + cockpit.RadarMode + " range=" + cockpit.RadarRange + " paused=" + Mw2Pause.Paused + " menu=" + Mw2Pause.MainMenuOpen
                    + " ts=" + Time.timeScale + " lance=" + string.Join(",", Mw2MechAI.LanceOf(0).Select(a => a.PilotState))
                    + " playing=" + string.Join(",", sources.Where(s => s.isPlaying).Select(s => s.name + ":" + (s.clip != null ? s.clip.name : "null"))));
            }
        }
    }
}
