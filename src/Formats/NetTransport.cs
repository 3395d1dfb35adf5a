/*
 * Runs a game session over one UDP socket. Every datagram starts with an 11-byte header (magic,
 * kind, from, to, sequence), and Handle dispatches on the kind byte. A joiner repeats a hello
 * until the host answers with a welcome carrying its new id and a tab-separated roster; after
 * that, every peer knows every other peer's address and sends to it directly. Reliable data gets a
 * per-peer sequence number, waits in the sender's Unacked list until acked, and is resent every
 * quarter second, while the receiver holds out-of-order packets in Early and releases them in
 * order. Poll must be called regularly with a rising time, since it alone reads the socket, sends
 * hellos and keepalives, resends and drops silent peers; Receive drains what Poll queued, with
 * sender 0 marking the transport's own arrive and leave notices.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// The internet transport: UDP datagrams carrying the engine's own packets plus
    /// virtual connections on top, because UDP on its own has neither reliability
    /// nor anything that listens after the first packet. A session is one host and up to
    /// eight players; ids climb from 1.
    ///
    /// Header: magic "M2", packet kind, from, to (64001 = none), a sequence number for
    /// reliable packets (0 = unreliable), and then the engine's packet.
    /// </summary>
    public sealed class NetTransport : IDisposable
    {
        /// <summary>
        /// MyId and HostId hold this sentinel until Host or a welcome, and MyId holds it again
        /// after Close.
        /// </summary>
        public const ushort NoId = 64001;
        /// <summary>
        /// A host has to be bound to this port for Enumerate's broadcast to reach it, since the
        /// broadcast goes only here.
        /// </summary>
        public const int DefaultPort = 21157;
        // Fifteen seconds of silence and the player is gone.
        public const float PeerTimeout = 15.0f;
        /// <summary>
        /// Each Poll resends any unacked reliable datagram whose last send is at least this old.
        /// </summary>
        public const float ResendSeconds = 0.25f;
        /// <summary>
        /// Join backdates the last hello by this much, so the first Poll sends one at once.
        /// </summary>
        public const float HelloSeconds = 0.5f;

        // Magic, kind, from, to and sequence.
        const int HeaderSize = 2 + 1 + 2 + 2 + 4;
        /// <summary>
        /// Only data can carry a nonzero sequence; every other kind goes out with 0 and is never
        /// acked.
        /// </summary>
        const byte KindData = 0;        // the engine's packets
        const byte KindAck = 1;
        const byte KindHello = 2;       // → host: name, password, mods
        const byte KindWelcome = 3;     // → joiner: its id and the roster
        const byte KindPlayers = 4;     // → everyone: the roster
        const byte KindBye = 5;
        const byte KindRefuse = 6;      // → joiner: why
        const byte KindEnum = 7;        // enumeration broadcast
        const byte KindSession = 8;     // → enumerator: one hosted game
        /// <summary>
        /// Sent once a second to each peer so that its LastHeard stays fresh while there is no
        /// data.
        /// </summary>
        const byte KindKeep = 9;        // nothing to say, but still here

        public string MyName { get; }
        public ushort MyId { get; private set; } = NoId;
        public ushort HostId { get; private set; } = NoId;
        /// <summary>
        /// The MyId check makes this false before hosting or joining, when both ids are still NoId.
        /// </summary>
        public bool IsHost => MyId != NoId && MyId == HostId;

        /// <summary>
        /// ModSet goes out in hellos, and the host compares it with each joiner's set.
        /// </summary>
        public string SessionName = "", ModSet = "";
        public int MaxPlayers = 8;
        /// <summary>
        /// Clearing this shuts out new players without changing MaxPlayers; a player already in
        /// _peers is still welcomed again.
        /// </summary>
        public bool AcceptNewPlayers = true;
        public string Password = "";
        /// <summary>
        /// Set from a refuse packet and cleared by Join.
        /// </summary>
        public string RefuseReason { get; private set; }

        /// <summary>
        /// Reads the port actually bound, which is how a transport made with port 0 learns which
        /// one it got.
        /// </summary>
        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
        // Who enumeration has heard of: the name a host announces and where to join.
        public sealed class Session
        {
            public string Name;
            public IPEndPoint Host;
            public int Players, MaxPlayers;
        }
        /// <summary>
        /// Cleared by each Enumerate and refilled as hosts reply, one entry per replying address.
        /// </summary>
        public IReadOnlyList<Session> Sessions => _sessions;
        readonly List<Session> _sessions = new List<Session>();
        /// <summary>
        /// Includes this machine, since Host and the welcome both add an entry for MyId.
        /// </summary>
        public int NumPlayers => _peers.Count;
        public IEnumerable<ushort> PlayerIds => _peers.Keys;
        public string PlayerName(ushort id) => _peers.TryGetValue(id, out Peer p) ? p.Name : null;

        readonly UdpClient _udp;
        readonly Dictionary<ushort, Peer> _peers = new Dictionary<ushort, Peer>();
        /// <summary>
        /// Delivered packets and transport notices wait here for Receive; notices use sender 0.
        /// </summary>
        readonly Queue<(ushort from, byte[] data)> _inbox = new Queue<(ushort, byte[])>();
        ushort _nextId = 1;
        float _now, _lastHello, _lastKeep;
        IPEndPoint _hostEnd;
        /// <summary>
        /// True from Join until a welcome or a refuse arrives; while it is set, Poll keeps sending
        /// hellos.
        /// </summary>
        bool _joining;

        /// <summary>
        /// One known player. This machine's own entry has no End, and every loop that sends skips
        /// peers without one.
        /// </summary>
        sealed class Peer
        {
            public ushort Id;
            public string Name;
            public IPEndPoint End;
            public float LastHeard;
            /// <summary>
            /// Both counters start at 1 because sequence 0 marks an unreliable packet.
            /// </summary>
            public uint NextSend = 1;
            public uint NextReceive = 1;
            /// <summary>
            /// Reliable packets that arrived ahead of NextReceive, keyed by sequence until the gap
            /// before them fills.
            /// </summary>
            public readonly Dictionary<uint, byte[]> Early = new Dictionary<uint, byte[]>();
            /// <summary>
            /// Whole datagrams, header included, so a resend is a plain copy.
            /// </summary>
            public readonly List<Pending> Unacked = new List<Pending>();
        }
        /// <summary>
        /// Sent is the time of the last send or resend, which Poll compares with ResendSeconds.
        /// </summary>
        sealed class Pending { public uint Sequence; public byte[] Datagram; public float Sent; }

        public NetTransport(string name, int port = 0)
        {
            MyName = name;
            _udp = new UdpClient(AddressFamily.InterNetwork);
            // The port is not shared with any other socket.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);

            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, port)); // 0 = any free one
            _udp.EnableBroadcast = true;
            // Windows turns a port-unreachable into an error on the next receive; this
            // switches that off where the platform supports it.
            try { _udp.Client.IOControl((IOControlCode)(-1744830452), new byte[] { 0 }, null); }
            catch (Exception) { }
        }

        /// <summary>Announce a game.</summary>
        public void Host(string sessionName, int maxPlayers, string password = "")
        {
            SessionName = sessionName; MaxPlayers = maxPlayers; Password = password ?? "";
            // The host takes the first id from _nextId, which is 1 on a fresh transport, and
            // joiners get the ids after it.
            MyId = HostId = _nextId++;
            // The host's own entry has no End, so its roster line has an empty address and joiners
            // use the address they knocked on.
            _peers[MyId] = new Peer { Id = MyId, Name = MyName };
        }

        public void Join(IPEndPoint host, string password = "")
        {
            Password = password ?? "";
            // Nothing is sent here; Poll sends the hellos to this address.
            _hostEnd = host;
            _joining = true;
            // With this value a first Poll at time 0 sends a hello at once, since 0 - (-0.5) = 0.5
            // reaches HelloSeconds.
            _lastHello = -HelloSeconds;
            RefuseReason = null;
        }

        /// <summary>
        /// Who is out there. The broadcast reaches a LAN; the directly-pointed addresses
        /// reach a game that is not on one.
        /// </summary>
        public void Enumerate(IEnumerable<IPEndPoint> direct = null)
        {
            _sessions.Clear();
            // A bare header from id 0. Any host that gets it answers with a session packet, which
            // Handle collects.
            byte[] request = Header(KindEnum, 0, 0, 0, 0);
            // A failed broadcast is ignored so that the direct addresses are still tried.
            try { _udp.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, DefaultPort)); }
            catch (SocketException) { }
            if (direct != null) foreach (IPEndPoint to in direct) Raw(request, to);
        }

        /// <summary>
        /// Send to a player, or to everyone with 0.
        /// </summary>
        public void Send(ushort to, byte[] data, int size, bool reliable)
        {
            // Nothing is sent before this machine has an id.
            if (MyId == NoId) return;
            foreach (Peer peer in _peers.Values)
            {
                // to 0 means everyone. This machine and peers whose address is not yet known are
                // skipped.
                if (peer.Id == MyId || (to != 0 && to != peer.Id) || peer.End == null) continue;
                // Each peer keeps its own counter, so one broadcast can carry different sequence
                // numbers to different peers.
                uint seq = reliable ? peer.NextSend++ : 0;
                byte[] datagram = Header(KindData, MyId, peer.Id, seq, size);
                // Copies size bytes, so data must hold at least that many.
                Buffer.BlockCopy(data, 0, datagram, HeaderSize, size);
                Raw(datagram, peer.End);
                // Kept until the peer's ack removes it, and resent by Poll until then.
                if (reliable) peer.Unacked.Add(new Pending { Sequence = seq, Datagram = datagram, Sent = _now });
            }
        }

        /// <summary>Everything that has arrived, in per-player order.</summary>
        public bool Receive(out ushort from, out byte[] data)
        {
            // Items come out in the order Handle queued them, which keeps each sender's reliable
            // packets in sequence.
            if (_inbox.Count > 0)
            {
                var item = _inbox.Dequeue();
                from = item.from; data = item.data; return true;
            }
            from = NoId; data = null; return false;
        }

        /// <summary>Read the socket, run the handshake, resend what was lost.</summary>
        public void Poll(float time)
        {
            _now = time;
            // Reads only while data is already waiting, so Poll does not block.
            while (_udp.Available > 0)
            {
                IPEndPoint end = new IPEndPoint(IPAddress.Any, 0);
                byte[] d;
                try { d = _udp.Receive(ref end); }
                catch (SocketException) { break; } // a port-unreachable from an earlier send
                // Drops anything shorter than a header or without the magic.
                if (d.Length < HeaderSize || d[0] != (byte)'M' || d[1] != '2') continue;
                Handle(d, end);
            }

            // Hellos repeat until a welcome or a refuse arrives, which covers both a lost hello
            // and a lost welcome.
            if (_joining && _now - _lastHello >= HelloSeconds)
            {
                _lastHello = _now;
                byte[] name = Encoding.ASCII.GetBytes(MyName ?? "");
                byte[] pass = Encoding.ASCII.GetBytes(Password);
                byte[] mods = Encoding.UTF8.GetBytes(ModSet ?? "");
                // The size field holds two bytes, so a set too large for it is replaced by a short
                // text.
                if (mods.Length > 65535) mods = Encoding.UTF8.GetBytes("too many mods");
                // Their name, the password and then the mod set, each with its own size.
                byte[] hello = Header(KindHello, 0, 0, 0, 2 + name.Length + pass.Length + 2 + mods.Length);
                // Layout: name length, password length, name, password, then the mods size low
                // byte first and the mods. Welcome parses the same order.
                hello[HeaderSize] = (byte)name.Length;
                hello[HeaderSize + 1] = (byte)pass.Length;
                Buffer.BlockCopy(name, 0, hello, HeaderSize + 2, name.Length);
                Buffer.BlockCopy(pass, 0, hello, HeaderSize + 2 + name.Length, pass.Length);
                int at = HeaderSize + 2 + name.Length + pass.Length;
                hello[at] = (byte)mods.Length; hello[at + 1] = (byte)(mods.Length >> 8);
                Buffer.BlockCopy(mods, 0, hello, at + 2, mods.Length);
                Raw(hello, _hostEnd);
            }

            // Keepalives, resends and timeouts all need an id.
            if (MyId == NoId) return;
            // _lastKeep starts at 0, so the first keepalive goes out once the time reaches 1.
            bool keep = _now - _lastKeep >= 1.0f;
            if (keep) _lastKeep = _now;
            List<ushort> silent = null;
            foreach (Peer peer in _peers.Values)
            {
                if (peer.Id == MyId || peer.End == null) continue;
                if (keep) Raw(Header(KindKeep, MyId, peer.Id, 0, 0), peer.End);
                foreach (Pending pending in peer.Unacked)
                    if (_now - pending.Sent >= ResendSeconds)
                    {
                        pending.Sent = _now;
                        Raw(pending.Datagram, peer.End);
                    }
                // Silent peers are only collected here, because Remove changes _peers, and a
                // Dictionary cannot change while it is being enumerated.
                if (_now - peer.LastHeard > PeerTimeout) (silent ??= new List<ushort>()).Add(peer.Id);
            }
            if (silent != null) foreach (ushort id in silent) Remove(id);
        }

        /// <summary>
        /// Handles one datagram that passed the magic check. A packet of any kind from a known id
        /// counts as hearing from that peer.
        /// </summary>
        void Handle(byte[] d, IPEndPoint end)
        {
            byte kind = d[2];
            ushort from = BitConverter.ToUInt16(d, 3), to = BitConverter.ToUInt16(d, 5);
            uint seq = BitConverter.ToUInt32(d, 7);
            if (from != 0 && _peers.TryGetValue(from, out Peer heard)) heard.LastHeard = _now;

            switch (kind)
            {
                case KindData:
                    // Drops data addressed to someone else or sent from an unknown id.
                    if (to != MyId || !_peers.TryGetValue(from, out Peer peer)) return;
                    byte[] packet = new byte[d.Length - HeaderSize];
                    Buffer.BlockCopy(d, HeaderSize, packet, 0, packet.Length);
                    // Unreliable packets skip both the ack and the ordering.
                    if (seq == 0) { _inbox.Enqueue((from, packet)); return; }
                    // The sender resends until an ack arrives, so a duplicate here means the
                    // earlier ack was lost.
                    Raw(Header(KindAck, MyId, from, seq, 0), end); // ack even a duplicate
                    // This packet was already delivered.
                    if (seq < peer.NextReceive) return;
                    peer.Early[seq] = packet;
                    // Releases the run of consecutive packets. Example: with NextReceive at 3,
                    // packet 4 waits in Early; when 3 arrives, both go to the inbox and
                    // NextReceive becomes 5.
                    while (peer.Early.TryGetValue(peer.NextReceive, out byte[] next))
                    {
                        peer.Early.Remove(peer.NextReceive++);
                        _inbox.Enqueue((from, next));
                    }
                    break;

                case KindAck:
                    // Removes the pending datagram with this sequence, which ends its resends.
                    if (_peers.TryGetValue(from, out Peer acked))
                        acked.Unacked.RemoveAll(p => p.Sequence == seq);
                    break;

                case KindHello:
                    if (IsHost) Welcome(d, end);
                    break;

                case KindWelcome: // ids, theirs and the host's; the roster follows
                    // Once joining is over, later welcomes answering repeated hellos are ignored.
                    if (!_joining) break;
                    _joining = false;
                    // The to field carries the id the host gave this machine, and from carries the
                    // host's id.
                    MyId = to;
                    HostId = from;
                    _peers[MyId] = new Peer { Id = MyId, Name = MyName };
                    // HostId is set first so that ApplyPlayers gives the host's entry the address
                    // this machine knocked on.
                    ApplyPlayers(d);
                    break;

                case KindPlayers:
                    // Roster updates are accepted only from the current host.
                    if (from == HostId) ApplyPlayers(d);
                    break;

                case KindRefuse:
                    _joining = false;
                    RefuseReason = Encoding.UTF8.GetString(d, HeaderSize, d.Length - HeaderSize);
                    break;

                case KindBye:
                    // Remove ignores unknown ids, so a repeated bye adds no second notice.
                    Remove(from);
                    break;

                case KindEnum:
                    // Only a host answers, with its player count, maximum and name separated by
                    // '|'.
                    if (IsHost)
                        Raw(Packet(KindSession, MyId, 0, Encoding.ASCII.GetBytes(
                            $"{_peers.Count}|{MaxPlayers}|{SessionName}")), end);
                    break;

                case KindSession:
                    // A limit of three parts lets the session name itself contain '|'.
                    string[] f = Encoding.ASCII.GetString(d, HeaderSize, d.Length - HeaderSize)
                        .Split(new[] { '|' }, 3);
                    if (f.Length != 3 || !int.TryParse(f[0], out int players)
                        || !int.TryParse(f[1], out int maxPlayers)) break;
                    // A host that answers twice replaces its earlier entry.
                    _sessions.RemoveAll(s => s.Host.Equals(end));
                    _sessions.Add(new Session { Host = end, Players = players,
                        MaxPlayers = maxPlayers, Name = f[2] });
                    break;
            }
        }

        // [name len][pass len][name][pass] then the mods with a two byte size.

        void Welcome(byte[] d, IPEndPoint end)
        {
            // Runs on the host for each hello. It refuses the player, admits a new one, or, for an
            // address already known, repeats the welcome. A hello too short for its two length
            // bytes, or for its stated name and password, is dropped without a reply.
            if (d.Length < HeaderSize + 2) return;
            int nameLen = d[HeaderSize], passLen = d[HeaderSize + 1];
            if (HeaderSize + 2 + nameLen + passLen > d.Length) return;
            string name = Encoding.ASCII.GetString(d, HeaderSize + 2, nameLen);
            string pass = Encoding.ASCII.GetString(d, HeaderSize + 2 + nameLen, passLen);
            int at = HeaderSize + 2 + nameLen + passLen;
            string modSet = "";
            // The mod part is optional. If its size field is missing or claims more bytes than are
            // there, the joiner's set is taken as empty.
            if (at + 2 <= d.Length)
            {
                int n = d[at] | (d[at + 1] << 8);
                if (at + 2 + n <= d.Length) modSet = Encoding.UTF8.GetString(d, at + 2, n);
            }

            Peer joiner = null;
            // A joiner whose welcome was lost keeps sending hellos; matching on the address gives
            // it the same id again instead of a new one.
            foreach (Peer p in _peers.Values) if (p.End != null && p.End.Equals(end)) joiner = p;
            if (joiner == null)
            {
                // Checks run in the order password, room, mods, and the first one to fail sends
                // its refusal; no id is used up by a refusal.
                if (pass != Password)
                {
                    Raw(Packet(KindRefuse, MyId, 0, Encoding.ASCII.GetBytes("Incorrect password!")), end);
                    return;
                }
                // The count includes the host's own entry, so MaxPlayers 8 admits seven joiners.
                if (_peers.Count >= MaxPlayers || !AcceptNewPlayers)
                {
                    Raw(Packet(KindRefuse, MyId, 0, Encoding.ASCII.GetBytes("Sorry, that game is full.")), end);
                    return;
                }
                // A non-null result becomes the refusal text; null lets the player in.
                string difference = ModCatalog.Difference(ModSet, modSet);
                if (difference != null)
                {
                    Raw(Packet(KindRefuse, MyId, 0, Encoding.UTF8.GetBytes(difference)), end);
                    return;
                }
                // The new player counts as heard now, so its timeout starts from this moment.
                joiner = new Peer { Id = _nextId++, Name = name, End = end, LastHeard = _now };
                _peers[joiner.Id] = joiner;
                _inbox.Enqueue((0, System(12644, joiner.Id))); // "d1": a player has arrived
            }

            // The joiner gets the full roster in its welcome, and every other remote player gets
            // it as an update. Neither is sent reliably; a lost welcome is repaired by the next
            // hello.
            Raw(Packet(KindWelcome, MyId, joiner.Id, PlayersBody()), end);
            byte[] roster = PlayersBody();
            foreach (Peer p in _peers.Values)
                if (p.Id != MyId && p.End != null && p.Id != joiner.Id)
                    Raw(Packet(KindPlayers, MyId, p.Id, roster), p.End);
        }

        /// <summary>
        /// One line per player, with id, name and address separated by tabs, such as
        /// "3\tname\taddress:port\n"; the sender's own line has an empty address.
        /// </summary>
        byte[] PlayersBody()
        {
            // Everyone's id, name and address; the addresses tell every joiner where
            // the other players live.
            var sb = new StringBuilder();
            foreach (Peer p in _peers.Values)
                sb.Append(p.Id).Append('\t').Append(p.Name).Append('\t')
                  .Append(p.End != null ? p.End.ToString() : "").Append('\n');
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Makes _peers match a roster from the host: it adds unknown ids with an arrive notice,
        /// sets addresses, and then removes every id the roster left out.
        /// </summary>
        void ApplyPlayers(byte[] d)
        {
            var present = new HashSet<ushort>();
            foreach (string line in Encoding.ASCII.GetString(d, HeaderSize,
                         d.Length - HeaderSize).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = line.Split('\t');
                // Malformed lines are skipped, so their ids count as absent.
                if (f.Length < 3 || !ushort.TryParse(f[0], out ushort id)) continue;
                present.Add(id);
                // This machine's own line changes nothing, but its id still counts as present.
                if (id == MyId) continue;
                if (!_peers.TryGetValue(id, out Peer peer))
                {
                    peer = new Peer { Id = id, Name = f[1], LastHeard = _now };
                    _peers[id] = peer;
                    // A player the host has let in.
                    _inbox.Enqueue((0, System(12644, id)));
                }
                if (id == HostId)
                    peer.End = _hostEnd; // the joiner already has the address it knocked on
                else if (f[2].Length > 0)
                {
                    // Splits at the last ':', which is where an IPEndPoint's text puts the port.
                    int port = f[2].LastIndexOf(':');
                    // An unreadable address leaves End as it was, but the id stays present and is
                    // not removed.
                    if (port < 0 || !IPAddress.TryParse(f[2].Substring(0, port), out IPAddress ip)
                        || !int.TryParse(f[2].Substring(port + 1), out int portNumber)
                        || portNumber < IPEndPoint.MinPort || portNumber > IPEndPoint.MaxPort) continue;
                    // A host on this machine says 127.0.0.1, which the other player
                    // cannot mean: it knocked from somewhere else.
                    if (IPAddress.IsLoopback(ip) && _hostEnd != null) ip = _hostEnd.Address;
                    peer.End = new IPEndPoint(ip, portNumber);
                }
            }
            var gone = new List<ushort>();
            // Ids are gathered first because Remove changes _peers.
            foreach (ushort id in _peers.Keys) if (!present.Contains(id)) gone.Add(id);
            foreach (ushort id in gone) Remove(id);
        }

        /// <summary>
        /// Drops a player and queues a leave notice. If it was the host, the lowest remaining id
        /// takes over; if this machine is host, it sends the new roster to the remaining players.
        /// </summary>
        void Remove(ushort id)
        {
            // Unknown ids stop here, so a bye, a timeout and a roster can all remove the same
            // player with only one notice.
            if (!_peers.Remove(id)) return;
            _inbox.Enqueue((0, System(12900, id))); // "d2": a player has left
            if (id == HostId)
            {
                // The lowest id left takes over.
                ushort next = NoId;
                // next starts at NoId, so with no players left HostId becomes NoId and _hostEnd
                // becomes null.
                foreach (ushort other in _peers.Keys) if (other < next) next = other;
                HostId = next;
                _hostEnd = _peers.TryGetValue(next, out Peer newHost) ? newHost.End : null;
                // Example: host 1 leaves players 2 and 3. Machine 2, whose _nextId is still 1
                // because it never hosted, becomes host and raises _nextId to 4, so the next
                // joiner reuses neither 2 nor 3.
                if (IsHost) // new ids carry on past every id still in use
                    foreach (ushort other in _peers.Keys) if (other >= _nextId) _nextId = (ushort)(other + 1);
            }
            else if (IsHost)
            {
                // The other players learn of the departure from this roster, and ApplyPlayers
                // removes the player on their side as well.
                byte[] roster = PlayersBody();
                foreach (Peer p in _peers.Values)
                    if (p.Id != MyId && p.End != null) Raw(Packet(KindPlayers, MyId, p.Id, roster), p.End);
            }
        }

        public void Close()
        {
            // Without an id there is no session to leave.
            if (MyId == NoId) return;
            foreach (Peer p in _peers.Values)
                if (p.Id != MyId && p.End != null)
                    Raw(Header(KindBye, MyId, p.Id, 0, 0), p.End);
            // Each bye is sent once and unreliably; a peer that misses it drops this machine after
            // PeerTimeout.
            _peers.Clear();
            MyId = NoId;
        }

        public void Dispose()
        {
            // Close runs first so that the byes go out while the socket is still open.
            Close();
            _udp.Close();
        }

        /// <summary>
        /// A notice from the transport itself: a two letter tag, then the player's id.
        /// </summary>
        static byte[] System(ushort tag, ushort id)
        {
            // Four bytes: the tag and then the id, each in BitConverter's machine order.
            byte[] b = new byte[4];
            Buffer.BlockCopy(BitConverter.GetBytes(tag), 0, b, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(id), 0, b, 2, 2);
            return b;
        }

        /// <summary>
        /// Returns the header followed by payload zero bytes for the caller to fill. From and to go
        /// low byte first, and the sequence goes through BitConverter.
        /// </summary>
        static byte[] Header(byte kind, ushort from, ushort to, uint seq, int payload)
        {
            byte[] d = new byte[HeaderSize + payload];
            d[0] = (byte)'M'; d[1] = (byte)'2'; d[2] = kind;
            d[3] = (byte)from; d[4] = (byte)(from >> 8);
            d[5] = (byte)to; d[6] = (byte)(to >> 8);
            Buffer.BlockCopy(BitConverter.GetBytes(seq), 0, d, 7, 4);
            return d;
        }

        /// <summary>
        /// Every packet built here carries sequence 0, so it is neither acked nor resent.
        /// </summary>
        static byte[] Packet(byte kind, ushort from, ushort to, byte[] payload)
        {
            byte[] d = Header(kind, from, to, 0, payload.Length);
            Buffer.BlockCopy(payload, 0, d, HeaderSize, payload.Length);
            return d;
        }

        /// <summary>
        /// Every send goes through here except Enumerate's broadcast.
        /// </summary>
        void Raw(byte[] d, IPEndPoint end)
        {
            try { _udp.Send(d, d.Length, end); }
            catch (SocketException) { } // an address that has gone; the timeout deals with it
        }
    }
}
