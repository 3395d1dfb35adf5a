/*
 * Runs the MercNet multiplayer lobby as a Unity component that exists only when the game is
 * started with the network argument. Bootstrap creates the shell, LoadData reads the mission files
 * and the 'Mech catalogue, and the 640x480 GUI moves between screens by setting _screen. Hosting
 * or joining creates a NetTransport and a NetLobbySession; Update polls them each frame until the
 * session launches. Launch then builds the mission with the single-player builder and starts a
 * Mw2NetGame. When the cockpit reports that the mission was left, the scores are captured, the
 * scene is torn down after a one-second grace period, and the score screen is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    // The MercNet lobby. Flow is crosslink, room list, ready room, then the score
    // screen. At launch this builds the same scene the single player shell builds,
    // from the mission's .mwm, and hands the session to a Mw2NetGame.
    //
    // This lobby is drawn in a flat 640x480 immediate mode.
    public sealed class Mw2NetShell : MonoBehaviour
    {
        /// <summary>
        /// The order follows the lobby flow; OnGUI and Update branch on this value, and Battle
        /// draws nothing.
        /// </summary>
        enum Screen { Crosslink, Rooms, Ready, Loading, Battle, Scores }

        /// <summary>
        /// Set in Awake, so it stays null until the component has been added.
        /// </summary>
        public static Mw2NetShell Instance;

        // The game folder. Everything below reads data out of it.
        public string GameFolder = Mw2GameFolder.Default;

        /// <summary>
        /// Filled once by LoadData in case-insensitive file name order, so a mission index chosen
        /// in the room list stays stable.
        /// </summary>
        readonly List<NetMission> _missions = new List<NetMission>();
        PrjArchive _prj;
        NetMechTable _mechs;

        /// <summary>
        /// Both are null while no room is open; Close clears them together.
        /// </summary>
        NetTransport _net;
        NetLobbySession _session;
        Screen _screen;
        string _callsign = "MechWarrior", _address = "127.0.0.1", _password = "", _chat = "";

        // The next hosted room.
        string _roomName = "";
        /// <summary>
        /// The chosen chassis indexes _mechs.Items, the variant is a configuration value from that
        /// chassis' Variants list, and _mission indexes _missions.
        /// </summary>
        int _chassis, _variant, _mission;
        /// <summary>
        /// With these bits the default is 1+4+8+16+32 = 61, so unlimited ammo starts off.
        /// </summary>
        byte _hostOptions = Bit.Regen | Bit.Heat | Bit.Splash | Bit.Collision | Bit.Radar;
        byte _hostTemperature, _hostGravity;
        /// <summary>
        /// 0 means Std and 1 means Custom; SelectTimeOfDay rejects anything higher.
        /// </summary>
        byte _hostTimeOfDay = 1;
        bool _teamGame;

        // The score screen's text.
        public string LastScores { get; private set; } = "";
        public IReadOnlyList<NetMission> Missions => _missions;
        public NetLobbySession Session => _session;
        public NetMechTable MechTable => _mechs;
        public Mw2NetGame Game { get; private set; }
        public bool ScoresVisible => _screen == Screen.Scores;
        public byte HostTimeOfDay => _hostTimeOfDay;

        /// <summary>
        /// Any value above 1 throws, so the time spinner can only hold its two states.
        /// </summary>
        public void SelectTimeOfDay(byte value)
        {
            if (value > 1)
                throw new ArgumentOutOfRangeException(nameof(value), "Time spinner contains Std and Custom");
            _hostTimeOfDay = value;
        }

        GameObject _root;
        Vector2 _scroll;

        // Argv decides at startup whether this is a MercNet game at all.
        static readonly string KNetArg = "--mw2-net";

        /// <summary>
        /// Returns false and creates nothing unless the network argument is present on the command
        /// line. Otherwise the shell is placed on a GameObject that survives scene loads, and the
        /// value after an optional game folder argument replaces the default folder.
        /// </summary>
        public static bool Bootstrap()
        {
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains(KNetArg))
                return false;
            var go = new GameObject("MercNet");
            DontDestroyOnLoad(go);
            var s = go.AddComponent<Mw2NetShell>();
            int folder = Array.IndexOf(args, "--game-folder");
            // The bounds check ignores a game folder argument given as the last word, with no
            // value after it.
            if (folder >= 0 && folder + 1 < args.Length)
                s.GameFolder = Mw2DiscInstall.Resolve(args[folder + 1]);
            if (args.Contains("--mw2-net-test"))
                go.AddComponent<Mw2NetSelfTest>();
            return true;
        }

        void Awake()
        {
            Instance = this;
            // Keeps the game running without focus, so the network poll continues while the window
            // is in the background.
            Application.runInBackground = true;
        }

        void Start() { LoadData(); }

        // The mission lists and the parts catalogue, read once.
        public void LoadData()
        {
            // Guards against a second load, so a later call after Start leaves the lists
            // unchanged.
            if (_prj != null) return;
            _prj = new PrjArchive(System.IO.Path.Combine(GameFolder, "MW2.PRJ"));
            _mechs = new NetMechTable(_prj);
            string dir = System.IO.Path.Combine(GameFolder, "MISSIONS");
            if (System.IO.Directory.Exists(dir))
                foreach (var f in System.IO.Directory.GetFiles(dir, "*.mwm").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    // A mission that returns null from Load is skipped instead of stopping the
                    // scan.
                    var m = NetMission.Load(f);
                    if (m != null) _missions.Add(m);
                }
            // The lobby opens on the Commando.
            _chassis = Mathf.Max(0, _mechs.Find("commando"));
            Debug.Log($"MercNet: {_missions.Count} missions, {_mechs.Items.Count} 'Mechs");
        }

        public void HostRoom(string callsign, int port, int mission, bool team, int maxPlayers = 8,
            string password = "", byte options = 0)
        {
            // Drops any earlier connection first, so only one transport is ever open.
            Close();
            _callsign = callsign;
            _net = new NetTransport(callsign, port) { ModSet = Mw2Mods.Catalog.Fingerprint() };
            _net.Host(callsign + "'s Ready Room", maxPlayers, password);
            // Packs the choice into one ushort, with the chassis above bit 7 and the variant in
            // the low seven bits; chassis 3 with variant 5 gives 3*128+5 = 389.
            _session = new NetLobbySession(_net) { WantMech = (ushort)((_chassis << 7) | _variant) };
            // Temperature and gravity go in as 0 here; DrawRooms writes the chosen values onto the
            // room right after this call.
            _session.OpenHost(_missions[mission].Prefix, options, team, 0, 0, _hostTimeOfDay);
            _screen = Screen.Ready;
            Debug.Log($"MercNet: hosting {_net.SessionName} on port {_net.Port}, mission {_missions[mission].Prefix}");
        }

        public void JoinRoom(string callsign, IPEndPoint host, string password = "")
        {
            Close();
            _callsign = callsign;
            // Passes 0 where HostRoom passes its listening port.
            _net = new NetTransport(callsign, 0) { ModSet = Mw2Mods.Catalog.Fingerprint() };
            _net.Join(host, password);
            Debug.Log($"MercNet: joining {host}");
            _session = new NetLobbySession(_net) { WantMech = (ushort)((_chassis << 7) | _variant) };
            _screen = Screen.Ready;
        }

        public void SelectMech(int chassis, int variant)
        {
            _chassis = chassis; _variant = variant;
            // Before any room exists, only the fields change; the session picks them up through
            // WantMech when a room is hosted or joined.
            _session?.SetMech(chassis, variant);
        }

        void Close()
        {
            _net?.Dispose(); _net = null; _session = null;
        }

        void OnDestroy() { Close(); _prj?.Dispose(); }

        void Update()
        {
            // Only the Ready screen polls; the running game and the leaving coroutine do their own
            // polling.
            if (_session == null) return;
            if (_screen == Screen.Ready)
            {
                _session.Poll(Time.realtimeSinceStartup);
                // A refusal is checked before a lost session, and both send the player back to the
                // room list with the reason in the status line.
                if (_net.RefuseReason != null) { _status = _net.RefuseReason; Debug.Log("MercNet: refused: " + _status); Close(); _screen = Screen.Rooms; return; }
                if (_session.Lost) { _status = _session.LostReason; Debug.Log("MercNet: " + _status); Close(); _screen = Screen.Rooms; return; }
                // Moving to Loading stops this branch, so Launch is started only once.
                if (_session.Launch) { _screen = Screen.Loading; StartCoroutine(Launch()); }
            }
        }

        IEnumerator Launch()
        {
            // One frame for the screen to change before the synchronous build.
            yield return null;
            // Rooms name missions by prefix, compared without case, so a mission missing locally
            // ends the launch here.
            NetMission mission = _missions.FirstOrDefault(m => string.Equals(m.Prefix, _session.Room.Mission,
                StringComparison.OrdinalIgnoreCase));
            if (mission == null)
            {
                _status = "Sorry, that mission is not available on your machine.";
                Close(); _screen = Screen.Rooms;
                yield break;
            }
            var room = _session.Room;
            var units = _session.Units(_mechs, _prj);
            var files = NetRoster.Files(units, room.TeamGame, room.Options);
            // The own unit is looked up by the local player's index in the room, so units must be
            // in room player order.
            int me = room.Find(_net.MyId);
            NetRoster.Unit own = units[me];
            Debug.Log("MercNet: roster " + string.Join(", ", units.Select(u => u.Pilot + " " + u.Mek)));

            // Files generated for the roster take precedence over the mission's own files of the
            // same name.
            Mission.LooseBwd = name => files.TryGetValue(name, out var b) ? b : mission.Bwd(name);
            Mw2Input.GameFolder = GameFolder;
            // Combat sees this before its Awake.
            Mw2MechCombat.NetGame = true;
            // Applies the room's settings to the global options before the build reads them.
            room.ApplyTo(Mw2Options.GameOptions);
            Mw2MissionBuilder.NetOverride = room.ApplyTo;
            // In a free-for-all each player's index is its team, so every other unit counts as an
            // enemy.
            Mw2MissionDirector.PlayerTeam = room.TeamGame ? own.Team : me;
            // The same builder the single player shell uses.
            try
            {
                _root = Mw2MissionBuilder.Build(_prj, GameFolder, mission.Prefix,
                    own.Model.ToLowerInvariant(), 1, own.Mek, null, null, null);
            }
            catch (Exception e) { Debug.LogException(e); }
            finally { Mission.LooseBwd = null; Mw2MissionBuilder.NetOverride = null; }
            // A null root covers both an exception and a builder that returned nothing; the combat
            // flag set earlier is undone.
            if (_root == null)
            {
                Mw2MechCombat.NetGame = false;
                _status = "The mission could not be loaded.";
                Close(); _screen = Screen.Rooms;
                yield break;
            }
            // The units in the new scene, matched to the participants order.
            var combat = Mw2MechCombat.All.Where(c => c.IsPlayer || (c.SourceFile != null && c.SourceFile.StartsWith("en",
                StringComparison.OrdinalIgnoreCase) && c.SourceFile.EndsWith("star",
                StringComparison.OrdinalIgnoreCase))).OrderBy(c => c.GamepieceIndex).ToArray();
            // A mismatch is only logged and the game still begins with the units that were found.
            if (combat.Length != room.Players.Count)
                Debug.LogError($"MercNet: {combat.Length} units for {room.Players.Count} players");
            Game = Mw2NetGame.Begin(_root, _net, room, combat);
            Debug.Log($"MercNet: launched {mission.Prefix} as player {me + 1} of {room.Players.Count}, {combat.Length} units");
            Mw2Cockpit.MissionLeft = OnMissionLeft;
            _screen = Screen.Battle;
        }

        // From the cockpit's death and EXIT transition; this throws the whole scene away.
        public void OnMissionLeft(bool fled)
        {
            // Clearing the callback first means a second exit signal cannot start a second
            // teardown.
            Mw2Cockpit.MissionLeft = null;
            if (Game != null)
            {
                Game.Leave();
                // The score text is taken now, because Game is set to null before the score screen
                // appears.
                LastScores = ScoresText(Game);
            }
            StartCoroutine(FinishLeaving());
        }

        // Leave goes out over the next second, so the scene comes down with time for
        // it to arrive.
        IEnumerator FinishLeaving()
        {
            // Polls the transport for one second of real time so queued messages keep going out
            // while the scene still exists.
            float until = Time.realtimeSinceStartup + 1.0f;
            while (Time.realtimeSinceStartup < until) { _net?.Poll(Time.realtimeSinceStartup); yield return null; }
            if (_root != null)
            {
                var d = _root.GetComponent<Mw2MissionDirector>();
                // A player object that is not under the root would survive the root's destruction,
                // so it is deactivated and destroyed on its own.
                if (d != null && d.Player != null && !d.Player.transform.IsChildOf(_root.transform))
                {
                    d.Player.gameObject.SetActive(false);
                    Destroy(d.Player.gameObject);
                }
                // Deactivating first stops the objects at once, since Destroy only acts at the end
                // of the frame.
                _root.SetActive(false);
                Destroy(_root);
            }
            _root = null;            yield return null;   // Destroy is deferred to the end of the frame
            // Resets the static and global state the launch changed, so a single-player mission
            // afterwards starts clean.
            Mw2MissionDirector.PlayerTeam = 0;
            Mw2ImageEnhancement.Enabled = false;
            Mw2Pause.ResetForMissionExit();
            Mw2Options.Reset();
            Game = null;
            Close();
            _screen = Screen.Scores;
            Debug.Log("MercNet: scores\n" + LastScores);
        }

        // What the debriefing prints, in the game's own terms. A finished room reads
        // 'X successfully completed the mission!' then what each of them did.
        public static string ScoresText(Mw2NetGame game)
        {
            // The player's own name, else the unit's display name.
            string Name(int i) => game.Net.PlayerName(game.Ids[i]) ?? game.Units[i]?.DisplayName ?? "";
            var lines = new List<string>();
            // A negative winner index means nobody finished, which selects the "not yet completed"
            // line.
            if (game.WinnerIndex >= 0)
                lines.Add(Mw2Lang.Format("%s successfully completed the mission!", Name(game.WinnerIndex)));
            else
                lines.Add(Mw2Lang.Tr("This mission has not yet been completed."));
            // Walks every killer and victim pair; the only pair skipped is a player who never
            // killed themself, so a self-kill is still reported.
            for (int killer = 0; killer < game.Ids.Length; killer++)
            for (int victim = 0; victim < game.Ids.Length; victim++)
            {
                int n = game.Kills[killer, victim];
                if (killer == victim && n == 0) continue;
                // A count of 1 reads "once", a count of 3 reads "3 times", and 0 reads "never
                // killed".
                lines.Add(n == 1 ? Mw2Lang.Format("%s killed %s once.", Name(killer), Name(victim))
                    : n != 0 ? Mw2Lang.Format("%s killed %s %d times.", Name(killer), Name(victim), n)
                    : Mw2Lang.Format("%s never killed %s.", Name(killer), Name(victim)));
            }
            // One line per player with the score, in the same index order as the kill table.
            for (int i = 0; i < game.Ids.Length; i++)
                lines.Add($"{Name(i)}: {game.Scores[i]}");
            return string.Join("\n", lines);
        }

        static string T(string text) => Mw2Lang.Tr(text);

        /// <summary>
        /// Inside this class the name Screen refers to the nested enum, so Unity's Screen has to be
        /// spelled out in full.
        /// </summary>
        static float Screen_Width => UnityEngine.Screen.width;
        static float Screen_Height => UnityEngine.Screen.height;

        void OnGUI()
        {
            if (_screen == Screen.Battle) return;
            // The black backdrop is drawn before the scaling matrix is set, so it covers the whole
            // window in real pixels.
            if (_screen == Screen.Scores)
                GUI.DrawTexture(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), Texture2D.blackTexture);
            // Fits the 640x480 frame into the window without stretching; a 1280x720 window gives
            // min(2, 1.5) = 1.5.
            float s = Mathf.Min(Screen_Width / 640f, Screen_Height / 480f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
            // Leaves a 16 unit margin on each side of the 640x480 frame.
            GUILayout.BeginArea(new Rect(16, 16, 608, 448));
            switch (_screen)
            {
                case Screen.Crosslink: DrawCrosslink(); break;
                case Screen.Rooms: DrawRooms(); break;
                case Screen.Ready: DrawReady(); break;
                case Screen.Loading: GUILayout.Label(T("Waiting for remote players...")); break;
                case Screen.Scores: DrawScores(); break;
            }
            GUILayout.EndArea();
        }

        void DrawCrosslink()
        {
            GUILayout.Label(T(" Establish System Crosslink"));
            GUILayout.Label(T(" Enter Your Callsign"));
            // The callsign is limited to 20 characters by the field.
            _callsign = GUILayout.TextField(_callsign, 20);
            if (GUILayout.Button(T("Select")))
            {
                // A callsign made only of spaces is refused, and the player stays on this screen.
                if (string.IsNullOrWhiteSpace(_callsign)) _status = "You must enter a callsign!";
                else { _status = ""; _screen = Screen.Rooms; }
            }
            GUILayout.Label(T(_status));
        }

        string _status = "";

        void DrawRooms()
        {
            GUILayout.Label(T("Pilot's Lounge"));
            GUILayout.Label(T(_status));
            GUILayout.Label(T("This is the server's IP address field."));
            _address = GUILayout.TextField(_address);
            GUILayout.Label(T("Input Password"));
            _password = GUILayout.TextField(_password);
            if (GUILayout.Button(T("Join the currently selected room.")))
            {
                // Joining always uses port 21157, the same port the host button listens on, and
                // only a literal IP address is accepted.
                if (IPAddress.TryParse(_address, out var ip)) JoinRoom(_callsign, new IPEndPoint(ip, 21157), _password);
                else _status = "You must first specify a machine to connect to.";
            }
            GUILayout.Space(8);
            // Keeps the index valid if the list is empty or shorter; with no missions it stays 0.
            _mission = Mathf.Clamp(_mission, 0, Mathf.Max(0, _missions.Count - 1));
            GUILayout.Label(_missions.Count > 0 ? Mw2Lang.Format("Mission: %s (%s)", _missions[_mission].Name, _missions[_mission].Prefix) : T("No missions"));
            GUILayout.BeginHorizontal();
            // Adding Count before subtracting wraps backwards, so with 5 missions the choice goes
            // from 0 to 4; Math.Max avoids a modulo by zero when the list is empty.
            if (GUILayout.Button(T("Click to choose previous available mission."))) _mission = (_mission + _missions.Count - 1) % Math.Max(1, _missions.Count);
            if (GUILayout.Button(T("Click to choose next available mission."))) _mission = (_mission + 1) % Math.Max(1, _missions.Count);
            GUILayout.EndHorizontal();
            // Team or free-for-all is taken from the first mode of the selected mission.
            if (_missions.Count > 0) _teamGame = _missions[_mission].Modes[0].Team != 0;
            GUILayout.Label(T(_teamGame ? "Team Missions" : "Free for all"));
            GUILayout.BeginHorizontal();            OptionToggle(Bit.Regen, "Regenerate");
            OptionToggle(Bit.Heat, "Heat");
            OptionToggle(Bit.Collision, "Collision damage");
            OptionToggle(Bit.Splash, "Splash damage");
            OptionToggle(Bit.Radar, "Radar");
            OptionToggle(Bit.Unlim, "Unlimited ammo");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The value cycles 0 to 3 and indexes the four labels, with 0 meaning the mission's
            // own value.
            if (GUILayout.Button(Mw2Lang.Format("Air temperature: %s", T(new[] { "mission", "-50", "10", "70" }[_hostTemperature]))))
                _hostTemperature = (byte)((_hostTemperature + 1) % 4);
            // Steps 0, 8, 16, 24, 32 then wraps to 0; 8 shows 0.50 G and 32 shows 2.00 G, while 0
            // keeps the mission's gravity.
            if (GUILayout.Button(Mw2Lang.Format("Gravity: %s", _hostGravity == 0 ? T("mission") : (_hostGravity / 16f).ToString("0.00") + " G")))
                _hostGravity = (byte)((_hostGravity + 8) % 40);
            // XOR with 1 flips between 0 and 1, which keeps the value within SelectTimeOfDay's
            // check.
            if (GUILayout.Button(Mw2Lang.Format("Time: %s", T(_hostTimeOfDay == 0 ? "Std" : "Custom"))))
                SelectTimeOfDay((byte)(_hostTimeOfDay ^ 1));
            GUILayout.EndHorizontal();
            if (_missions.Count > 0 && GUILayout.Button(T("Host a game.")))
            {
                HostRoom(_callsign, 21157, _mission, _teamGame,
                    _missions[_mission].Modes[0].MaxPlayers, _password, _hostOptions);
                // HostRoom has just created the session, so the room exists and takes the chosen
                // temperature and gravity.
                _session.Room.Temperature = _hostTemperature;
                _session.Room.Gravity = _hostGravity;
            }        }

        void DrawReady()
        {
            // Close can null the session while this screen is still selected, so drawing stops
            // here.
            if (_session == null) return;
            GUILayout.Label(_net.MyId == 64001 ? T("Connecting...") : _net.SessionName);
            var r = _session.Room;
            var m = _missions.FirstOrDefault(x => string.Equals(x.Prefix, r.Mission,
                StringComparison.OrdinalIgnoreCase));
            GUILayout.Label(Mw2Lang.Format("Mission: %s  %s", m != null ? m.Name : r.Mission, T(r.TeamGame ? "Team Missions" : "Free for all")));
            foreach (var p in r.Players)
            {
                // A chassis index past the catalogue prints "?" instead of a code.
                string mek = p.Chassis < _mechs.Items.Count
                    ? NetMechTable.Mek(_mechs.Items[p.Chassis].Code, p.Variant) : "?";
                // The team number becomes a letter from 'A', and bit 0x80 of the flags marks a
                // ready player.
                GUILayout.Label(_net.PlayerName(p.Id) + "  " + mek + "  " + (r.TeamGame ? Mw2Lang.Format("Team %s", (char)('A' + p.Team)) : "") + "  " + ((p.Flags & 0x80) != 0 ? T("Ready") : ""));
            }
            var c = _mechs.Items[Mathf.Clamp(_chassis, 0, _mechs.Items.Count - 1)];
            GUILayout.Label(Mw2Lang.Format("'Mech: %s (%d T)  %s", c.Name, c.Tons, NetMechTable.Mek(c.Code, _variant)));
            GUILayout.BeginHorizontal();
            // Both chassis buttons wrap around the catalogue and reset to the new chassis' first
            // variant.
            if (GUILayout.Button(T("Click here to go to the previous 'Mech chassis.")))
            {
                int j = (_chassis + _mechs.Items.Count - 1) % _mechs.Items.Count;
                SelectMech(j, FirstVariant(j));
            }
            if (GUILayout.Button(T("Click here to go to the next 'Mech chassis.")))
            {
                int j = (_chassis + 1) % _mechs.Items.Count;
                SelectMech(j, FirstVariant(j));
            }
            if (GUILayout.Button(T("next configuration")))
            {
                var v = c.Variants;
                // If the current variant is not in the list, IndexOf gives -1 and the choice moves
                // to the first variant, (-1+1) % Count = 0.
                if (v.Count > 0) SelectMech(_chassis, v[(v.IndexOf(_variant) + 1) % v.Count]);
            }
            GUILayout.EndHorizontal();
            int me = r.Find(_net.MyId);
            if (me >= 0)
            {
                bool ready = (r.Players[me].Flags & 0x80) != 0;
                // XOR with 1 switches the player between teams 0 and 1.
                if (r.TeamGame && GUILayout.Button(T("Click here to change your clan allegiance"))) _session.SetTeam(r.Players[me].Team ^ 1);
                // The same button clears the ready flag again, so a player can stand down before
                // launch.
                if (GUILayout.Button(T(ready ? "Launch (waiting)" : "Click here when you are ready to launch."))) _session.SetReady(!ready);
            }
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(110));
            foreach (var line in _session.ChatLines) GUILayout.Label(line);
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // Chat input is capped at 79 characters, and an empty line is never sent.
            _chat = GUILayout.TextField(_chat, 79);
            if (GUILayout.Button(T("Send"), GUILayout.Width(60)) && _chat.Length > 0) { _session.Chat(_chat); _chat = ""; }
            GUILayout.EndHorizontal();
            if (GUILayout.Button(T("Close connection and restart.")))
            {
                // Drops the connection and returns to the room list without leaving MercNet.
                Close(); _screen = Screen.Rooms;
            }
            if (GUILayout.Button(T("Click here to exit MercNet."))) Application.Quit();
        }

        /// <summary>
        /// A chassis with no variants falls back to configuration 0.
        /// </summary>
        int FirstVariant(int chassis)
        {
            var v = _mechs.Items[chassis].Variants;
            return v.Count > 0 ? v[0] : 0;
        }

        void DrawScores()
        {
            GUILayout.Label(LastScores);
            if (GUILayout.Button(T("Leave"))) _screen = Screen.Rooms;
        }

        /// <summary>
        /// Sets or clears one option bit from the toggle; unticking Heat turns the default 61 into
        /// 61 &amp; ~4 = 57.
        /// </summary>
        bool OptionToggle(byte bit, string text)
        {
            bool v = GUILayout.Toggle((_hostOptions & bit) != 0, T(text));
            _hostOptions = v ? (byte)(_hostOptions | bit) : (byte)(_hostOptions & ~bit);
            return v;
        }

        /// <summary>
        /// Each option is a distinct power of two, so the flags combine into one byte without
        /// overlapping.
        /// </summary>
        static class Bit { public const byte Regen = 1, Unlim = 2, Heat = 4, Collision = 16, Splash = 8, Radar = 32; }
    }
}
