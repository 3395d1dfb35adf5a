// Stand-in for the Unity Player: the host's part and no more. It takes the command line (which
// Environment.GetCommandLineArgs() shows to the game, as in Unity), calls the
// [RuntimeInitializeOnLoadMethod(BeforeSceneLoad)] methods, builds the scene that a Unity build
// would load (a camera tagged MainCamera and a GameObject carrying MW2.Shell.Mw2Shell), calls the
// AfterSceneLoad methods, then runs frames until Application.Quit or --frames, and exits with the
// run's exit code.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Player
{
    internal static class Program
    {
        /// <summary>Runs the game's scripts frame by frame; the exit code is Application.Quit's, or 0 when --frames ran out.</summary>
        private static int Main(string[] args)
        {
            PlayerLoop.Start(args);
            Assembly game = LoadGame();
            if (game != null)
            {
                PlayerLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            }

            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.AddComponent<Camera>();
            Type shell = game != null ? game.GetType("MW2.Shell.Mw2Shell") : null;
            if (shell != null)
            {
                new GameObject("Mw2Shell").AddComponent(shell);
            }

            if (game != null)
            {
                PlayerLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.AfterSceneLoad);
            }
            while (PlayerLoop.Step())
            {
            }
            return PlayerLoop.ExitCode;
        }

        /// <summary>The game's scripts (assembly MW2), or null when they are not there.</summary>
        private static Assembly LoadGame()
        {
            try
            {
                return Assembly.Load("MW2");
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }
    }
}
