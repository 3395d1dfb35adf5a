// Stand-in for Unity: Application, the player's platform services (paths, batch mode, quitting,
// the log event).
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>The kind of a log message.</summary>
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    /// <summary>The platform the game runs on; this player is always LinuxPlayer.</summary>
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
    }

    /// <summary>The running player: where data lives, how it was started, and how it ends.</summary>
    public class Application
    {
        private static string s_persistentDataPath;

        /// <summary>Receives every log message: its text, its stack trace and its kind.</summary>
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every message that Debug logs on the main thread (messages of other threads only reach the console and log file).</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>The thread that runs the frame loop (set when a run starts; -1 before); only its messages reach logMessageReceived.</summary>
        internal static int s_mainThread = -1;

        internal static bool s_batchMode;
        internal static bool s_quitRequested;
        internal static int s_exitCode;

        /// <summary>True when the player was started with -batchmode.</summary>
        public static bool isBatchMode
        {
            get { return s_batchMode; }
        }

        /// <summary>Always false: this is a player, not the editor.</summary>
        public static bool isEditor
        {
            get { return false; }
        }

        /// <summary>Always true in a player.</summary>
        public static bool isPlaying
        {
            get { return true; }
        }

        /// <summary>Whether to keep running without focus; kept only.</summary>
        public static bool runInBackground { get; set; }

        /// <summary>The frame rate asked for; kept only, frames run as fast as they can.</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Always RuntimePlatform.LinuxPlayer.</summary>
        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.LinuxPlayer; }
        }

        /// <summary>The company name of the build settings: the folder under unity3d that persistentDataPath names.</summary>
        public static string companyName
        {
            get { return "MW2"; }
        }

        /// <summary>The "MW2_Data" folder beside the player's executable.</summary>
        public static string dataPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "MW2_Data"); }
        }

        /// <summary>$HOME/.config/unity3d/MW2, made on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    string home = Environment.GetEnvironmentVariable("HOME");
                    if (string.IsNullOrEmpty(home))
                    {
                        home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    }
                    s_persistentDataPath = Path.Combine(home, ".config", "unity3d", "MW2");
                    Directory.CreateDirectory(s_persistentDataPath);
                }
                return s_persistentDataPath;
            }
        }

        /// <summary>Would open a web page or a folder in the desktop's browser; this player has none, so nothing happens.</summary>
        public static void OpenURL(string url)
        {
        }

        /// <summary>Ends the run with exit code 0 once the current frame is over.</summary>
        public static void Quit()
        {
            Quit(0);
        }

        /// <summary>Ends the run with the given exit code once the current frame is over; the first request wins.</summary>
        public static void Quit(int exitCode)
        {
            if (!s_quitRequested)
            {
                s_quitRequested = true;
                s_exitCode = exitCode;
            }
        }

        /// <summary>Hands a message to the logMessageReceived handlers; a handler's exception is not passed on.</summary>
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers == null || (s_mainThread >= 0 && Environment.CurrentManagedThreadId != s_mainThread))
            {
                return;
            }
            foreach (LogCallback handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>Back to the start: no quit asked for, no handlers, the data path looked up again; the calling thread is the main thread.</summary>
        internal static void Reset()
        {
            s_mainThread = Environment.CurrentManagedThreadId;
            s_quitRequested = false;
            s_exitCode = 0;
            s_batchMode = false;
            s_persistentDataPath = null;
            logMessageReceived = null;
            runInBackground = false;
            targetFrameRate = -1;
        }
    }
}
