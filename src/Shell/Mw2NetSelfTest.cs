using System;
using System.Collections;
using System.Linq;
using System.Net;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>
    /// The net self-test (`--mw2-net-test`): a host and a joiner on this machine talk over
    /// 127.0.0.1. First the bare transport (join, then one reliable and one unreliable packet
    /// each way), then the lobby (both in the room, chat each way, ready, launch). Each step is
    /// logged; the Player quits with 0 when every step passed and 1 at the first that did not.
    /// </summary>
    public sealed class Mw2NetSelfTest : MonoBehaviour
    {
        /// <summary>Wall-clock seconds a step may take before the test fails.</summary>
        const float StepSeconds = 10f;

        NetTransport _host, _joiner;
        NetLobbySession _hostLobby, _joinerLobby;
        string _failure;

        private IEnumerator Start()
        {
            yield return Transport();
            if (_failure == null) yield return Lobby();
            Close();
            if (_failure != null)
            {
                Debug.LogError("MW2 net self-test: FAIL: " + _failure);
                Application.Quit(1);
            }
            else
            {
                Debug.Log("MW2 net self-test: PASS");
                Application.Quit(0);
            }
        }

        private void OnDestroy() => Close();

        /// <summary>Join over loopback, then a reliable and an unreliable packet each way.</summary>
        IEnumerator Transport()
        {
            _host = new NetTransport("Host");
            _host.Host("Self-test room", 2);
            _joiner = new NetTransport("Joiner");
            _joiner.Join(new IPEndPoint(IPAddress.Loopback, _host.Port));
            yield return Until("the joiner is welcomed", () =>
            {
                _host.Poll(Time.realtimeSinceStartup); _joiner.Poll(Time.realtimeSinceStartup);
                return _joiner.RefuseReason == null && _joiner.MyId != NetTransport.NoId
                    && _host.NumPlayers == 2 && _joiner.NumPlayers == 2;
            });
            if (_failure != null) yield break;
            if (_joiner.RefuseReason != null) { _failure = "refused: " + _joiner.RefuseReason; yield break; }
            Debug.Log($"MW2 net self-test: joined on port {_host.Port} as player {_joiner.MyId} of host {_joiner.HostId}");

            foreach (bool reliable in new[] { true, false })
            {
                byte[] up = { (byte)'U', (byte)'P', reliable ? (byte)1 : (byte)0 };
                byte[] down = { (byte)'D', (byte)'N', reliable ? (byte)1 : (byte)0 };
                _joiner.Send(_joiner.HostId, up, up.Length, reliable);
                _host.Send(_joiner.MyId, down, down.Length, reliable);
                bool gotUp = false, gotDown = false;
                yield return Until((reliable ? "reliable" : "unreliable") + " packets both ways", () =>
                {
                    _host.Poll(Time.realtimeSinceStartup); _joiner.Poll(Time.realtimeSinceStartup);
                    gotUp |= Arrived(_host, _joiner.MyId, up);
                    gotDown |= Arrived(_joiner, _host.MyId, down);
                    return gotUp && gotDown;
                });
                if (_failure != null) yield break;
            }
            Close();
        }

        /// <summary>Both players in one room, a chat line each way, then ready and launch.</summary>
        IEnumerator Lobby()
        {
            _host = new NetTransport("Host");
            _host.Host("Self-test room", 2);
            _hostLobby = new NetLobbySession(_host);
            _hostLobby.OpenHost("TEST", 0, false);
            _joiner = new NetTransport("Joiner");
            _joiner.Join(new IPEndPoint(IPAddress.Loopback, _host.Port));
            _joinerLobby = new NetLobbySession(_joiner);
            yield return Until("both players in the room", () =>
            {
                PollLobbies();
                return _hostLobby.Room.Players.Count == 2 && _joinerLobby.Room.Players.Count == 2;
            });
            if (_failure != null) yield break;

            _joinerLobby.Chat("hello host");
            _hostLobby.Chat("hello joiner");
            yield return Until("chat both ways", () =>
            {
                PollLobbies();
                return _hostLobby.ChatLines.Contains("Joiner: hello host")
                    && _joinerLobby.ChatLines.Contains("Host: hello joiner");
            });
            if (_failure != null) yield break;

            _hostLobby.SetReady(true);
            _joinerLobby.SetReady(true);
            yield return Until("both launch", () =>
            {
                PollLobbies();
                return _hostLobby.Launch && _joinerLobby.Launch;
            });
        }

        void PollLobbies()
        {
            _hostLobby.Poll(Time.realtimeSinceStartup);
            _joinerLobby.Poll(Time.realtimeSinceStartup);
            if (_joinerLobby.Lost) _failure = "the joiner lost the session: " + _joinerLobby.LostReason;
        }

        /// <summary>Reads what has arrived and tells whether the expected packet from that player
        /// was among it; the transport's own notices (from 0) are passed over.</summary>
        static bool Arrived(NetTransport net, ushort sender, byte[] expected)
        {
            bool found = false;
            while (net.Receive(out ushort from, out byte[] data))
                if (from == sender && data.SequenceEqual(expected)) found = true;
            return found;
        }

        /// <summary>Runs the check once a frame until it holds; a step that does not hold within
        /// StepSeconds, or that set a failure, fails the test.</summary>
        IEnumerator Until(string step, Func<bool> check)
        {
            float end = Time.realtimeSinceStartup + StepSeconds;
            while (_failure == null && !check())
            {
                if (Time.realtimeSinceStartup > end) { _failure = "timed out waiting for " + step; yield break; }
                yield return null;
            }
            if (_failure == null) Debug.Log("MW2 net self-test: ok: " + step);
        }

        void Close()
        {
            _host?.Dispose(); _joiner?.Dispose();
            _host = _joiner = null; _hostLobby = _joinerLobby = null;
        }
    }
}
