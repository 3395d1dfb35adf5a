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
    /// Instant action on the sample game folder: from the title's Join Battle button the settings
    /// screen, the roster, the random mission, the launch, the flight and the return to the
    /// shell; and the random mission generator's files.
    /// </summary>
    [Collection("Engine")]
    public class InstantActionTests : IDisposable
    {
        readonly ITestOutputHelper _out;
        string _folder, _oldHome;
        Mw2Shell _shell;
        int _frame;
        HashSet<int> _clicks = new HashSet<int>();
        int _launchSeen;

        public InstantActionTests(ITestOutputHelper output)
        {
            _out = output;
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            TableStore.Default = null;
            if (_oldHome != null) Environment.SetEnvironmentVariable("HOME", _oldHome);
            if (_folder != null) Directory.Delete(_folder, true);
        }

        /// <summary>The shell in-process on a new sample folder with the script's lines, run to the given frame.</summary>
        Mw2Shell Start(int frames, params string[] script)
        {
            _folder = PlayerRun.NewFolder();
            string game = Path.Combine(_folder, "game"), home = Path.Combine(_folder, "home");
            SampleGame.SampleFolder.Write(game);
            Directory.CreateDirectory(home);
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            TableStore.Default = null;
            string path = Path.Combine(_folder, "input.txt");
            File.WriteAllLines(path, script);
            _clicks = new HashSet<int>(script.Where(l => l.Split(' ')[1] == "click").Select(l => int.Parse(l.Split(' ')[0])));
            PlayerLoop.Start(new[] { "--input", path });
            PlayerPrefs.SetString("MW2.GameFolder", game);
            _shell = new GameObject("Shell").AddComponent<Mw2Shell>();
            Application.logMessageReceived += (m, st, ty) => _out.WriteLine(_frame + " LOG " + ty + ": " + m + (ty == LogType.Exception ? st : ""));
            RunTo(frames);
            return _shell;
        }

        string Screen => _shell.Handler?.Method.DeclaringType?.Name;

        void RunTo(int frame)
        {
            string last = null;
            while (_frame < frame)
            {
                // The shell's sounds and button presses run on the wall clock.
                if (_clicks.Contains(_frame + 1)) System.Threading.Thread.Sleep(210);
                // The launch window waits two seconds of the wall clock, counted from its first
                // frame, before the mission is built.
                if (UnityEngine.Object.FindAnyObjectByType<Mw2LaunchScreen>() == null) _launchSeen = 0;
                else if (++_launchSeen == 3) System.Threading.Thread.Sleep(2100);
                if (_frame > 1000 && _frame < 1010) _out.WriteLine("dbg " + _frame + " ls " + (UnityEngine.Object.FindAnyObjectByType<Mw2LaunchScreen>() != null) + " en " + _shell.enabled + " t " + Time.realtimeSinceStartup);
                if (!PlayerLoop.Step()) { _out.WriteLine("step false at " + _frame); break; }
                _frame++;
                var dir = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
                string now = Screen + (_shell.DialogOpen ? "+dialog" : "") + (dir != null ? " mission " + dir.MissionResult : "");
                if (now != last) _out.WriteLine(_frame + ": " + now + " msg " + _shell.Career.Msg23C7.ToString("x"));
                last = now;
            }
        }

        [Fact]
        public void Explore()
        {
            Mw2Shell s = Start(1000, "5 key Space", "100 key Space", "300 key Space", "400 click 520 307",
                "500 click 250 450", "600 click 340 70", "650 click 220 110", "700 click 230 145", "800 click 550 450",
                "900 click 500 400",
                "1000 down LeftControl", "1001 down LeftShift", "1002 key F8", "1004 up LeftShift", "1005 up LeftControl");
            _out.WriteLine("log: " + s.Data.RmgLog);
            foreach (var f in s.Data.Files) _out.WriteLine(f.Key + " " + f.Value.Length);
            var t0 = DateTime.Now;
            RunTo(12000);
            _out.WriteLine("secs " + (DateTime.Now - t0).TotalSeconds);
        }
    }
}
