/*
 * Runs the pre-game lobby on top of NetTransport. The host holds the authoritative NetRoom,
 * applies 'SD' commands from itself and from clients, and pushes the encoded room out as 'ST'
 * packets; clients send commands and overwrite their Room from each 'ST'. Poll must be called
 * repeatedly: it drains received packets and handles joins ('d1'), leaves ('d2') and chat ('CH').
 * On the host it also rebroadcasts the room about once a second, and it finishes with the launch
 * check. Once set, Launch stays set, and Units then turns the final room into roster units.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// A lobby session over a transport. The host keeps the room, applies the players' commands and
    /// broadcasts the room; a client sends its commands to the host and takes the host's room. Chat goes
    /// to everyone. Launch turns true once every player in the room is ready and launching.
    /// </summary>
    public sealed class NetLobbySession
    {
        public readonly NetTransport Net;
        public readonly NetRoom Room = new NetRoom();
        public readonly List<string> ChatLines = new List<string>();
        public bool Launch { get; private set; }
        public bool Lost { get; private set; }
        public string LostReason { get; private set; }
        /// <summary>
        /// The mech this player wants, packed as chassis &lt;&lt; 7 | variant; Apply requests it
        /// again whenever the host's room shows something else.
        /// </summary>
        public ushort WantMech;

        /// <summary>
        /// Set by OpenHost and by any leave while hosting; until then the host ignores joins and
        /// sends no periodic room.
        /// </summary>
        private bool _hostOpened;
        /// <summary>
        /// Poll time of the last periodic broadcast; it starts at 0, so the first periodic
        /// broadcast waits until time passes 1.
        /// </summary>
        private float _lastStatus;

        public NetLobbySession(NetTransport net)
        {
            Net = net;
        }

        /// <summary>Opens a clean room with only the host in it.</summary>
        public void OpenHost(string mission, byte options, bool team, byte temperature = 0, byte gravity = 0, byte timeOfDay = 1)
        {
            Room.Mission = mission;
            Room.Options = options;
            // Bit 1 of RoomFlags marks a team game, as read by NetRoom.TeamGame.
            Room.RoomFlags = (byte)(team ? 2 : 0);
            Room.Temperature = temperature;
            Room.Gravity = gravity;
            Room.TimeOfDay = timeOfDay;
            Room.Players.Clear();
            // The host starts alone, with flags 0 (not ready, team 0) and its wanted mech.
            Room.Players.Add(new NetRoom.Player { Id = Net.MyId, Mech = WantMech });
            _hostOpened = true;
        }

        public void Command(int command, byte keep, params byte[] arguments)
        {
            // Builds the 13-byte 'SD' packet: the command at 2, keep at 6 and up to six argument
            // bytes from 7.
            byte[] c = NetRoom.Command(command, keep, arguments);
            if (Net.IsHost)
            {
                // The host applies its own command directly, read at offset 2 like a received
                // packet, and broadcasts only if the room accepted it.
                if (Room.ApplyCommand(Net.MyId, c, 2))
                {
                    BroadcastStatus();
                }
            }
            else if (Net.HostId != 64001)
            {
                // Clients only send; their Room changes when the host's next room broadcast
                // arrives.
                Net.Send(Net.HostId, c, c.Length, true);
            }
        }

        public void SetReady(bool ready)
        {
            Command(1, 0, (byte)(ready ? 1 : 0));
        }

        public void SetTeam(int team)
        {
            Command(0, 0, (byte)team);
        }

        public void SetMission(string mission)
        {
            // The mission code is always four bytes: "AB" becomes "AB" plus two zero bytes, and
            // longer names are cut to four characters.
            Command(5, 0, Encoding.ASCII.GetBytes(mission.PadRight(4, '\0').Substring(0, 4)));
        }

        public void SetOptions(byte bits, byte mask)
        {
            Command(6, 0, bits, mask);
        }

        public void SetMech(int chassis, int variant)
        {
            // Example: chassis 3 and variant 2 give 3 << 7 | 2 = 386 (0x182); only the low 13 bits
            // are kept in the room.
            WantMech = (ushort)((chassis << 7) | (variant & 0x7F));
            // The arguments land at packet bytes 7-12. ApplyCommand reads bytes 9-10 (zero here)
            // for the custom flag and bytes 11-12 for the mech, low byte first.
            Command(4, 0, 0, 0, 0, 0, (byte)WantMech, (byte)(WantMech >> 8));  // custom BattleMech off
        }

        public void Chat(string text)
        {
            byte[] body = Encoding.ASCII.GetBytes(text);
            // Three extra bytes hold the 'CH' tag plus a trailing zero, which receivers strip with
            // TrimEnd.
            byte[] b = new byte[body.Length + 3];
            b[0] = (byte)'C';
            b[1] = (byte)'H';
            Buffer.BlockCopy(body, 0, b, 2, body.Length);
            Net.Send(0, b, b.Length, true);
            // The sender's own line is added here, not from a received packet.
            ChatLines.Add(Net.MyName + ": " + text);
        }

        private void BroadcastStatus()
        {
            byte[] room = Room.Encode();
            // Encode leaves its first two bytes zero, so the packet is 'ST', two zero bytes, then
            // the room fields at NetRoom's offsets plus 2.
            byte[] b = new byte[room.Length + 2];
            b[0] = (byte)'S';
            b[1] = (byte)'T';
            Buffer.BlockCopy(room, 0, b, 2, room.Length);
            Net.Send(0, b, b.Length, true);
        }

        public void Poll(float time)
        {
            // The transport is polled first so that the loop below drains the packets it takes in
            // this tick.
            Net.Poll(time);
            ushort from;
            byte[] body;
            while (Net.Receive(out from, out body))
            {
                if (body.Length < 2)
                {
                    continue;
                }
                // Tags are read little-endian, so the characters 'S','T' give 0x5453 and 'd','1'
                // give 0x3164.
                ushort tag = BitConverter.ToUInt16(body, 0);
                if (tag == 0x3164) // 'd1'
                {
                    // A player joined: the host adds them and answers with the room.
                    if (Net.IsHost && _hostOpened)
                    {
                        ushort who = BitConverter.ToUInt16(body, 2);
                        if (Room.Find(who) < 0)
                        {
                            // A newcomer gets flags 0 and mech 0x1F80, which decodes to chassis 63
                            // and variant 0; the newcomer's own Apply then requests its wanted
                            // mech.
                            Room.Players.Add(new NetRoom.Player { Id = who, Mech = 0x1F80 });
                        }
                        BroadcastStatus();
                    }
                    continue;
                }
                if (tag == 0x3264) // 'd2'
                {
                    ushort who = BitConverter.ToUInt16(body, 2);
                    int i = Room.Find(who);
                    if (i >= 0)
                    {
                        Room.Players.RemoveAt(i);
                    }
                    // A client left with at most one player on the transport marks the session
                    // lost; Poll keeps running afterwards.
                    if (!Net.IsHost && Net.NumPlayers <= 1)
                    {
                        Lost = true;
                        LostReason = "Session lost.";
                    }
                    if (Net.IsHost)
                    {
                        // After a departure the host rebroadcasts the smaller room.
                        _hostOpened = true;
                        BroadcastStatus();
                    }
                    continue;
                }
                if (tag == 0x5453) // 'ST'
                {
                    // Packets shorter than the 2-byte tag plus a full room are dropped before
                    // decoding.
                    if (body.Length < 2 + NetRoom.Size)
                    {
                        continue;
                    }
                    if (!Net.IsHost)  // only clients take the host's room
                    {
                        Apply(NetRoom.Decode(body, 2));
                    }
                }
                else if (tag == 0x4453) // 'SD'
                {
                    // Only the host applies commands; 13 is the length that NetRoom.Command
                    // builds.
                    if (!Net.IsHost || body.Length < 13)
                    {
                        continue;
                    }
                    // ApplyCommand refuses senders that are not in the room, so no broadcast
                    // follows for them.
                    if (Room.ApplyCommand(from, body, 2))
                    {
                        BroadcastStatus();
                    }
                }
                else if (tag == 0x4843) // 'CH'
                {
                    ChatLines.Add(Net.PlayerName(from) + ": " + Encoding.ASCII.GetString(body, 2, body.Length - 2).TrimEnd('\0'));
                }
            }
            // The host re-announces the room every second.
            if (Net.IsHost && _hostOpened && time - _lastStatus > 1f)
            {
                _lastStatus = time;
                BroadcastStatus();
            }
            // This runs after every poll, including polls that received nothing.
            CheckLaunch();
        }

        private void Apply(NetRoom incoming)
        {
            Room.RoomFlags = incoming.RoomFlags;
            Room.Mission = incoming.Mission;
            Room.Options = incoming.Options;
            Room.Tonnage = incoming.Tonnage;
            Room.Temperature = incoming.Temperature;
            Room.Gravity = incoming.Gravity;
            Room.TimeOfDay = incoming.TimeOfDay;
            Room.LogoA = incoming.LogoA;
            Room.LogoB = incoming.LogoB;
            Room.Players.Clear();
            // The host's list replaces the local one wholesale, including this player's own flags.
            Room.Players.AddRange(incoming.Players);
            int me = Room.Find(Net.MyId);
            // If the host holds a different mech for this player, such as the 0x1F80 given at
            // join, the wanted mech is sent again; this repeats with each room until the two
            // match.
            if (me >= 0 && Room.Players[me].Mech != WantMech)
            {
                Command(4, 0, 0, 0, 0, 0, (byte)WantMech, (byte)(WantMech >> 8)); // custom BattleMech off
            }
        }

        private void CheckLaunch()
        {
            int me = Room.Find(Net.MyId);
            // Nothing happens before this player appears in the room or once Launch is set.
            if (me < 0 || Launch || Room.Players.Count == 0)
            {
                return;
            }
            // a player that sees everyone ready asks to launch, once
            if (Room.AllReady && (Room.Players[me].Flags & NetRoom.FlagLaunching) == 0)
            {
                // On the host this sets the flag at once; a client repeats the request on later
                // polls until the host's room shows the flag.
                Command(2, 0);
            }
            if (Room.AllReady && Room.AllLaunching)
            {
                // The room is put into launch order before Launch is raised.
                Net.AcceptNewPlayers = false;
                Room.SortForLaunch();
                Launch = true;
            }
        }

        /// <summary>The room's players as roster units, each with its mech, model and team.</summary>
        public List<NetRoster.Unit> Units(NetMechTable table, PrjArchive prj)
        {
            var units = new List<NetRoster.Unit>();
            foreach (var player in Room.Players)
            {
                // Players whose chassis index is past the table's end get no unit, so the list can
                // be shorter than the room.
                if (player.Chassis >= table.Items.Count)
                {
                    continue;
                }
                NetMechTable.Chassis c = table.Items[player.Chassis];
                string mek = NetMechTable.Mek(c.Code, player.Variant);
                prj.TryFind("MEK", mek, out PrjArchive.Entry mekId);
                prj.TryFind("BWD", c.Model, out PrjArchive.Entry modelId);
                units.Add(new NetRoster.Unit
                {
                    Model = c.Model,
                    Mek = mek,
                    Pilot = Net.PlayerName(player.Id) ?? "",
                    MekId = mekId.Id,
                    ModelId = modelId.Id,
                    Local = player.Id == Net.MyId,
                    Team = player.Team,
                });
            }
            return units;
        }
    }
}
