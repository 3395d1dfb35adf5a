using System;
using System.Diagnostics;
using System.IO;

namespace MW2.Tests
{
    /// <summary>
    /// Starts the stand-in Player as a player starts it: its own process, its own command line, and
    /// a HOME of the test's own, so persistentDataPath and PlayerPrefs start empty.
    /// </summary>
    internal static class PlayerRun
    {
        /// <summary>A new empty folder under the system temp folder.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mw2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs the Player with the given switches and device script lines; gives its exit code and log.</summary>
        public static (int Code, string Log) Run(string home, string[] script, params string[] args)
        {
            // The Player's own executable, so that the children it starts run the same one.
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Player.exe" : "Player"))
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (string a in args) info.ArgumentList.Add(a);
            if (script != null)
            {
                string input = Path.Combine(home, "input.txt");
                File.WriteAllLines(input, script);
                info.ArgumentList.Add("--input");
                info.ArgumentList.Add(input);
            }
            string log = Path.Combine(home, "player.log");
            info.ArgumentList.Add("-logFile");
            info.ArgumentList.Add(log);
            info.Environment["HOME"] = home;
            info.Environment.Remove("MW2_GAME_FOLDER");
            using (var p = Process.Start(info))
            {
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(120000))
                {
                    p.Kill(true);
                    throw new TimeoutException("the Player did not end: " + string.Join(" ", args));
                }
                return (p.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
            }
        }
    }
}
