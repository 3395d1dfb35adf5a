/*
 * Runs a networked match over NetTransport. Begin maps the room's players to their mech units.
 * Each frame, Update polls the transport and routes every incoming message through Dispatch.
 * Before the start it repeats a handshake; after the start it sends this player's fire, state and
 * scenery snapshot on a fixed tick schedule. Time is counted in ticks at 181 per second, so every
 * delay below is a tick count. Received messages drive the remote units, while MarkFired,
 * LocalDied, LocalHit, LocalSuccess and Chat put local events into the same outgoing stream, and
 * Kills and Scores are updated from both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MW2.Formats;
using UnityEngine;
using static System.BitConverter;
using static MW2.Formats.NetPackets;

namespace MW2
{
    public sealed class Mw2NetGame : MonoBehaviour
    {
        public static Mw2NetGame? Instance;

        public NetTransport Net = null!;
        public Mw2MechCombat[] Units = null!;
        /// <summary>
        /// Network ids of the room's players; the position of an id here is the index used for
        /// Units, Kills and every per-player array below.
        /// </summary>
        public ushort[] Ids = null!;
        /// <summary>
        /// Index of this player in Ids and Units, or -1 when the own id is missing from the room.
        /// </summary>
        public int Me;
        /// <summary>
        /// Ticks between outgoing updates; 36 ticks at 181 per second is one send about every 0.2
        /// s.
        /// </summary>
        public int Period = 36;
        public bool Regenerate;

        public readonly short[,] Kills = new short[8, 8];                // [scorer, victim]
        /// <summary>
        /// Refilled by RecountScores from Kills after each kill update.
        /// </summary>
        public readonly short[] Scores = new short[8];
        public readonly List<string> Messages = new();
        public bool Started { get; private set; }
        public int SentStates { get; private set; }
        public int ReceivedStates { get; private set; }
        public int SentWeapons { get; private set; }
        public int ReceivedWeapons { get; private set; }
        public int WinnerIndex = -1;
        public bool WaitingToRegenerate { get; private set; }

        /// <summary>
        /// Tick at which each player's last accepted message of any kind arrived; Update hides a
        /// remote unit after 910 ticks (about 5 s) of silence.
        /// </summary>
        readonly int[] _lastHeard = new int[8];
        /// <summary>
        /// Time stamp of the newest state applied per player; states with a smaller stamp are
        /// dropped.
        /// </summary>
        readonly int[] _lastTime = new int[8];
        /// <summary>
        /// Highest snapshot sequence applied per player; starts at 0.
        /// </summary>
        readonly int[] _lastSnapshot = new int[8];
        /// <summary>
        /// Set on the host when a client's GO arrives; the start waits until every player still
        /// present is set.
        /// </summary>
        readonly bool[] _clientReady = new bool[8];
        readonly bool[] _left = new bool[8];
        /// <summary>
        /// Whether each unit was last seen destroyed, so each death and each resurrection is
        /// announced once per change.
        /// </summary>
        readonly bool[] _wasDead = new bool[8];
        /// <summary>
        /// Bit mask of weapon slots fired since the last send, built by MarkFired and cleared by
        /// SendWeapons.
        /// </summary>
        ushort _fired;
        /// <summary>
        /// Fractional tick count; _now is its whole part.
        /// </summary>
        double _clock;
        int _now, _nextSend, _sequence;
        bool _exitSent, _successSent;
        bool IsHost => Net.IsHost;
        bool _everHost;

        /// <summary>
        /// Units must be ordered like room.Players, since index i of one is taken as index i of the
        /// other. Every unit but this player's own is marked remote, units on the local team get
        /// Side 0 and all others Side 1, and local power stays off until BeginPlay turns it on.
        /// </summary>
        public static Mw2NetGame Begin(GameObject root, NetTransport net, NetRoom room,
            Mw2MechCombat[] units)
        {
            var game = root.AddComponent<Mw2NetGame>();
            game.Net = net;
            game.Units = units;
            game.Ids = room.Players.Select(p => p.Id).ToArray();
            game.Me = System.Array.IndexOf(game.Ids, net.MyId);
            // Bit 1 of the room options turns on regeneration after death.
            game.Regenerate = (room.Options & 1) != 0;
            for (int i = 0; i < units.Length; i++)
                if (units[i] != null)
                {
                    units[i].NetRemote = i != game.Me;
                    units[i].NetRemember();
                }
            // When this player has no unit, team 0 counts as the local team.
            int myTeam = game.Me >= 0 && game.Me < units.Length && units[game.Me] != null
                ? units[game.Me].Team : 0;
            foreach (var u in units)
                if (u != null)
                    u.Side = u.Team == myTeam ? 0 : 1;
            if (game.Me >= 0 && units[game.Me] != null
                && units[game.Me].TryGetComponent<Mw2MechController>(out var local))
                local.PowerEnabled = false;
            Instance = game;
            return game;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Mw2MechCombat.NetGame = false;
        }

        /// <summary>
        /// Keeps the message in Messages, logs it and, when the local unit has a cockpit, shows it
        /// for the given ticks; the default 1810 is about 10 s.
        /// </summary>
        void Say(string text, int ticks = 1810)
        {
            Messages.Add(text);
            Debug.Log("MW2 net: " + text);
            if (Me >= 0 && Me < Units.Length && Units[Me] != null
                && Units[Me].TryGetComponent<Mw2Cockpit>(out var cockpit))
                cockpit.ShowMessage(text, ticks);
        }

        /// <summary>
        /// Prefers the transport's name for the player's id and falls back to the unit's display
        /// name; an index outside Ids gives an empty string.
        /// </summary>
        string NameOf(int index) =>
            index < 0 || index >= Ids.Length
                ? "" : Net.PlayerName(Ids[index]) ?? Names(index);
        string Names(int index) => Units[index] == null ? "" : Units[index]!.DisplayName;

        void Update()
        {
            // Advances the tick clock by 181 ticks per second of frame time.
            _clock += Time.deltaTime * 181d;
            _now = (int)_clock;
            Net.Poll(Time.realtimeSinceStartup);
            // Drains every queued message before sending, so states received this frame are
            // applied first.
            while (Net.Receive(out var from, out var data))
                Dispatch(from, data);
            if (!Started)
            {
                // Before the start, the host marks itself ready and announces LA every frame, and
                // a client sends GO to the host every frame until the host's GO comes back; these
                // sends are unreliable, so a lost one is replaced by the next frame's.
                if (IsHost)
                {
                    _clientReady[Me] = true;
                    Send(0, EncodeTag("LA"), false);
                    if (AllClientsReady())
                        BeginPlay();
                }
                else
                    Send(Net.HostId, EncodeTag("GO"), false);
                return;
            }
            if (_now >= _nextSend)
            {
                for (int i = 0; i < Units.Length; i++)
                {
                    var u = Units[i];
                    // A remote unit that has not left but has been silent for more than 910 ticks
                    // is deactivated; ApplyState activates it again when its next state arrives.
                    if (i != Me && u != null && !_left[i] && u.gameObject.activeSelf
                        && _now - _lastHeard[i] > 910)
                    {
                        u.gameObject.SetActive(false);
                        Messages.Add($"hidden {i}");
                    }
                }
                // The next deadline counts from the current tick, not the previous deadline, so a
                // slow frame delays later sends instead of bunching them.
                _nextSend = _now + Period;
                SendWeapons();
                SendState();
                _sequence++;
                // Only odd sequence numbers carry a snapshot, so scenery goes out on every second
                // send; the first one has sequence 1, above the receivers' starting value of 0.
                if ((_sequence & 1) != 0)
                    SendSnapshot();
            }
            UpdateRegeneration();
        }

        /// <summary>
        /// Players who left do not hold up the start; on the host, Update sets its own entry before
        /// this check.
        /// </summary>
        bool AllClientsReady()
        {
            for (int i = 0; i < Ids.Length; i++)
                if (!_left[i] && !_clientReady[i]) return false;
            return true;
        }

        void BeginPlay()
        {
            // On the host this also releases the waiting clients with GO.
            if (IsHost) Send(0, EncodeTag("GO"), false);
            Started = true;
            // Sending starts on this frame, and every last-heard tick is reset so no unit is
            // hidden for silence kept during the handshake; the message then shows for 362 ticks,
            // about 2 s.
            _nextSend = _now;
            for (int i = 0; i < 8; i++)
                _lastHeard[i] = _now;
            if (Me >= 0 && Units[Me] != null && Units[Me].TryGetComponent<Mw2MechController>(out var local))
                local.PowerEnabled = true;
            Say("Battle begins", 362);
        }

        void Send(ushort to, byte[] message, bool reliable)
        {
            Net.Send(to, message, message.Length, reliable);
        }

        public void MarkFired(int slot)
        {
            // The unsigned compare rejects negative slots as well as slots 14 and above; several
            // shots from one slot within a send period collapse into one bit.
            if ((uint)slot < 14) _fired |= (ushort)(1 << slot);
        }

        void SendWeapons()
        {
            // Nothing goes out when no slot fired; otherwise the mask is sent once and cleared.
            if (_fired == 0) return;
            Send(0, EncodeWeapons((byte)Me, _fired), false);
            _fired = 0;
            SentWeapons++;
        }

        void SendState()
        {
            var u = Units[Me];
            // Nothing is sent while this player has no unit.
            if (u == null) return;
            var tf = u.transform;
            var controller = u.TryGetComponent<Mw2MechController>(out var c) ? c : null;
            var twist = u.TryGetComponent<Mw2TorsoTwist>(out var t) ? t : null;
            // A target is sent as 0x0200 with its index in the low byte (the & binds before the
            // |), so unit 3 becomes 0x0203; no target is 4096, whose 0x0F00 bits are clear.
            // Positions are in hundredths, so x = 12.345 becomes 1234, and reverse is folded into
            // a negative throttle.
            var s = new UnitState
            {
                Index = (byte)Me,
                Target = (short)(u.Target == null ? 4096 : 0x0200 | Array.IndexOf(Units, u.Target) & 255),
                Attacker = (short)u.NetLastAttacker,
                Time = _now,
                X = (int)(tf.position.x / 0.01f), Y = (int)(tf.position.y / 0.01f),
                Z = (int)(tf.position.z / 0.01f),
                RotY = Fixed(tf.eulerAngles.y),
                Torso = twist != null ? Fixed(twist.Current) : 0,
                TorsoPitch = twist != null ? Fixed(twist.Pitch) : 0,
                Throttle = controller != null ? Fixed(controller.Reverse ? -controller.Throttle : controller.Throttle) : 0,
                Turn = controller != null ? Fixed(controller.Turn) : 0,
            };
            // Front and internal armour copy all eight slots, while rear armour only takes slots 1
            // to 3, stored at 0 to 2.
            for (int slot = 0; slot < 8; slot++)
            {
                s.Front[slot] = u.Front[slot];
                s.Internal[slot] = u.Internal[slot];
                if (slot is >= 1 and <= 3) s.Rear[slot - 1] = u.Rear[slot];
            }
            // Only power state and jump are set here; on the receiving side ApplyState reads bit
            // 16 as jump and a low nibble of 4 or 5 as destroyed.
            s.Flags = ComposeFlags(u.PowerState, controller != null && controller.Jump,
                new bool[5], false, false, 0, 0);
            Send(0, EncodeState(s), false);
            SentStates++;
        }

        public int ReceivedCollisions { get; private set; }

        public void SendCollision(Mw2MechCombat other, Vector3 normal, Vector3 velocity)
        {
            // Goes only to the player who owns the other unit, addressed by id; unknown units and
            // the local unit are skipped.
            int recipient = Array.IndexOf(Units, other);
            if (recipient < 0 || recipient == Me) return;
            Send(Ids[recipient], EncodeCollision(normal.x, normal.y, normal.z,
                velocity.x, velocity.y, velocity.z), false);
        }

        void ApplyCollision(int index, byte[] d)
        {
            // The 26-byte message is a 2-byte tag and six 4-byte fixed values: the normal at
            // offsets 2 to 10 and the sender's velocity at 14 to 22.
            float N(int at) => FromFixed(BitConverter.ToInt32(d, at));
            var normal = new Vector3(N(2), N(6), N(10));
            var remote = new Vector3(N(14), N(18), N(22));
            ReceivedCollisions++;
            var u = Units[Me];
            if (u == null) return;
            u.TryGetComponent<Mw2MechController>(out var controller);
            var local = controller != null ? controller.ImpactVelocity : Vector3.zero;
            // Impact sound volume scales with the sender's speed, capped at 150: a speed of 75
            // plays at 50, and anything at or above 150 plays at 100.
            float relative = (float)MechSphereContact.Length(remote.x, remote.y, remote.z);
            Mw2Audio.Instance?.Play(261, u.transform.position, true,
                (int)(100f * Mathf.Min(relative, 150f) / 150f), false);
            u.CollisionImpact(normal, Units[index], null, local, remote);
        }

        void SendSnapshot()
        {
            // One destroyed flag per destructible in Mw2Destructible.All order, at most 254;
            // receivers match flags to objects by position, so both sides need the same list in
            // the same order. A null entry is sent as not destroyed.
            var flags = new bool[254];
            int count = 0;
            foreach (var destructible in Mw2Destructible.All)
            {
                if (count >= flags.Length) break;
                flags[count++] = destructible != null && destructible.Destroyed;
            }
            Send(0, EncodeSnapshot(_sequence, flags), false);
        }

        void Dispatch(ushort from, byte[] d)
        {
            // Messages shorter than the 2-byte tag are ignored.
            if (d.Length < 2) return;
            ushort tag = BitConverter.ToUInt16(d, 0);
            // Sender 0 is the transport itself; its only handled message carries, after the tag,
            // the id of a player who dropped.
            if (from == 0)
            {
                if (tag == 0x3264 && d.Length >= 4) PlayerGone(BitConverter.ToUInt16(d, 2));
                return;
            }
            int index = Array.IndexOf(Ids, from);
            // Messages from unknown ids or from this player's own id are dropped, as are messages
            // for players without a unit.
            if (index < 0 || index == Me || Units[index] == null) return;
            // Any accepted message, whatever its type, counts as hearing from that player.
            _lastHeard[index] = _now;
            string id = $"{(char)d[0]}{(char)d[1]}";
            // Most cases require the exact length of their layout; a message of the wrong length
            // matches no case and is ignored.
            switch (id)
            {
                case "DA" when d.Length == 141:
                    ApplyState(index, DecodeState(d)); break;
                case "WE" when d.Length == 5:
                    ReceivedWeapons++;
                    Units[index].NetFire(BitConverter.ToUInt16(d, 3)); break;
                // The sender's row holds how often each player destroyed the sender, as built in
                // LocalDied, and fills the sender's victim column.
                case "KI" when d.Length == 18:
                    for (int v = 0; v < Ids.Length && v < 8; v++)
                        Kills[v, index] = BitConverter.ToInt16(d, 2 + v * 2);
                    RecountScores(); break;
                case "CO" when d.Length == 26:
                    ApplyCollision(index, d); break;
                // On the host the first GO case always matches, so only clients reach the second;
                // a host that has already started answers a late GO at once.
                case "GO" when IsHost:
                    _clientReady[index] = true;
                    if (Started) Send(from, EncodeTag("GO"), false);
                    break;
                case "GO" when !Started && from == Net.HostId:
                    BeginPlay(); break;
                case "SN" when d.Length == 39:
                    ApplySnapshot(index, d); break;
                case "SU":
                    Say("'" + NameOf(index) + "' successful.");
                    WinnerIndex = index;
                    _successSent = true;
                    break;
                // The left flag makes a repeated exit notice, or one after PlayerGone, do nothing;
                // flags 4 is a value ApplyState counts as destroyed.
                case "SS" when !_left[index]:
                    _left[index] = true;
                    Units[index].NetApply(new UnitState { Flags = 4 }, null);
                    Say("'" + NameOf(index) + "' exited the game.");
                    break;
                case "CH":
                    Say(NameOf(index) + ": " + DecodeChat(d, d.Length), 1086);
                    var chatAudio = Mw2Audio.Instance;
                    if (chatAudio is not null)
                        chatAudio.Play(240, Units[index].transform.position,
                            true, 100, false);
                    break;
            }
        }

        /// <summary>
        /// Has the same effect as an SS message, but is reached through the transport's notice; a
        /// unit already destroyed is left as it is.
        /// </summary>
        void PlayerGone(ushort id)
        {
            int index = Array.IndexOf(Ids, id);
            if (index < 0 || _left[index]) return;
            _left[index] = true;
            if (Units[index] != null && !Units[index].Destroyed)
                Units[index].NetApply(new UnitState { Flags = 4 }, null);
            Say("'" + NameOf(index) + "' exited the game.");
        }

        void ApplyState(int index, UnitState s)
        {
            // Equal time stamps are accepted; only strictly older ones are dropped.
            if (s.Time < _lastTime[index]) return;
            _lastTime[index] = s.Time;
            ReceivedStates++;
            var u = Units[index];
            if (!u.gameObject.activeSelf)
            {
                u.gameObject.SetActive(true);
                Messages.Add($"shown {index}");
            }
            if (u.TryGetComponent<Mw2MechController>(out var controller))
            {
                controller.NetSetPose(s.X, s.Y, s.Z, FromFixed(s.RotY));
                // A negative throttle means reverse: -0.5 gives Throttle 0.5 with Reverse set.
                float throttle = FromFixed(s.Throttle);
                controller.Throttle = Mathf.Abs(throttle);
                controller.Reverse = throttle < 0;
                controller.Turn = FromFixed(s.Turn);
                controller.Jump = (s.Flags & 16) != 0;
            }
            if (u.TryGetComponent<Mw2TorsoTwist>(out var twist))
            {
                twist.SetTwistImmediate(FromFixed(s.Torso));
                twist.PitchTarget = FromFixed(s.TorsoPitch);
            }
            int target = s.Target;
            // Decodes SendState's form: 0x0203 selects Units[3], while 4096 or a low byte beyond
            // Units gives no target.
            u.Target = (target & 0x0F00) == 0x0200 && (target & 0x00FF) < Units.Length
                ? Units[target & 0xFF] : null;
            Mw2MechCombat? source = s.Attacker >= 0 && s.Attacker < Units.Length
                ? Units[s.Attacker] : null;
            bool destroyed = (s.Flags & 0x0F) is 4 or 5;
            u.NetApply(s, source);
            if (destroyed && !_wasDead[index])
            {
                _wasDead[index] = true;
                // An attacker outside 0 to 7, or the unit itself, gives a message that names no
                // killer.
                if (s.Attacker is < 0 or > 7 || s.Attacker == index)
                    Say("'" + NameOf(index) + "' destroyed.");
                else
                    Say("'" + NameOf(index) + "' destroyed by '" + NameOf(s.Attacker) + "'.");
            }
            else if (!destroyed && _wasDead[index])
            {
                // A live state after a dead one means the remote player regenerated, so the unit
                // is restored here as well.
                _wasDead[index] = false;
                u.NetRegenerate();
                Say("'" + NameOf(index) + "' resurrected.");
            }
        }

        void ApplySnapshot(int index, byte[] d)
        {
            var flags = DecodeSnapshot(d, out int sequence);
            // Only a sequence above the last applied one counts; older or repeated snapshots are
            // ignored.
            if (sequence <= _lastSnapshot[index]) return;
            _lastSnapshot[index] = sequence;
            int count = 0;
            foreach (var destructible in Mw2Destructible.All)
            {
                if (count >= flags.Length) break;
                // Flags can only destroy: objects already destroyed are skipped, and a false flag
                // never restores one.
                if (flags[count++] && destructible != null && !destructible.Destroyed)
                    destructible.ApplyDamage(8.5070587e+37f, null);
            }
        }

        public void LocalDied(Mw2MechCombat source)
        {
            // The killer is -1 when the source is null or not one of Units; the local unit must
            // exist, since Units[Me] is written.
            int killer = source != null ? Array.IndexOf(Units, source) : -1;
            Units[Me].NetLastAttacker = (short)killer;
            if (killer >= 0) Kills[killer, Me]++;
            var row = new short[8];
            for (int v = 0; v < Ids.Length && v < 8; v++) row[v] = Kills[v, Me];
            // Sent reliably, because this row goes out only here and is not repeated with later
            // updates.
            Send(0, EncodeKills(row, Ids.Length), reliable: true);
            RecountScores();
            if (!_wasDead[Me])
            {
                _wasDead[Me] = true;
                if (killer < 0 || killer == Me)
                    Say("'" + NameOf(Me) + "' destroyed.");
                else
                    Say("'" + NameOf(Me) + "' destroyed by '" + NameOf(killer) + "'.");
            }
            // Starts the timer that UpdateRegeneration checks.
            _deadAt = _now;
        }
        public void LocalHit(Mw2MechCombat source)
        {
            int killer = source != null ? Array.IndexOf(Units, source) : -1;
            // An unknown source leaves the last attacker as it was; the stored value goes out with
            // each state.
            if (killer >= 0) Units[Me].NetLastAttacker = (short)killer;
        }

        void RecountScores()
        {
            var teams = new int[8];
            // A slot with no unit gets its own index as team, so it shares a team with no one
            // else.
            for (int i = 0; i < Units.Length; i++) teams[i] = Units[i] != null ? Units[i]!.Team : i;
            NetPackets.Scores(Kills, teams, Units.Length, Scores);
        }

        int _deadAt = -1;
        void UpdateRegeneration()
        {
            // With regeneration on and this player dead, the prompt appears after 1086 ticks
            // (about 6 s), and from then on input command 103 calls RegenerateNow.
            if (_deadAt < 0 || !Regenerate) return;
            if (!WaitingToRegenerate && _now >= _deadAt + 1086)
                WaitingToRegenerate = true;
            if (WaitingToRegenerate && Mw2Input.Command(103))
                RegenerateNow();
        }

        public void RegenerateNow()
        {
            // Clears the death timer and the dead flag so the next state goes out alive, which
            // other players' ApplyState takes as a resurrection.
            WaitingToRegenerate = false;
            _deadAt = -1;
            _wasDead[Me] = false;
            Units[Me].NetRegenerate();
            Say("'" + NameOf(Me) + "' resurrected.");
        }

        public void LocalSuccess()
        {
            // Marks the local player as winner on every call, but SU is sent at most once, and not
            // at all after another player's SU arrived.
            WinnerIndex = Me;
            if (_successSent) return;
            _successSent = true;
            Send(0, EncodeTag("SU"), reliable: true);
        }

        public bool Chat(string text)
        {
            var message = EncodeChat(text);
            // Returns false without sending when EncodeChat gives no message; otherwise the text
            // is also shown locally for 724 ticks, about 4 s.
            if (message == null) return false;
            Send(0, message, reliable: true);
            Say(NameOf(Me) + ": " + text, 724);
            return true;
        }

        public void Leave()
        {
            // Runs at most once; later calls send nothing.
            if (_exitSent) return;
            _exitSent = true;
            // What this player sent and heard, and where every unit stands, for the log.
            Debug.Log($"MW2 net: leaving at frame {Time.frameCount} ({Time.realtimeSinceStartup:0.0} s): states sent {SentStates}, received {ReceivedStates}; "
                + $"fire sent {SentWeapons}, received {ReceivedWeapons}; units "
                + string.Join("; ", Units.Select((u, i) => u == null ? "-" : $"{NameOf(i)} at {u.transform.position} armour {u.Front.Sum()}+{u.Internal.Sum()} {(u.Destroyed ? "destroyed" : "standing")}")));
            Send(0, EncodeTag("SS"), reliable: true);
        }

        string _chatText = "";
        bool _chatOpen;
        void OnGUI()
        {
            if (WaitingToRegenerate)
                GUI.Label(new(20, 60, 600, 24), Mw2Lang.Tr("Press SPACEBAR to regenerate, or ESC to exit"));
            if (!Started)
                GUI.Label(new(20, 60, 600, 24), Mw2Lang.Tr("Waiting for remote players..."));
            // Return opens the chat box, and Use marks the event as used, so the same keypress no
            // longer counts as a KeyDown in the send check below.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return
                && !_chatOpen)
            {
                _chatOpen = true;
                Event.current.Use();
            }
            if (!_chatOpen) return;
            GUI.Label(new(20, 84, 600, 24),
                Mw2Lang.Tr("Communication  [Enter] Send to all, [Esc] to abort"));
            GUI.SetNextControlName("mw2chat");
            // Input is limited to 39 characters.
            _chatText = GUI.TextField(new(20, 108, 400, 24), _chatText, 39);
            GUI.FocusControl("mw2chat");
            // Return sends only non-empty text but closes the box either way; Escape discards the
            // text.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return)
            {
                if (_chatText.Length > 0) Chat(_chatText);
                _chatText = "";
                _chatOpen = false;
            }
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                _chatText = "";
                _chatOpen = false;
            }
        }
    }
}
