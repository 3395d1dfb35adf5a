// Stand-in for Unity: the player's frame loop and its command line, used by the Player and by
// tests in-process. Each frame runs, in order: the clocks; the device script's lines for the frame;
// Start; Update; coroutines; LateUpdate; the camera messages; the OnGUI passes; end-of-frame
// coroutines; screen captures; end-of-frame destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        /// <summary>The device script's lines by frame number: verb and the rest of the line.</summary>
        private static readonly Dictionary<int, List<KeyValuePair<string, string>>> s_script = new Dictionary<int, List<KeyValuePair<string, string>>>();
        private static readonly List<string> s_buttonLabels = new List<string>();
        private static int s_maxFrames;
        private static bool s_ended;

        /// <summary>The exit code of the run: the one given to Application.Quit, else 0.</summary>
        internal static int ExitCode
        {
            get { return Application.s_exitCode; }
        }

        /// <summary>
        /// Starts a run: everything is reset, then the switches are read: -batchmode, -logFile PATH,
        /// -screen-width N, -screen-height N, --input FILE (the device script) and --frames N (the run
        /// ends after frame N). Other arguments are left to the game.
        /// </summary>
        internal static void Start(string[] args)
        {
            Reset();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    case "-batchmode":
                        Application.s_batchMode = true;
                        break;
                    case "-logFile":
                        Debug.OpenLogFile(next);
                        i++;
                        break;
                    case "-screen-width":
                        Device.ScreenWidth = int.Parse(next, CultureInfo.InvariantCulture);
                        i++;
                        break;
                    case "-screen-height":
                        Device.ScreenHeight = int.Parse(next, CultureInfo.InvariantCulture);
                        i++;
                        break;
                    case "--input":
                        LoadScript(next);
                        i++;
                        break;
                    case "--frames":
                        s_maxFrames = int.Parse(next, CultureInfo.InvariantCulture);
                        i++;
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the device script: lines "FRAME VERB ARGS"; blank lines and lines starting with #
        /// are skipped.
        /// </summary>
        private static void LoadScript(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.TrimEnd('\r');
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] head = trimmed.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                int frame;
                if (head.Length < 2 || !int.TryParse(head[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out frame))
                {
                    Debug.LogWarning("Device script: cannot read the line \"" + line + "\"");
                    continue;
                }
                // The rest keeps its spaces, except the one that separates it from the verb.
                string rest = "";
                int verbAt = trimmed.IndexOf(head[1], head[0].Length, StringComparison.Ordinal);
                int restAt = verbAt + head[1].Length + 1;
                if (restAt <= trimmed.Length)
                {
                    rest = trimmed.Substring(restAt);
                }
                List<KeyValuePair<string, string>> lines;
                if (!s_script.TryGetValue(frame, out lines))
                {
                    lines = new List<KeyValuePair<string, string>>();
                    s_script[frame] = lines;
                }
                lines.Add(new KeyValuePair<string, string>(head[1], rest));
            }
        }

        /// <summary>Calls the static methods marked [RuntimeInitializeOnLoadMethod] with that load type; their exceptions are logged.</summary>
        internal static void RunInitializeMethods(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (Type t in types)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    RuntimeInitializeOnLoadMethodAttribute attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr == null || attr.loadType != loadType || m.GetParameters().Length != 0 || m.ContainsGenericParameters)
                    {
                        continue;
                    }
                    try
                    {
                        m.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                }
            }
        }

        /// <summary>Runs one frame; false once Application.Quit was called or the --frames count is reached (the run is then over).</summary>
        internal static bool Step()
        {
            if (s_ended)
            {
                return false;
            }
            Time.Advance();
            Device.DrawnTextures.Clear();
            ApplyDeviceScript(Time.frameCount);
            RunStarts();
            RunMessage(m => m.Update);
            ResumeCoroutines(false);
            RunMessage(m => m.LateUpdate);
            RenderCameras();
            RunGui();
            ResumeCoroutines(true);
            WriteCaptures();
            Object.RunPendingDestroys();
            Compact();
            if (Application.s_quitRequested || (s_maxFrames > 0 && Time.frameCount >= s_maxFrames))
            {
                Shutdown();
                return false;
            }
            return true;
        }

        /// <summary>The input of the frame: last frame's presses end, then this frame's script lines act.</summary>
        private static void ApplyDeviceScript(int frame)
        {
            Input.BeginFrame();
            Device.FieldTexts.Clear();
            Device.ButtonLabels.Clear();
            s_buttonLabels.Clear();
            List<KeyValuePair<string, string>> lines;
            if (!s_script.TryGetValue(frame, out lines))
            {
                return;
            }
            foreach (KeyValuePair<string, string> line in lines)
            {
                try
                {
                    ApplyLine(line.Key, line.Value);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Debug.LogWarning("Device script, frame " + frame + ": cannot do \"" + line.Key + " " + line.Value + "\"");
                }
            }
        }

        private static void ApplyLine(string verb, string args)
        {
            string[] words = args.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "key":
                    KeyCode pressed = ParseKey(words[0]);
                    Input.Press(pressed);
                    Input.s_releaseNext.Add(pressed);
                    break;
                case "down":
                    Input.Press(ParseKey(words[0]));
                    break;
                case "up":
                    Input.Release(ParseKey(words[0]));
                    break;
                case "text":
                    Input.Type(args);
                    break;
                case "mouse":
                    Input.s_mouse = new Vector2(ParseFloat(words[0]), ParseFloat(words[1]));
                    break;
                case "click":
                    Input.Click(0, ParseFloat(words[0]), ParseFloat(words[1]));
                    break;
                case "rclick":
                    Input.Click(1, ParseFloat(words[0]), ParseFloat(words[1]));
                    break;
                case "button":
                    s_buttonLabels.Add(args);
                    break;
                case "field":
                    int n = int.Parse(words[0], CultureInfo.InvariantCulture);
                    int textAt = args.IndexOf(words[0], StringComparison.Ordinal) + words[0].Length + 1;
                    Device.FieldTexts[n] = textAt <= args.Length ? args.Substring(textAt) : "";
                    break;
                case "capture":
                    Device.PendingCaptures.Add(args.Trim());
                    break;
                case "quit":
                    Application.Quit(0);
                    break;
                default:
                    throw new ArgumentException(verb);
            }
        }

        private static KeyCode ParseKey(string name)
        {
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        private static float ParseFloat(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Start for each script that has not started, is awoken, enabled and active, in execution
        /// order; scripts added by a Start also start in this frame. An IEnumerator Start runs as a coroutine.
        /// </summary>
        private static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                MonoBehaviour[] pending = Lifecycle.s_pendingStart.OrderBy(b => b._messages.Order).ToArray();
                foreach (MonoBehaviour b in pending)
                {
                    if (b._started || b._destroyed || !b._awoken || !b.isActiveAndEnabled)
                    {
                        continue;
                    }
                    b._started = true;
                    any = true;
                    Func<MonoBehaviour, object> start = b._messages.Start;
                    if (start == null)
                    {
                        continue;
                    }
                    object result = null;
                    try
                    {
                        result = start(b);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                    if (result is IEnumerator routine && !b._destroyed && b._gameObject.activeInHierarchy)
                    {
                        b.StartCoroutine(routine);
                    }
                }
                Lifecycle.s_pendingStart.RemoveAll(b => b._started || b._destroyed);
            }
        }

        /// <summary>Sends a message to every started, enabled script on an active object, in execution order.</summary>
        private static void RunMessage(Func<Lifecycle.Messages, Action<MonoBehaviour>> pick)
        {
            MonoBehaviour[] all = Lifecycle.s_behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                Action<MonoBehaviour> message = pick(b._messages);
                if (message == null || !b._started || b._destroyed || !b._enabled || !b._gameObject.activeInHierarchy)
                {
                    continue;
                }
                Lifecycle.Send(b, message);
            }
        }

        /// <summary>
        /// Resumes the coroutines whose wait is over. Before the end of the frame: those that yielded
        /// null (in an earlier frame), a finished wait or async operation. At the end: those waiting
        /// for the end of the frame.
        /// </summary>
        private static void ResumeCoroutines(bool endOfFrame)
        {
            Coroutine.s_running.RemoveAll(c => c._done);
            Coroutine[] all = Coroutine.s_running.ToArray();
            foreach (Coroutine c in all)
            {
                if (c._done)
                {
                    continue;
                }
                if (endOfFrame ? c.WaitsForEndOfFrame : c.ReadyToResume())
                {
                    c.Advance();
                }
            }
        }

        /// <summary>
        /// For each enabled camera on an active object: Camera.current is set, then Camera.onPreRender,
        /// OnPreRender and OnPostRender on the camera object's scripts, and Camera.onPostRender.
        /// </summary>
        private static void RenderCameras()
        {
            foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (!cam.enabled)
                {
                    continue;
                }
                Camera.current = cam;
                try
                {
                    Invoke(Camera.onPreRender, cam);
                    SendToObject(cam.gameObject, m => m.OnPreRender);
                    SendToObject(cam.gameObject, m => m.OnPostRender);
                    Invoke(Camera.onPostRender, cam);
                }
                finally
                {
                    Camera.current = null;
                }
            }
        }

        private static void Invoke(Camera.CameraCallback callback, Camera cam)
        {
            if (callback == null)
            {
                return;
            }
            try
            {
                callback(cam);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void SendToObject(GameObject go, Func<Lifecycle.Messages, Action<MonoBehaviour>> pick)
        {
            foreach (Component c in go._components.ToArray())
            {
                if (c is MonoBehaviour b && b._awoken && b.isActiveAndEnabled)
                {
                    Lifecycle.Send(b, pick(b._messages));
                }
            }
        }

        /// <summary>
        /// The OnGUI passes of the frame: Layout; one pass per key or click event of the frame; a
        /// MouseUp pass while Device.ButtonLabels holds the labels of the frame's button lines; Repaint.
        /// </summary>
        private static void RunGui()
        {
            MonoBehaviour[] scripts = Lifecycle.s_behaviours.Where(b => b._messages.OnGUI != null).ToArray();
            GuiPass(scripts, Event.Make(EventType.Layout));
            foreach (Event e in Input.s_events.ToArray())
            {
                GuiPass(scripts, e);
            }
            if (s_buttonLabels.Count > 0)
            {
                foreach (string label in s_buttonLabels)
                {
                    Device.ButtonLabels.Add(label);
                }
                Event click = Event.Make(EventType.MouseUp);
                click.clickCount = 1;
                GuiPass(scripts, click);
                Device.ButtonLabels.Clear();
            }
            GuiPass(scripts, Event.Make(EventType.Repaint));
            Event.s_current = null;
        }

        private static void GuiPass(MonoBehaviour[] scripts, Event e)
        {
            Event.s_current = e;
            Device.FieldIndex = 0;
            foreach (MonoBehaviour b in scripts)
            {
                if (!b._started || b._destroyed || !b._enabled || !b._gameObject.activeInHierarchy)
                {
                    continue;
                }
                Lifecycle.Send(b, b._messages.OnGUI);
            }
        }

        /// <summary>Writes the PNG files that capture lines or ScreenCapture asked for in this frame.</summary>
        private static void WriteCaptures()
        {
            string[] paths = Device.PendingCaptures.ToArray();
            Device.PendingCaptures.Clear();
            foreach (string path in paths)
            {
                try
                {
                    ScreenCapture.WriteCapture(path);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void Compact()
        {
            GameObject.Compact();
            Lifecycle.Compact();
        }

        /// <summary>The end of the run: OnApplicationQuit, then every object is destroyed and the PlayerPrefs are saved.</summary>
        private static void Shutdown()
        {
            s_ended = true;
            foreach (MonoBehaviour b in Lifecycle.s_behaviours.ToArray())
            {
                if (!b._destroyed)
                {
                    Lifecycle.Send(b, b._messages.OnApplicationQuit);
                }
            }
            DestroyAll();
            try
            {
                PlayerPrefs.Save();
            }
            catch (IOException e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Destroys every GameObject at once (OnDisable and OnDestroy are sent) and any destroy still pending.</summary>
        private static void DestroyAll()
        {
            foreach (Transform root in Transform.s_roots.ToArray())
            {
                root.gameObject.DestroyNow();
            }
            Object.RunPendingDestroys();
            Compact();
        }

        /// <summary>
        /// Back to a fresh start, for a new run or a test: every object is destroyed, and the clocks,
        /// input, device script, quit request, log handlers and PlayerPrefs cache are cleared.
        /// </summary>
        internal static void Reset()
        {
            DestroyAll();
            Object.s_pendingDestroy.Clear();
            GameObject.s_all.Clear();
            Transform.s_roots.Clear();
            Lifecycle.Clear();
            Coroutine.s_running.Clear();
            Time.Reset();
            Input.Reset();
            Event.s_current = null;
            PlayerPrefs.ClearCache();
            Application.Reset();
            Debug.CloseLogFile();
            Device.ScreenWidth = 640;
            Device.ScreenHeight = 480;
            Device.ButtonLabels.Clear();
            Device.FieldTexts.Clear();
            Device.FieldIndex = 0;
            Device.DrawnTextures.Clear();
            Device.PendingCaptures.Clear();
            s_script.Clear();
            s_buttonLabels.Clear();
            s_maxFrames = 0;
            s_ended = false;
        }
    }
}
