using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;
using Xunit.Abstractions;

namespace MW2.Tests
{
    /// <summary>
    /// The shell run in-process on a sample game folder of a test's own, driven by a device script
    /// as a player clicks and types: HOME points into the test's folder, so the shell's tables,
    /// saves and settings start empty; frames are stepped one by one and each change of screen is
    /// written to the test's output. Dispose resets the engine and the statics a run leaves set.
    /// </summary>
    internal sealed class ShellSession : IDisposable
    {
        readonly bool _clickGap;
        string _oldHome;
        bool _homeSet;
        HashSet<int> _clicks = new HashSet<int>();
        int _launchSeen;

        /// <summary>A session writing to the test's output; with clickGap the wall clock is let run
        /// 210 ms before each frame that has a click of the script.</summary>
        public ShellSession(ITestOutputHelper output, bool clickGap)
        {
            Output = output;
            _clickGap = clickGap;
            PlayerLoop.Reset();
        }

        /// <summary>The test's output, where each change of screen is written.</summary>
        public ITestOutputHelper Output { get; }

        /// <summary>The test's temp folder (null before NewGame or Start).</summary>
        public string Folder { get; private set; }

        /// <summary>The HOME the shell runs under, in the test's folder.</summary>
        public string Home => Path.Combine(Folder, "home");

        /// <summary>The shell Start added.</summary>
        public Mw2Shell Shell { get; private set; }

        /// <summary>The frames stepped so far.</summary>
        public int Frame { get; private set; }

        /// <summary>True once the frame loop ended (the game quit).</summary>
        public bool Ended { get; private set; }

        /// <summary>The screen procedure now up, by its class name.</summary>
        public string Screen => Shell.Handler?.Method.DeclaringType?.Name;

        /// <summary>The lines of the shell's dialog box, joined by '|'.</summary>
        public string DialogText => string.Join("|", (string[])typeof(Mw2Shell).GetField("_dialogLines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Shell) ?? new string[0]);

        /// <summary>The device script's lines before a new career: the intro flic ended with Space,
        /// then a click on the title's first button (Command a Mercenary Army).</summary>
        public static readonly string[] NewCareer = { "5 key Space", "40 mouse 500 70", "60 click 500 70" };

        /// <summary>Registration from the main menu: the terminal, then an empty pilot name (refused),
        /// a pilot name and a unit name, each accepted with Enter.</summary>
        public static readonly string[] Registration =
        {
            "200 click 260 320", "300 key Return", "320 text Ace", "340 key Return", "360 text Wolves", "380 key Return",
        };

        /// <summary>A new career to the news terminal and its exit to the main menu (about frame 460).</summary>
        public static readonly string[] ToMainMenu = NewCareer.Concat(Registration).Concat(new[] { "450 click 560 450" }).ToArray();

        /// <summary>A menu command as a player picks it: the pointer to the top edge shows the
        /// bar, then the popup's button, then the item's.</summary>
        public static string[] Menu(int frame, string popup, string item) =>
            new[] { frame + " mouse 300 5", (frame + 2) + " button " + popup, (frame + 4) + " button " + item };

        /// <summary>A new sample folder under a new temp folder; gives the game folder.</summary>
        public string NewGame()
        {
            Folder = PlayerRun.NewFolder();
            string game = Path.Combine(Folder, "game");
            SampleGame.SampleFolder.Write(game);
            return game;
        }

        /// <summary>Writes the device script to input.txt in the folder and starts the frame loop on it.</summary>
        public static void StartLoop(string folder, IEnumerable<string> script)
        {
            string path = Path.Combine(folder, "input.txt");
            File.WriteAllLines(path, script);
            PlayerLoop.Start(new[] { "--input", path });
        }

        /// <summary>The shell on the game folder, added as the Player adds it.</summary>
        public static Mw2Shell AddShell(string game)
        {
            PlayerPrefs.SetString("MW2.GameFolder", game);
            return new GameObject("Shell").AddComponent<Mw2Shell>();
        }

        /// <summary>Builds the game folder's mission as the test child does (seed 12345, 60 frames a
        /// second of game time, the player's sample mech with the given MEK); gives its director.</summary>
        public static Mw2MissionDirector BuildMission(string game, string mission, string mek = SampleGame.SampleMission.PlayerMek)
        {
            Time.captureFramerate = 60;
            DifficultyConfig.UserFolder = Application.persistentDataPath;
            Mw2Input.GameFolder = game;
            UnityEngine.Random.InitState(12345);
            GameObject root;
            using (var prj = new PrjArchive(Path.Combine(game, "MW2.PRJ")))
                root = Mw2MissionBuilder.Build(prj, game, mission, SampleGame.SampleMission.PlayerMech, 1, mek);
            return root.GetComponent<Mw2MissionDirector>();
        }

        /// <summary>The shell in-process on a new sample folder with the script's lines, run to the given frame.</summary>
        public Mw2Shell Start(int frames, params string[] script)
        {
            string game = NewGame();
            Directory.CreateDirectory(Home);
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            _homeSet = true;
            Environment.SetEnvironmentVariable("HOME", Home);
            TableStore.Default = null;
            _clicks = new HashSet<int>(script.Where(l => l.Split(' ')[1] == "click").Select(l => int.Parse(l.Split(' ')[0])));
            StartLoop(Folder, script);
            Shell = AddShell(game);
            RunTo(frames);
            return Shell;
        }

        /// <summary>A new career up to the main menu after the news terminal (frame 460), then the lines given.</summary>
        public Mw2Shell Career(int frames, params string[] lines) => Start(frames, ToMainMenu.Concat(lines).ToArray());

        /// <summary>Steps frames until the given one, or until the loop ends.</summary>
        public void RunTo(int frame)
        {
            string last = null;
            while (Frame < frame)
            {
                // The shell counts two clicks under 201 ms of the wall clock apart as a double
                // click; the script's clicks are single ones.
                if (_clickGap && _clicks.Contains(Frame + 1)) Thread.Sleep(210);
                // The launch window's two seconds of the wall clock start when its coroutine first
                // checks them, in the frame after the window opens; a sleep before the window's
                // second frame lets the mission be built in that frame.
                if (UnityEngine.Object.FindAnyObjectByType<Mw2LaunchScreen>() == null) _launchSeen = 0;
                else if (++_launchSeen == 2) Thread.Sleep(2100);
                if (!PlayerLoop.Step())
                {
                    Ended = true;
                    break;
                }
                Frame++;
                var dir = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
                string now = Screen + (Shell.DialogOpen ? "+dialog" : "") + (ControlsScreen.IsOpen ? "+controls" : "")
                    + (ModsScreen.IsOpen ? "+mods" : "") + (Shell.Hook != null ? "+hook" : "") + (Shell.enabled ? "" : "+off")
                    + (dir != null ? " mission " + dir.MissionResult : "");
                if (now != last) Output.WriteLine(Frame + ": " + now + " msg " + Shell.Career.Msg23C7.ToString("x") + " " + DialogText);
                last = now;
            }
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            TableStore.Default = null;
            Mission.LooseBwd = null;
            // The screens' statics outlast the run: a retirement ends the career, Exit to Main marks the save.
            DebriefScreen.CareerEnded = false;
            SaveLoadScreen.BeforeNewCareer = false;
            if (_homeSet) Environment.SetEnvironmentVariable("HOME", _oldHome);
            if (Folder != null) Directory.Delete(Folder, true);
        }
    }
}
