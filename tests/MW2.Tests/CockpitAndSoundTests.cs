using System;
using System.IO;
using System.Linq;
using MW2.Formats;
using SampleGame;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>
    /// The sample mission SMPL built in this process as the test child builds it, played by a
    /// device script: the cockpit's radar, map and menu, the pause, lance commands, sounds and
    /// radio through AudioSource, music from a disc image; and a mod's rules at load. The OGG
    /// music route (CD/NN.ogg) has no test: the sample has no OGG encoder.
    /// </summary>
    [Collection("Engine")]
    public class CockpitAndSoundTests : MissionFixture
    {
        public override void Dispose()
        {
            Mw2MusicDisc.Save("");
            base.Dispose();
        }

        /// <summary>Writes the sample folder, starts the loop with the device script and builds
        /// SMPL as the test child does (seed 12345, 60 frames a second of game time).</summary>
        Mw2MissionDirector Build(params string[] script) => Build(SampleMission.Prefix, script);

        Mw2MissionDirector Build(string mission, string[] script)
        {
            SampleFolder.Write(_game);
            ShellSession.StartLoop(_folder, script);
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            return ShellSession.BuildMission(_game, mission);
        }

        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Assert.True(PlayerLoop.Step());
        }

        /// <summary>The playing sources of one mission sound (the effects' own objects are named by id).</summary>
        static AudioSource[] Playing(string name) =>
            UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .Where(a => a.isPlaying && a.clip != null && a.name == name).ToArray();

        [Fact]
        public void Cockpit_MapKeyOpensTheMapWithItsToneAndTheRadarZoomHalvesTheMapRange()
        {
            var director = Build("600 key B", "700 key R");
            var cockpit = director.Player.GetComponent<Mw2Cockpit>();
            Run(599);
            // Powered up, the radar is in its first ground mode, with the reticle shown.
            Assert.Equal(1, cockpit.RadarMode);
            Assert.True(cockpit.ReticleShown);
            Run(5);
            Assert.Equal(4, cockpit.RadarMode);
            Assert.False(cockpit.ReticleShown);
            // The map's tone plays through an AudioSource for its length of game time.
            Assert.Single(Playing("MW2 sound " + SamplePlay.MapSound));
            int range = cockpit.RadarRange;
            Run(30);
            Assert.Empty(Playing("MW2 sound " + SamplePlay.MapSound));
            Run(100);
            Assert.Equal(range / 2, cockpit.RadarRange);
        }

        [Fact]
        public void Cockpit_RadarRangeUpDoublesTheGroundRadarRange()
        {
            var cockpit = Build().Player.GetComponent<Mw2Cockpit>();
            Run(599);
            Assert.Equal(1, cockpit.RadarMode);
            int range = cockpit.RadarRange;
            // Command 71, range up: the sample binds no key to it.
            typeof(Mw2Cockpit).GetMethod("StepRadarRange", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(cockpit, new object[] { 2 });
            Assert.Equal(range * 2, cockpit.RadarRange);
        }

        [Fact]
        public void Pause_StopsMissionTimeUntilTheKeyAgainAndTheMenuKeyOpensTheMenuUntilEscape()
        {
            var director = Build("600 key P", "700 key P", "800 key M", "900 key Escape");
            Run(605);
            Assert.True(Mw2Pause.Paused);
            Assert.Equal(0f, Time.timeScale);
            float stopped = director.MissionTime;
            Run(90);
            Assert.Equal(stopped, director.MissionTime);
            Run(10);
            Assert.False(Mw2Pause.Paused);
            Assert.True(director.MissionTime > stopped);
            // Leaving the pause plays its tone.
            Assert.Single(Playing("MW2 sound " + SamplePlay.ResumeSound));
            Run(100);
            Assert.True(Mw2Pause.MainMenuOpen);
            Assert.True(Mw2Input.WindowOpen);
            Assert.Equal(0f, Time.timeScale);
            Run(100);
            Assert.False(Mw2Pause.MainMenuOpen);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void LanceCommand_FollowKeyPutsBothLancematesOnThePlayerAndTheirReplyPlaysOnTheRadio()
        {
            var director = Build("600 key F");
            Run(599);
            var lance = Mw2MechAI.LanceOf(0);
            Assert.Equal(2, lance.Count);
            Assert.All(lance, ai => Assert.NotEqual(Formats.AiState.Follow, ai.PilotState));
            Run(3);
            Assert.All(lance, ai => Assert.Equal(Formats.AiState.Follow, ai.PilotState));
            Assert.All(lance, ai => Assert.Same(director.Player.transform, ai.Leader));
            // Positions one and two answer together: the first reply plays on the radio's
            // source for its length, then the second.
            var voice = director.GetComponents<AudioSource>().Single(a => a.isPlaying && a.clip.name == "FOLLOWME");
            Run(70);
            Assert.True(voice.isPlaying);
            Run(70);
            Assert.False(voice.isPlaying);
        }

        [Fact]
        public void Music_WithNoOggTheMissionsTrackStreamsFromTheDiscImageSavedInThePreferences()
        {
            string cue = SampleMusic.WriteDisc(Path.Combine(_folder, "disc"));
            var director = Build(SamplePlay.Walk, new string[0]);
            Mw2MusicDisc.Save(cue);
            Run(2);
            var music = director.GetComponents<AudioSource>().Single(a => a.clip != null && a.clip.name == "CD track " + SampleMusic.Track);
            Assert.True(music.isPlaying);
            // Raw 44.1 kHz stereo, one second: the track's length from its INDEX 01 to the end of the image.
            Assert.Equal((2, 44100, SampleMusic.AudioSectors * 588), (music.clip.channels, music.clip.frequency, music.clip.samples));
            // Streamed from the audio track's first frame, not from the data track before it.
            var start = new float[4];
            Assert.True(music.clip.GetData(start, 0));
            Assert.Equal(new[] { SampleMusic.Marker / 32768f, SampleMusic.Marker / 32768f, 0f, 0f }, start);
        }

        [Fact]
        public void ModRules_FixesJsonOfAnActiveModTurnsOnTheInstantShotsFixAtLoad()
        {
            string mods = Path.Combine(_folder, "mods"), mod = Path.Combine(mods, "fixes");
            Directory.CreateDirectory(Path.Combine(mod, "rules"));
            File.WriteAllText(Path.Combine(mod, "mod.json"), SampleOptions.ModManifest("fixes", "1"));
            File.WriteAllText(Path.Combine(mod, "rules", "fixes.json"), "{ \"fixInstantShots\": true }");
            SampleFolder.Write(_game);
            var (code, log) = PlayerRun.Run(Path.Combine(_folder, "home"), null, "--game-folder", _game, "--mods-folder", mods, "--frames", "3", "-batchmode");
            Assert.True(code == 0, log);
            Assert.Contains("MW2 mods: fix instant shots on (", log);
        }
    }
}
