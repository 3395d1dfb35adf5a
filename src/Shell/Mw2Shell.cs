using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    // The Unity host for the ported WND shell: the renderer, keyboard, mouse
    // and clock the C screen procedures drive.
    //
    // In MW2 the shell is delivered as WM_USER+10/+11 window messages and the
    // handler of the moment runs until it starts something that waits (a flic,
    // a modal dialog). Here the messages are queued and pumped from Update:
    // one queued message runs its screen synchronously and every anim after
    // it until the anim asks for an Update() (ShellAnim.Step), then the loop
    // returns to the queue — which is what the original's GetMessage/Dispatch
    // does between its Update() calls. A pass beginning with Mw2Ev.Tick stands for
    // the idle key/mouse poll the game does while PeekMessage reports nothing
    // pending.
    public sealed partial class Mw2Shell : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake only when neither bootstrap takes the scene. OnDestroy clears it only while
        /// it still points at this component.
        /// </summary>
        public static Mw2Shell Instance;

        public string GameFolder = Mw2GameFolder.Default;

        public ShellDatabase Db, Fix;
        public ShellSurface Surface;
        public ShellAnimList Anims;
        public PrjArchive Prj;
        // Screen fonts (MW2SHELL.DLL ordinals 5..11).
        public ShellFont Font5, Font6, Font7, Font9, Font10, Font11;

        /// <summary>
        /// Virtual-key codes pressed, oldest first. PollInput caps the queue at 64 by dropping the
        /// oldest, and ReadKey takes from the front.
        /// </summary>
        private readonly Queue<int> _keyRing = new Queue<int>();
        private readonly Queue<(uint msg, uint wParam)> _posted =
            new Queue<(uint, uint)>();
        /// <summary>
        /// Now reads this clock, so every time the shell compares is in milliseconds since the
        /// component was created.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private ShellSound _blockingSound;
        private readonly List<ShellSound> _pendingRelease = new List<ShellSound>();

        public ShellData Data;
        public Career Career = Career.Initial();
        public ShellMenu Menu = new ShellMenu();
        public int TickCounter;
        public int MouseX, MouseY;
        public bool MouseLeft, MouseClicked, MouseDouble;
        // Right-button state (SetMysteryButtons' DAT_0040fa74, ShellCore.c:25748);
        // a click fires once per press, like MouseClicked below.
        public bool MouseRightClicked;
        private bool _mouseRight;
        private long _lastClickTime;
        public int LastVk;
        public System.Action<uint> Handler; // C screen procedure taking the message
        /// <summary>
        /// The parked handler, the anim it waits on and the message it is given back with. Dispatch
        /// clears all three together.
        /// </summary>
        private System.Action<uint> _heldHandler; // Handler parked until the clip ends
        private ShellAnim _heldAnim;
        private uint _heldMessage;
        /// <summary>
        /// Counts Update passes. Only a pass that finds it at 2 looks up hot keys. The sequence is
        /// idle, idle, hot key, then idle and hot key alternating.
        /// </summary>
        private int _passCounter;

        public bool LowRes;
        private ShellFlic _flic;
        private bool _launching;
        private Mw2LaunchScreen _launchScreen;
        private Texture2D _screen;
        private Color32[] _pixels;
        private DiscCopy _install;
        private bool _saveAfterCopy;
        private string _folderError;
        private string _musicField = "";
        private static bool _outsideTablesLogged;
        public System.Action<int> Hook;
        public byte[] MissionReportFile;
        public byte[] CombatCareerFile;
        public byte[] SalvageFile;
        public bool SalvageOpened;
        private string[] _dialogLines;
        private bool _dialogYesNo;
        private System.Action<int> _dialogDone;
        private bool _menuShown;
        /// <summary>
        /// Index into Menu.Popups of the open drop-down, or -1 when none is open.
        /// </summary>
        private int _menuOpen = -1;
        internal const string NoFolderYet = "No game folder chosen yet.";

        public long Now => _clock.Ms;

        // F1..F12 and the screen each one opens.
        private static readonly (int vk, uint sel)[] HotKeys =
        {
            (112, 49190), (113, 49188), (114, 49186), (115, 49183),
            (116, 49184), (117, 49192), (118, 49182), (119, 49181),
            (120, 49199), (121, 49200), (122, 49189), (123, 49170),
        };

        // Virtual-key codes GetAsyncKeyState is queried with, mapped from Unity.
        private static readonly (KeyCode key, int vk)[] VkMap = BuildVkMap();

        public int Rand() => Data.Random.Rand();
        public void Srand(uint seed) => Data.Random.Srand(seed);

        // DAT_00402580 "Controls bmp display on movies": 1 plays the shell's
        // flics; 0 skips all of them but mintro and mend.
        public static int MoviesOn = 1;

        private void Awake()
        {
            // When a test runner or the network shell takes over, this component switches itself
            // off and never claims Instance.
            if ((MW2.Autopilot.MissionTestRunner.Bootstrap()) || (Mw2NetShell.Bootstrap()))
            {
                enabled = false;
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // The saved folder overrides the default, and --game-folder overrides both.
            GameFolder = PlayerPrefs.GetString("MW2.GameFolder", GameFolder);
            var args = System.Environment.GetCommandLineArgs();
            var gf = System.Array.IndexOf(args, "--game-folder");
            if (gf >= 0)
            {
                // A missing value, or a following switch where the value should be, fails here
                // without opening anything.
                if (gf + 1 >= args.Length || args[gf + 1].StartsWith("--", System.StringComparison.Ordinal))
                {
                    FolderFailure("Missing value after --game-folder");
                    return;
                }
                GameFolder = args[gf + 1];
            }
            // The music disc drive.
            _musicField = PlayerPrefs.GetString("MW2.MusicDisc", "");
            if (DiscCopy.IsDisc(GameFolder))
            {
                // A disc gets copied to a normal folder and played from there.
                // A folder that is already installed is used as it is.
                if (DiscCopy.IsInstalled(Mw2DiscInstall.DefaultTarget))
                {
                    GameFolder = Mw2DiscInstall.DefaultTarget;
                }
                else
                {
                    _folderError = "Copying the game from the disc...";
                    // In batch mode the copy runs to its end here. Otherwise OnGUI calls
                    // FinishDiscCopy once the installer reports Finished.
                    StartDiscCopy(GameFolder, Application.isBatchMode, false);
                    return;
                }
            }
            OpenGameFolder();
        }

        // Copies the disc now or starts it on the installer's thread, so the
        // setup window keeps moving.
        private void StartDiscCopy(string disc, bool wait, bool save)
        {
            _saveAfterCopy = save;
            _install = new DiscCopy(disc, Mw2DiscInstall.DefaultTarget);
            if (!wait) { _install.Start(); return; }
            _install.RunNow();
            FinishDiscCopy();
        }

        private void FinishDiscCopy()
        {
            // _install is cleared first, so OnGUI cannot finish the same copy twice, even on the
            // failure path.
            var copy = _install;
            _install = null;
            if (copy.Error != null) { FolderFailure("Copying from the disc failed: " + copy.Error); return; }
            GameFolder = copy.Target;
            Debug.Log("MW2: game copied from the disc to " + GameFolder);
            OpenGameFolder();
            // _folderError is null only when OpenGameFolder got through, so a folder that failed
            // to open is never saved.
            if (_folderError == null && _saveAfterCopy)
            {
                PlayerPrefs.SetString("MW2.GameFolder", GameFolder);
                PlayerPrefs.Save();
            }
        }

        private void OpenGameFolder()
        {
            try
            {
                // Every check throws, so each failure ends up in one catch that shows the setup
                // screen with the message.
                if (string.IsNullOrWhiteSpace(GameFolder))
                    throw new System.IO.DirectoryNotFoundException(NoFolderYet);
                GameFolder = System.IO.Path.GetFullPath(GameFolder);
                var required = new System.Collections.Generic.List<string>
                {
                    "MW2.PRJ", "DATABASE.MW2", "SHELLFIX.MW2",
                };
                // The DLLs are required only when the table store lacks their tables.
                if (!Formats.TableStore.Default.HasAll(ShellTables.TableNames))
                    required.Add("MW2SHELL.DLL");
                if (!Formats.TableStore.Default.HasAll(Formats.TableStore.MercswTables))
                    required.Add("mercsw.dll");
                foreach (var name in required)
                    if (!System.IO.File.Exists(System.IO.Path.Combine(GameFolder, name)))
                        throw new System.IO.FileNotFoundException("Game folder is missing " + name);
                // The flag is static, so the warning handler is attached once per run even when
                // the folder is opened again from setup.
                if (!_outsideTablesLogged)
                {
                    _outsideTablesLogged = true;
                    ShellTables.OutsideTables += m => Debug.LogWarning("MW2: " + m);
                }
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(GameFolder, "SMK")))
                    throw new System.IO.DirectoryNotFoundException("Game folder is missing SMK");
                InitializeShell();
                _folderError = null;
                Debug.Log("MW2 shell ready; game folder: " + GameFolder);
            }
            catch (System.Exception e)
            {
                Prj?.Dispose();
                Prj = null;
                // Update returns at once while Surface is null, so clearing it keeps the shell
                // from running on a half-built load.
                Surface = null;
                FolderFailure(e.Message);
            }
        }

        /// <summary>
        /// Batch mode has no setup screen to answer, so it quits with exit code 2. Otherwise the
        /// message stays in _folderError for FolderScreen.
        /// </summary>
        private void FolderFailure(string message)
        {
            _folderError = message;
            if (Application.isBatchMode)
            {
                Debug.LogError("MW2 game folder: " + message);
                Application.Quit(2);
                return;
            }
            Debug.LogWarning("MW2 game folder: " + message);
        }

        private void InitializeShell()
        {
            string GameFile(string f) => System.IO.Path.Combine(GameFolder, f);
            Db = new ShellDatabase(GameFile("DATABASE.MW2"));
            Fix = new ShellDatabase(GameFile("SHELLFIX.MW2"));
            Surface = new ShellSurface();
            Anims = new ShellAnimList(Surface, GameFile("SMK"), gameObject);
            // Prj must be open before ShellData is built from it, and Data must exist before the
            // menu is built from its tables.
            Prj = new PrjArchive(GameFile("MW2.PRJ"));
            Data = new ShellData(Prj, ShellTables.FromStore(GameFolder, null), GameFolder);
            Menu = ShellMenu.From(Data.Tables.Defaults.Menu);
            // the menus carry a Mods item after 40011
            Menu.InsertAfter(40011, 40960, "&Mods");
            Mw2Mods.Reload();
            DifficultyConfig.UserFolder = SoundConfig.UserFolder = Application.persistentDataPath;
            InstantAction.UserFolder = Application.persistentDataPath;
            CombatVariablesScreen.Load(this);
            InstantAction.Difficulty = CombatVariablesScreen.Difficulty;
            Menu.EnableMain(Career);
            Font5 = new ShellFont(Db.Raw(5), "shell5");
            Font6 = new ShellFont(Db.Raw(6), "shell6");
            Font7 = new ShellFont(Db.Raw(7), "shell7");
            Font9 = new ShellFont(Db.Raw(9), "shell9");
            Font10 = new ShellFont(Db.Raw(10), "shell10");
            Font11 = new ShellFont(Db.Raw(11), "shell11");
            // Point filtering keeps the palette pixels square when the 640x480 screen is scaled
            // up.
            _screen = new Texture2D(640, 480, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            _pixels = new Color32[640 * 480];
            var cam = Camera.main;
            if (cam == null)
            {
                cam = new GameObject("Shell camera").AddComponent<Camera>();
                cam.tag = "MainCamera";
            }
            // The camera only clears to black behind the IMGUI drawing. A scene without a main
            // camera gets one made here.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;
            // The shell announces itself with the intro flic.
            PlayFlic("mintro", 0xC02B, 0xC02B);
        }

        private void OnDestroy()
        {
            Prj?.Dispose();
            if (Instance == this) Instance = null;
        }

        // Queues a screen message for the next Update.
        public void Post(uint msg, uint wParam) => _posted.Enqueue((msg, wParam));

        // DAT_00402d84 variants (ShellCore.c:24812-24985) as structured calls
        // in place of installed callbacks.
        public void Register(System.Action<uint> handler) => Handler = handler;
        public void Unregister() => Handler = null;
        public void HoldUntilEnd(ShellAnim anim, uint msg)
        {
            // The anim stays paused on its final frame: its autodelete flag (8)
            // is cleared and the handler is parked until the anim has ended.
            if (anim.Has(0x40000000u)) return;
            anim.Flags &= ~8u;
            _heldHandler = Handler;
            _heldAnim = anim;
            Handler = null;
            _heldMessage = msg;
        }
        /// <summary>
        /// While this sound plays, Update stops after polling input, so no message or screen pass
        /// runs until it ends.
        /// </summary>
        public void BlockUntilEnd(ShellSound s) { s.Play(); _blockingSound = s; }
        // Releases asked for while a blocking sound plays wait until it is done.
        public bool DeferRelease(ShellSound s)
        {
            if (_blockingSound == null) return false;
            _pendingRelease.Add(s);
            return true;
        }

        /// <summary>
        /// At most one posted message runs per frame, so two Posts take two frames. A dialog or the
        /// launch window stops the whole pass.
        /// </summary>
        private void Update()
        {
            if (Surface == null) return; // folder error shown, shell not loaded
            // the mission launch window (ShellLaunchFrame, 00402d90) is its own
            // screen; the shell's timer clock does not pump while it is up
            if (_launching) return;
            // A dialog takes the frame: no input poll, no queued message, no dispatch.
            if (_dialogLines != null)
            {
                UpdateDialog();
                return;
            }
            PollInput();
            uint ev;
            if (_blockingSound != null)
            {
                if (_blockingSound.Playing) return;
                _blockingSound = null;
                // The releases held back by DeferRelease happen only here, once the blocking sound
                // has stopped.
                foreach (var s in _pendingRelease) s.ReleaseNow();
                _pendingRelease.Clear();
            }
            if (_posted.Count > 0)
            {
                var (msg, wParam) = _posted.Dequeue();
                WindowProc(msg, wParam);
            }
            Anims.Now = Now;
            Anims.MouseX = MouseX;
            Anims.MouseY = MouseY;
            if (_passCounter < 2)
            {
                ev = Mw2Ev.Tick; // idle poll pass before the hot-key lookups start
            }
            else
            {
                _passCounter = 0;
                ev = HotKey();
            }
            _passCounter++;
            // LastVk is cleared after HotKey has looked at it. Screens see keys only through
            // ReadKey.
            LastVk = 0;
            Dispatch(ev);
            Present();
            Menu.Update(Career, Career.UnitMechs.Count);
        }

        public void CloseHook() => Hook?.Invoke(0);

        // A hook takes the pass first; otherwise the screen procedure gets the
        // message, and a parked handler comes back once its anim has ended.
        private void Dispatch(uint ev)
        {
            // A hook takes every pass, so no screen procedure or parked handler runs until the
            // hook is removed.
            if (Hook != null) { Hook(1); return; }
            if (Handler != null)
            {
                Handler(ev);
                // The handler may have stopped the flic and nulled _flic during its call; the null
                // check covers that.
                _flic?.Step(this);
                return;
            }
            if (_heldHandler != null)
            {
                // While the anim still runs, it is stepped and the parked message waits.
                if (_heldAnim != null && _heldAnim.Running) { Anims.Step(); return; }
                var held = _heldHandler;
                // Handler is restored before the call, so the handler can register something else
                // or park itself again.
                Handler = held;
                _heldHandler = null;
                _heldAnim = null;
                held(_heldMessage);
            }
        }

        // A function key pressed this pass opens its screen where the career
        // allows it; otherwise the pass is an idle poll.
        private uint HotKey()
        {
            const uint Idle = Mw2Ev.Tick;
            uint current = Career.Msg23C7;
            if (current == 0xC02D || current == 0xC00A || current == 0xC02B || current == 0xC039) return Idle;
            uint sel = Idle;
            foreach (var (vk, target) in HotKeys)
            {
                if (LastVk != vk) continue;
                if (target == current) return Idle;
                sel = target;
                // The key is used up here, so a second lookup on the same pass finds nothing.
                LastVk = 0;
                break;
            }
            if (sel == Idle) return Idle;
            bool allowed = false;
            // Each Career.Mode and Byte23B9 pair has its own list. Any mode other than 0 and 1
            // allows no hot key at all.
            switch (Career.Mode)
            {
                case 0 when Career.Byte23B9:
                    switch (sel)
                    {
                        case 0xC012: case 0xC01D: case 0xC01E: case 0xC01F: case 0xC020: case 0xC022:
                        case 0xC024: case 0xC025: case 0xC026: case 0xC028: case 0xC02F: case 0xC030:
                            allowed = true;
                            break;
                    }
                    break;
                case 0:
                    switch (sel)
                    {
                        case 0xC01D: case 0xC01E: case 0xC01F: case 0xC020: case 0xC022:
                        case 0xC024: case 0xC028: case 0xC02F: case 0xC030:
                            allowed = true;
                            break;
                        case 0xC026:
                            allowed = Career.Registered;
                            break;
                    }
                    break;
                case 1 when Career.Byte23B9:
                    switch (sel)
                    {
                        case 0xC012: case 0xC01F: case 0xC020: case 0xC025: case 0xC028:
                            allowed = true;
                            break;
                    }
                    break;
                case 1:
                    switch (sel)
                    {
                        case 0xC01D: case 0xC01E: case 0xC01F: case 0xC020: case 0xC022:
                        case 0xC024: case 0xC026: case 0xC028: case 0xC02F: case 0xC030:
                            allowed = Career.Registered;
                            break;
                    }
                    break;
            }
            if (!allowed) return Idle;
            // Byte23BA is set only when a hot key really opens a screen.
            Career.Byte23BA = true;
            return sel;
        }

        // Menu commands whose screens are ported; the others stay grayed.
        private static readonly int[] PortedCommands =
        {
            40001, 40003, 40087, 40106, 40103, 40089, 40084, 40090, 40011, 40960,
            40093, 40094, 40095, 40096, 40097, 40098, 40099, 40100, 40101, 40102,
            40104, 40105,
        };

        // Posts a screen message sent from a cleanup or the host menu — like
        // another window's SendMessage. A screen still running states first,
        // so it gets to remove its hook before the next screen replaces it.
        public void SendScreen(uint msg)
        {
            // A running flic is never handed the message directly; the message is queued and
            // reaches the flic handler as the message that stops it.
            if (Handler != null && Handler != (System.Action<uint>)FlicHandler) { Handler(msg); return; }
            Post(msg, msg);
        }

        // WM_COMMAND of the shell's popup menus (Career_Game_Wnd_Proc,
        // ShellCore.c:5163).
        public void MenuCommand(int id)
        {
            var env = Career;
            uint current = env.Msg23C7;
            switch (id)
            {
                case 40084:
                    CloseHook();
                    Menu.Enable(40084, false);
                    Menu.Enable(40087, false); // Esc is not safe while the options screen is up
                    CombatVariablesScreen.Open(this);
                    break;
                case 40011:
                    CloseHook();
                    Menu.Enable(40011, false);
                    Menu.Enable(40087, false);
                    ControlsScreen.Open(this);
                    break;
                case 40960:
                    CloseHook();
                    Menu.Enable(40960, false);
                    Menu.Enable(40087, false);
                    ModsScreen.Open(this);
                    break;
                case 40090:
                    CloseHook();
                    Menu.Enable(40090, false);
                    Menu.Enable(40087, false);
                    FirstCircuitScreen.Open(this);
                    break;
                case 40089:
                    CloseHook();
                    Menu.Enable(40089, false);
                    Menu.Enable(40087, false);
                    MercLordsScreen.Open(this);
                    break;
                case 40001: // Exit To Main
                    if (current == 0xC02B)
                    { CloseHook(); SendScreen(0xC02B); Menu.Enable(40106, false); break; }
                    Dialog("Save game?#Yes|No", r =>
                    {
                        Menu.Enable(40106, false);
                        // The dialog answers 0 for Yes or Ok and 1 for No. No goes to the title;
                        // Yes opens the save screen for a new career.
                        if (r != 0) { CloseHook(); SendScreen(0xC02B); return; }
                        SaveLoadScreen.BeforeNewCareer = true;
                        SendScreen(0xC02E);
                    });
                    break;
                case 40003: // Sell Out
                    Dialog("Sell Out?#Yes|No", r => { if (r != 0) return; CloseHook(); SendScreen(0xC002); });
                    break;
                case 40087: // Exit
                    SendScreen(0xC02E);
                    break;
                case 40106: // Retire Merc
                    // The screen passes 0xC03B on, and its case records the high score. With no
                    // handler, or a flic running, nothing is sent or recorded.
                    Dialog("Retire Mercenary?#Yes|No", r => { if (r != 0) return; Menu.Enable(40106, false); if (Handler != null && Handler != (System.Action<uint>)FlicHandler) Handler(0xC03B); });
                    break;
                case 40103:
                    if (current != 0xC02B && current != 0xC012 && current != 0xC00A)
                    { env.Byte23BA = true; SendScreen(0xC016); }
                    break;
                default:
                    // Facility menu (Select_production_item_menus/Personnel/Repair):
                    // the item picks through to the screen it opens (ShellCore.c:7674).
                    uint tgt = ShellMenu.FacilityTarget(id);
                    // A facility item does nothing if it targets the current screen, and some
                    // items are barred on 0xC039. Mode 1 applies the same lists as the hot keys;
                    // other modes above 1 get nothing.
                    if (tgt != 0 && tgt != current)
                        if (current != 0xC039 || (id != 40096 && id != 40097 && id != 40098 && id != 40104 && id != 40105))
                        if (env.Mode == 0 || (env.Mode == 1 && (env.Byte23B9
                                       ? (tgt == 0xC01F || tgt == 0xC020 || tgt == 0xC028 || tgt == 0xC025 || tgt == 0xC012)
                                       : env.Registered)))
                        { env.Byte23BA = true; SendScreen(tgt); }
                    break;
            }
        }

        private bool MenuHasMouse()
        {
            if (!_menuShown) return false;
            var p = Input.mousePosition;
            // Input.mousePosition counts y upward while GUI rects count downward, hence the flip.
            // _menuArea is the one from the last GUI pass.
            return _menuArea.Contains(new Vector2(p.x, Screen.height - p.y));
        }

        private Rect _menuArea;

        private void DrawMenu(Rect r)
        {
            // DAT_004133a8..ac: the menu is anchored hidden top-left and shown while
            // the pointer reaches the top border of the shell screen; it slides off
            // again when the pointer goes 3 pixels lower (ShellUpdateMenu / the
            // mouse part of 00400a00) — with a popup open that retract never comes.
            if (Menu.Popups.Count == 0 || _dialogLines != null || FlicRunning)
                { _menuShown = false; _menuOpen = -1; return; }
            const float Bar = 20f;
            var m = Event.current.mousePosition;
            // The bar appears when the pointer enters the 20-pixel strip at the top of the screen
            // rect, with one pixel of slack above it.
            if (!_menuShown && m.y <= r.y + Bar && m.y >= r.y - 1f && m.x >= r.x && m.x < r.xMax)
                _menuShown = true;
            // With no drop-down open, the bar hides once the pointer is 23 pixels or more below
            // the top.
            if (_menuShown && _menuOpen < 0 && m.y >= r.y + Bar + 3f) _menuShown = false;
            if (!_menuShown) return;
            var bar = new Rect(r.x, r.y, r.width, Bar);
            // The hit area is reset to the bar each pass and grows only while a drop-down is
            // drawn.
            _menuArea = bar;
            GUI.Box(bar, "");
            float x = r.x + 4;
            for (int p = 0; p < Menu.Popups.Count; p++)
            {
                var pop = Menu.Popups[p];
                var label = ShellFont.Tr(pop.Text).Replace("&", "");
                float bw = GUI.skin.button.CalcSize(new GUIContent(label)).x + 8;
                // GUI.enabled is global IMGUI state and must be set back after each control, or
                // the controls drawn after it stay disabled.
                GUI.enabled = !pop.Grayed;
                if (GUI.Button(new Rect(x, r.y + 1, bw, Bar - 2), label))
                    _menuOpen = _menuOpen == p ? -1 : p;
                GUI.enabled = true;
                if (_menuOpen == p && !pop.Grayed)
                {
                    float dw = 220;
                    float rh = 20;
                    float y = r.y + Bar;
                    var drop = new Rect(x, y, dw, pop.Items.Count * rh + 4);
                    GUI.Box(drop, "");
                    // the drop is part of the menu: the hit area must include it, or
                    // the screen hides before a click in here reaches the buttons
                    float ax = Mathf.Min(bar.x, drop.x);
                    _menuArea = new Rect(ax, bar.y, Mathf.Max(bar.xMax, drop.xMax) - ax, drop.yMax - bar.y);
                    foreach (var it in pop.Items)
                    {
                        if (!it.Separator)
                        {
                            var parts = ShellFont.Tr(it.Text).Replace("&", "").Split('\t');
                            // Items missing from PortedCommands are shown, but they cannot be
                            // clicked.
                            GUI.enabled = !it.Grayed && System.Array.IndexOf(PortedCommands, it.Id) >= 0;
                            var row = new Rect(x + 2, y + 2, dw - 4, rh);
                            if (GUI.Button(row, parts[0], GUI.skin.label))
                            { _menuOpen = -1; _menuShown = false; GUI.enabled = true; MenuCommand(it.Id); return; }
                            // Text after a tab is the shortcut, drawn in the last 40 pixels of the
                            // row.
                            if (parts.Length > 1) GUI.Label(new Rect(row.xMax - 40, row.y, 40, rh), parts[1]);
                            GUI.enabled = true;
                        }
                        y += rh;
                    }
                }
                x += bw + 2;
            }
            // a click anywhere outside the popup closes it (WM_LBUTTONDOWN hides it)
            if (_menuOpen >= 0 && Event.current.type == EventType.MouseDown && !_menuArea.Contains(m))
                _menuOpen = -1;
        }

        /// <summary>
        /// Wraps the system stopwatch so the shell reads whole milliseconds as a long.
        /// </summary>
        private sealed class Stopwatch
        {
            private readonly System.Diagnostics.Stopwatch _w = System.Diagnostics.Stopwatch.StartNew();

            public static Stopwatch StartNew() => new Stopwatch();

            public long Ms => _w.ElapsedMilliseconds;
        }
    }
}
