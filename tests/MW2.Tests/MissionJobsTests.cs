using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SampleGame;
using UnityEngine;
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

    /// <summary>
    /// The world of WALK (the sample's SampleWorld area) built in this process as the test child
    /// builds it and run through the frame loop, its detail settings and infrared switched from
    /// the in-mission menus.
    /// </summary>
    [Collection("Engine")]
    public class MissionWorldTests : MissionFixture
    {
        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Assert.True(PlayerLoop.Step());
        }

        static float Global(string name) => Shader.GlobalFloats.TryGetValue(Shader.PropertyToID(name), out float v) ? v : 0f;

        [Fact]
        public void World_TasksTextureWeatherLightPalettesAndDetailRunAndTheMenusSwitchParticlesLightsAndInfrared()
        {
            // M: Combat Variables, Particles and Multiple Lights on, accept, out; I: Systems Status,
            // Light Amplification on, out; then O leaves the cockpit for the chase camera behind it.
            SampleFolder.Write(_game);
            ShellSession.StartLoop(_folder, new[] { "600 key M", "605 key Alpha3", "610 key Alpha2", "615 key Alpha3",
                "620 key Alpha0", "625 key Escape", "630 key I", "635 key Alpha1", "640 key Escape", "700 key O" });
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            Transform root = ShellSession.BuildMission(_game, SamplePlay.Walk).transform;
            Transform Node(int n) => root.Find(SampleWorld.Area).GetChild(n);
            var row = root.GetComponent<Mw2TextureAnimator>().Rows.Single(r => r.Key == SampleWorld.TextureKey);
            var cycler = Node(SampleWorld.Cycler).GetComponent<MeshFilter>().mesh;
            var shown = new HashSet<string>();
            var colours = new HashSet<Color32>();
            for (int f = 0; f < 540; f++)
            {
                Run(1);
                shown.Add(row.Materials[0].mainTexture.name);
                colours.Add(cycler.colors32[0]);
            }

            // Nine seconds: the spinner has turned 90 degrees a second; the orbiter yawed 45 degrees
            // a second on its 10 m circle; the follower is 9/10 along its 10 s leg, 0.3 s behind.
            float t = 540 / 60f;
            Assert.InRange(Mathf.DeltaAngle(SampleWorld.SpinDegrees * t / SampleWorld.SpinSeconds, Node(SampleWorld.Spinner).localRotation.eulerAngles.z), -1f, 1f);
            Transform orbiter = Node(SampleWorld.Orbiter);
            Assert.InRange(Mathf.DeltaAngle(360f * t / SampleWorld.OrbitSeconds, orbiter.localRotation.eulerAngles.y), -1f, 1f);
            var from = SampleWorld.OrbitFrom;
            var centre = new Vector3(from.X, from.Y, from.Z - SampleWorld.OrbitRadiusCm) * 0.01f;
            Assert.InRange(Vector3.Distance(orbiter.localPosition, centre), 9.8f, 10.2f);
            Vector3 follower = Node(SampleWorld.Follower).localPosition;
            Assert.Equal(new Vector2(30f, 0f), new Vector2(follower.x, follower.y));
            Assert.InRange(follower.z, 57f, 58f);
            Assert.True(Node(SampleWorld.Spinner).GetComponent<AudioSource>().isPlaying);
            // The texture's two CELs and the material task's two colours have taken turns.
            Assert.Equal(new[] { "WALKTEXA", "WALKTEXB" }, shown.OrderBy(n => n));
            Assert.Equal(2, colours.Count);
            // The day's palette after the first period fade; particles and lights are off in the
            // sample's settings; from the cockpit the model is short of its far step's start.
            var fade = Mw2PaletteFade.Instance;
            Assert.Equal((0, 63, 63), (fade.Fade.Group, fade.Fade.Display[765], fade.Fade.Display[766]));
            var weather = (Mesh)typeof(Mw2Weather).GetField("_mesh", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(root.GetComponent<Mw2Weather>());
            Assert.Equal(0, weather.vertexCount);
            Assert.Equal(0f, Global("_Mw2PointCount"));
            var lod = Node(SampleWorld.Detailed).GetComponent<Mw2SceneLod>();
            Assert.Equal((false, true), (lod.Renderers[0].forceRenderingOff, lod.Renderers[1].forceRenderingOff));

            // From the menus: the rain falls, the light is pushed where MLIT put it, and the
            // infrared palette group has faded in.
            Run(220);
            Assert.True(weather.vertexCount > 0);
            var l = SampleWorld.Light;
            Assert.Contains(new Vector4(l.X, l.Y, l.Z, l.Radius) * 0.01f,
                Shader.GlobalVectorArrays[Shader.PropertyToID("_Mw2PointPos")].Take((int)Global("_Mw2PointCount")));
            Assert.True(fade.InfraredOn);
            Assert.Equal((12, 0, 63, 1f), (fade.Fade.Group, fade.Fade.Display[765], fade.Fade.Display[766], Global("_Mw2Infrared")));

            // The viewer has backed away behind the mech: the model shows its far step.
            Run(240);
            Assert.Equal((true, false), (lod.Renderers[0].forceRenderingOff, lod.Renderers[1].forceRenderingOff));
        }
    }
}
