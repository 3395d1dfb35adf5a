using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MW2.Formats;
using MW2.Shell;
using SampleGame;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The net game on this machine over 127.0.0.1: the lobby round, the battle's packets, the self-test.</summary>
    [Collection("Engine")]
    public class NetJobsTests : IDisposable
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        readonly string _folder = PlayerRun.NewFolder();

        public NetJobsTests()
        {
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            Directory.Delete(_folder, true);
        }

        static float Now => (float)Clock.Elapsed.TotalSeconds;

        /// <summary>Runs the step until the condition holds; ten seconds of wall clock at most.</summary>
        static void Until(Func<bool> done, Action step)
        {
            float end = Now + 10f;
            while (!done())
            {
                Assert.True(Now < end, "timed out");
                step();
                Thread.Sleep(1);
            }
        }

        static void PollUntil(Func<bool> done, params NetLobbySession[] lobbies)
        {
            Until(done, () =>
            {
                foreach (NetLobbySession lobby in lobbies) lobby.Poll(Now);
            });
        }

        /// <summary>The fingerprint of a mods folder holding one mod, netextra version 1.</summary>
        string OtherMods()
        {
            string mod = Path.Combine(_folder, "mods", "netextra");
            Directory.CreateDirectory(mod);
            File.WriteAllText(Path.Combine(mod, "mod.json"), "{ \"id\": \"netextra\", \"name\": \"Net extra\", \"version\": \"1\", \"api\": 1 }");
            return ModCatalog.Load(Path.Combine(_folder, "mods"), null).Fingerprint();
        }

        [Fact]
        public void Lobby_TheHostRefusesAWrongPasswordAndOtherModsThenBothReadyLaunchAndAgreeOnTheRoster()
        {
            SampleFolder.Write(_folder);
            using var prj = new PrjArchive(Path.Combine(_folder, "MW2.PRJ"));
            var mechs = new NetMechTable(prj);
            NetMission mission = NetMission.Load(Path.Combine(_folder, "MISSIONS", SampleNet.MissionFile));
            string mods = Mw2Mods.Catalog.Fingerprint();

            // As the lobby hosts: the callsign's room, the mission's player limit, the password; the
            // host drives the second chassis.
            using var host = new NetTransport("Alpha") { ModSet = mods };
            host.Host("Alpha's Ready Room", mission.Modes[0].MaxPlayers, "secret");
            var hostLobby = new NetLobbySession(host) { WantMech = 1 << 7 };
            hostLobby.OpenHost(mission.Prefix, 1, mission.Modes[0].Team != 0);
            var at = new IPEndPoint(IPAddress.Loopback, host.Port);

            foreach (var (password, modSet, reason) in new[]
            {
                ("wrong", mods, "Incorrect password!"),
                ("secret", OtherMods(), "Different mods: you have netextra 1."),
            })
            {
                using var refused = new NetTransport("Charlie") { ModSet = modSet };
                refused.Join(at, password);
                var lobby = new NetLobbySession(refused);
                PollUntil(() => refused.RefuseReason != null, hostLobby, lobby);
                Assert.Equal(reason, refused.RefuseReason);
                Assert.Single(hostLobby.Room.Players);
            }

            using var guest = new NetTransport("Bravo") { ModSet = mods };
            guest.Join(at, "secret");
            var guestLobby = new NetLobbySession(guest);
            // The guest takes the room, then asks for its own mech (the first chassis).
            PollUntil(() => guestLobby.Room.Players.Count == 2 && hostLobby.Room.Players.Count == 2
                && hostLobby.Room.Players[1].Mech == 0, hostLobby, guestLobby);
            Assert.Equal(mission.Prefix, guestLobby.Room.Mission);

            hostLobby.SetReady(true);
            guestLobby.SetReady(true);
            PollUntil(() => hostLobby.Launch && guestLobby.Launch, hostLobby, guestLobby);
            Assert.False(host.AcceptNewPlayers);
            using (var late = new NetTransport("Delta") { ModSet = mods })
            {
                late.Join(at, "secret");
                PollUntil(() => late.RefuseReason != null, hostLobby, new NetLobbySession(late));
                Assert.Equal("Sorry, that game is full.", late.RefuseReason);
            }

            // Both build the battle from the same roster, each with its own unit local.
            foreach (var (lobby, local) in new[] { (hostLobby, "Alpha"), (guestLobby, "Bravo") })
            {
                List<NetRoster.Unit> units = lobby.Units(mechs, prj);
                Assert.Equal(new[] { "Alpha SMB00STD", "Bravo SMA00STD" }, units.Select(u => u.Pilot + " " + u.Mek));
                Assert.Equal(local, Assert.Single(units, u => u.Local).Pilot);
            }
        }

        static readonly IList<WeaponDef> Table = new List<WeaponDef>
        {
            new WeaponDef { Name = "None" }, new WeaponDef { Name = "Laser", Flags = 4, Burst = 1, RangeMeters = 300 },
        };

        static readonly byte[] Mek = MekImage.Write(50,
            new[] { 3, 4, 5, 4, 2, 2, 4, 4 }, new[] { 0, 2, 3, 2, 0, 0, 0, 0 }, new[] { 3, 10, 12, 10, 4, 4, 8, 8 },
            new[] { null, null, new[] { 100 }, null, null, null, null, null }, new int[8], new[] { 100 }, "TST00STD");

        /// <summary>One player's battle: its own unit and the other's, each on its team, under Mw2NetGame.</summary>
        static (Mw2NetGame Game, Mw2MechCombat[] Units) Battle(string name, NetTransport net, NetRoom room)
        {
            var units = new Mw2MechCombat[2];
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject(name + " unit " + i);
                go.transform.position = new Vector3(0f, 0f, i * 120f);
                bool own = room.Players[i].Id == net.MyId;
                Mw2MechCombat.Setup(go, MekLoadout.Decode(Mek), Table, own ? 0 : 1, own, "Unit " + i);
                units[i] = go.GetComponent<Mw2MechCombat>();
                units[i].Team = i;
            }
            return (Mw2NetGame.Begin(new GameObject(name), net, room, units), units);
        }

        [Fact]
        public void Battle_StatesFireKillsAndLeavingGoBetweenThePlayers()
        {
            using var host = new NetTransport("Alpha");
            host.Host("Alpha's Ready Room", 2);
            using var guest = new NetTransport("Bravo");
            guest.Join(new IPEndPoint(IPAddress.Loopback, host.Port));
            Until(() => host.NumPlayers == 2 && guest.NumPlayers == 2, () => { host.Poll(Now); guest.Poll(Now); });
            var room = new NetRoom { Mission = SampleNet.Prefix };
            room.Players.Add(new NetRoom.Player { Id = host.MyId });
            room.Players.Add(new NetRoom.Player { Id = guest.MyId });
            var (a, aUnits) = Battle("Alpha", host, room);
            var (b, bUnits) = Battle("Bravo", guest, room);
            Action frame = () => PlayerLoop.Step();

            // The host says LA until every client answers GO; then both play.
            Until(() => a.Started && b.Started, frame);
            Assert.Contains("Battle begins", b.Messages);

            // DA: each player's own unit as it stands shows on the other's screen.
            aUnits[0].Front[2] = 1;
            Until(() => bUnits[0].Front[2] == 1, frame);
            Assert.True(a.SentStates > 0 && b.ReceivedStates > 0);

            // WE: a pull of the trigger fires the same weapon on the other's copy.
            a.MarkFired(0);
            Until(() => b.ReceivedWeapons == 1, frame);
            Assert.Equal(1, bUnits[0].NetFireOrders);

            // KI: the victim counts the kill and sends its column; both score it for the killer.
            b.LocalDied(bUnits[0]);
            Until(() => a.Kills[0, 1] == 1, frame);
            Assert.Contains("'Bravo' destroyed by 'Alpha'.", b.Messages);
            Assert.Equal(new short[] { 1, 0 }, new[] { a.Scores[0], a.Scores[1] });
            Assert.Equal(new short[] { 1, 0 }, new[] { b.Scores[0], b.Scores[1] });

            // SS: leaving takes the player's unit out of the other's battle; the scores follow.
            b.Leave();
            Until(() => a.Messages.Contains("'Bravo' exited the game."), frame);
            Assert.True(aUnits[1].Destroyed);
            Assert.Equal(new[] { "This mission has not yet been completed.", "Alpha killed Bravo once.", "Bravo never killed Alpha.", "Alpha: 1", "Bravo: 0" },
                Mw2NetShell.ScoresText(a).Split('\n'));
        }

        [Fact]
        public void Transport_AfterTheHostLeavesTheNewHostStillHearsAPlayerOnceTheRosterChanges()
        {
            using var host = new NetTransport("Alpha");
            host.Host("Alpha's Ready Room", 4);
            var players = new[] { new NetTransport("Bravo"), new NetTransport("Charlie"), new NetTransport("Delta") };
            var all = players.Prepend(host).ToArray();
            Action poll = () => { foreach (NetTransport t in all) t.Poll(Now); };
            try
            {
                foreach (NetTransport p in players)
                {
                    p.Join(new IPEndPoint(IPAddress.Loopback, host.Port));
                    Until(() => p.MyId != NetTransport.NoId, poll);
                }
                Until(() => all.All(t => t.NumPlayers == 4), poll);
                // Alpha leaves and Bravo takes over; then Delta leaves, so Bravo sends Charlie the roster.
                host.Close();
                Until(() => players.All(p => p.HostId == players[0].MyId), poll);
                players[2].Close();
                Until(() => players[0].NumPlayers == 2 && players[1].NumPlayers == 2, poll);
                float settle = Now + 0.3f;
                Until(() => Now >= settle, poll);
                players[1].Send(players[0].MyId, new byte[] { 7 }, 1, true);
                byte[] got = null;
                Until(() => players[0].Receive(out _, out got) && got[0] == 7, poll);
            }
            finally { foreach (NetTransport p in players) p.Dispose(); }
        }

        /// <summary>Starts the Player on its own, as PlayerRun does, without waiting for it.</summary>
        static Process Start(string home, string script, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string a in args.Concat(new[] { "--input", script, "-logFile", Path.Combine(home, "player.log"), "-batchmode" }))
                info.ArgumentList.Add(a);
            info.Environment["HOME"] = home;
            info.Environment.Remove("MW2_GAME_FOLDER");
            Process p = Process.Start(info);
            p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();
            return p;
        }

        static string Log(string home)
        {
            string path = Path.Combine(home, "player.log");
            if (!File.Exists(path)) return "";
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        /// <summary>Device script lines: the verb at every step frames from first to last.</summary>
        static IEnumerable<string> Every(int first, int step, int last, string verb)
        {
            for (int f = first; f <= last; f += step) yield return f + " " + verb;
        }

        [Fact]
        public void TwoPlayers_JoinReadyLaunchFightAndReachTheScoresOverLoopback()
        {
            SampleFolder.Write(_folder);
            var homes = new[] { Path.Combine(_folder, "a"), Path.Combine(_folder, "b") };
            foreach (string home in homes) Directory.CreateDirectory(home);
            // Frames run unthrottled, so each script repeats its presses: the guest knocks with a
            // wrong password, then keeps trying the right one and pressing ready (neither button is
            // there once it is in the room, or ready); the host readies only from frame 60000, long
            // after the guest is in (a host alone would launch alone). The host's mech faces the
            // guest's and fires every 30 frames; the guest walks and fires every 120.
            string a = Path.Combine(homes[0], "input.txt"), b = Path.Combine(homes[1], "input.txt");
            File.WriteAllLines(a, new[] { "2 field 0 Alpha", "3 button Select", "6 field 1 secret", "7 button Host a game." }
                .Concat(Every(60000, 5000, 800000, "button Click here when you are ready to launch."))
                .Concat(Every(60015, 30, 800000, "key Return")));
            File.WriteAllLines(b, new[] { "2 field 0 Bravo", "3 button Select", "6 field 1 wrong", "7 button Join the currently selected room.", "30 down W" }
                .Concat(Every(1000, 5000, 800000, "field 1 secret"))
                .Concat(Every(1000, 5000, 800000, "button Join the currently selected room."))
                .Concat(Every(1000, 5000, 800000, "button Click here when you are ready to launch."))
                .Concat(Every(1015, 120, 800000, "key Return")));
            using Process guest = Start(homes[1], b, "--game-folder", _folder, "--mw2-net");
            using Process host = Start(homes[0], a, "--game-folder", _folder, "--mw2-net");
            try
            {
                float end = Now + 90f;
                while (Now < end && !homes.All(h => Log(h).Contains("MercNet: scores")) && !host.HasExited && !guest.HasExited)
                    Thread.Sleep(200);
            }
            finally
            {
                foreach (Process p in new[] { host, guest })
                    if (!p.HasExited) p.Kill(true);
            }
            string hostLog = Log(homes[0]), guestLog = Log(homes[1]);
            Assert.True(homes.All(h => Log(h).Contains("MercNet: scores")), string.Join("\n", (hostLog + "\n----\n" + guestLog)
                .Split('\n').Where(l => l.StartsWith("MercNet") || l.StartsWith("MW2 net") || l.StartsWith("----"))));
            Assert.Contains("MercNet: refused: Incorrect password!", guestLog);
            Assert.Contains("MercNet: launched net1 as player 1 of 2, 2 units", hostLog);
            Assert.Contains("MercNet: launched net1 as player 2 of 2, 2 units", guestLog);
            foreach (string log in new[] { hostLog, guestLog })
            {
                Assert.Contains("MW2 net: Battle begins", log);
                Assert.Contains("MW2 net: 'Bravo' destroyed by 'Alpha'.", log);
                Assert.Contains("MercNet: scores\nThis mission has not yet been completed.\nAlpha killed Bravo once.", log.Replace("\r", ""));
            }
            // The host saw the guest walk from its start, 120 m away, and the guest saw the host fire.
            Assert.Matches(@"Bravo at \(0\.00, 0\.00, (\d|1[01])\d\.\d\d\)", hostLog);
            Assert.Matches(@"fire sent \d+, received [1-9]", guestLog);
        }

        [Fact]
        public void SelfTest_TheNetSelfTestPassesAndEndsTheProgramWithCode0()
        {
            SampleFolder.Write(_folder);
            string home = Path.Combine(_folder, "home");
            Directory.CreateDirectory(home);
            var (code, log) = PlayerRun.Run(home, null, "--game-folder", _folder, "--mw2-net", "--mw2-net-test", "-batchmode");
            Assert.Contains("MW2 net self-test: ok: both launch", log);
            Assert.Contains("MW2 net self-test: PASS", log);
            Assert.Equal(0, code);
        }
    }
}
