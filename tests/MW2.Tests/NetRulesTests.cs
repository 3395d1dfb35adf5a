/*
 * Checks the lobby room and the data packets by encoding values, reading bytes at fixed offsets,
 * and decoding them back. It also checks the room's command, sort and apply rules, and the packet
 * helpers for score tallies and flag words. Each test builds its own objects and shares no state,
 * so the tests can run in any order.
 */
using System;
using System.Text;
using MW2.Formats;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The lobby room and the data packets as they go over the wire.</summary>
    public class NetRulesTests
    {
        /// <summary>
        /// Casts the int arguments to ushort, so tests can pass flag unions and shifted mech values
        /// without casting.
        /// </summary>
        static NetRoom.Player Player(ushort id, int flags, int mech = 0)
        {
            return new NetRoom.Player { Id = id, Flags = (ushort)flags, Mech = (ushort)mech };
        }

        [Fact]
        public void NetRoom_WireLayoutCarriesRoomAndPlayerFields()
        {
            var room = new NetRoom { RoomFlags = 2, Mission = "TRA1", Options = 0x15, Tonnage = 80, Temperature = 3 };
            // The mech value 393 is (3 << 7) | 9; the decoded player reads back as chassis 3 and
            // variant 9.
            room.Players.Add(Player(5, NetRoom.FlagTeam | NetRoom.FlagReady, (3 << 7) | 9));
            byte[] b = room.Encode();
            Assert.Equal(NetRoom.Size, b.Length);
            // The mission name sits as four ASCII bytes from offset 3, and the first player's id
            // is at offset 15.
            Assert.Equal("TRA1", Encoding.ASCII.GetString(b, 3, 4));
            Assert.Equal(1, b[14]);
            Assert.Equal(5, BitConverter.ToUInt16(b, 15));

            NetRoom back = NetRoom.Decode(b);
            // RoomFlags 2 is what makes TeamGame true here; the sort test relies on the same
            // value.
            Assert.True(back.TeamGame);
            Assert.Equal("TRA1", back.Mission);
            Assert.Equal(0x15, back.Options);
            Assert.Equal(1, back.Players[0].Team);
            Assert.Equal(9, back.Players[0].Variant);
            Assert.Equal(3, back.Players[0].Chassis);
            // The only player has FlagReady set, so AllReady holds; no launch flag was set, so
            // AllLaunching does not.
            Assert.True(back.AllReady);
            Assert.False(back.AllLaunching);
        }

        [Fact]
        public void NetRoom_CommandsKeepTeamsFilledAndClearReadyUnlessKept()
        {
            var room = new NetRoom();
            room.Players.Add(Player(1, NetRoom.FlagReady));
            room.Players.Add(Player(2, NetRoom.FlagTeam | NetRoom.FlagReady));
            // Player 1 is alone on team one, so it may not leave it.
            Assert.False(room.ApplyCommand(1, NetRoom.Command(0, 0, 0, 1), 2));
            Assert.Equal(0, room.Players[0].Team);

            room.Players.Add(Player(3, NetRoom.FlagReady));
            // Player 3 joins team zero, so player 1 may now move to team 1. The accepted change
            // clears the ready flag of every player.
            Assert.True(room.ApplyCommand(1, NetRoom.Command(0, 0, 1), 2));
            Assert.Equal(1, room.Players[0].Team);
            Assert.All(room.Players, p => Assert.Equal(0, p.Flags & NetRoom.FlagReady));

            Assert.True(room.ApplyCommand(2, NetRoom.Command(1, 0, 1), 2));
            Assert.True(room.ApplyCommand(3, NetRoom.Command(5, 1, (byte)'T', (byte)'R', (byte)'A', (byte)'2'), 2));
            Assert.Equal("TRA2", room.Mission);
            // Player 2's ready flag is set again after its own command, although the team change
            // had cleared it.
            Assert.NotEqual(0, room.Players[1].Flags & NetRoom.FlagReady);
            // Id 9 is not in the room, so the command is rejected.
            Assert.False(room.ApplyCommand(9, NetRoom.Command(1, 0, 1), 2));
        }

        [Fact]
        public void NetRoom_SortForLaunchGroupsByTeamOnlyInTeamGames()
        {
            var room = new NetRoom();
            room.Players.Add(Player(4, 0));
            room.Players.Add(Player(2, NetRoom.FlagTeam));
            room.Players.Add(Player(3, 0));
            // This is not a team game, so players sort by id alone: 4, 2, 3 becomes 2, 3, 4.
            room.SortForLaunch();
            Assert.Equal(new ushort[] { 2, 3, 4 }, room.Players.ConvertAll(p => p.Id).ToArray());
            room.RoomFlags = 2;
            room.SortForLaunch();
            // In a team game the team-zero players 3 and 4 come first, then player 2 of team one.
            Assert.Equal(new ushort[] { 3, 4, 2 }, room.Players.ConvertAll(p => p.Id).ToArray());
        }

        [Fact]
        public void NetRoom_ApplyToReplacesOnlyThePresetEnvironment()
        {
            var mission = new Mission { Gravity = 0.5f, Temperature = 20, StartPeriod = 2 };
            // Gravity and temperature of zero, and time of day 4, leave the mission's own values
            // in place.
            new NetRoom { Gravity = 0, Temperature = 0, TimeOfDay = 4 }.ApplyTo(mission);
            Assert.Equal(0.5f, mission.Gravity);
            Assert.Equal(20, mission.Temperature);
            Assert.Equal(2, mission.StartPeriod);

            new NetRoom { Gravity = 8, Temperature = 1, TimeOfDay = 0 }.ApplyTo(mission);
            // Room gravity 8 becomes 0.0148, compared to six places. Temperature 1 becomes -50,
            // and time of day 0 becomes start period 0.
            Assert.Equal(0.0148f, mission.Gravity, 6);
            Assert.Equal(-50, mission.Temperature);
            Assert.Equal(0, mission.StartPeriod);
        }

        [Fact]
        public void NetPackets_StateLayoutStoresRearArmourReversed()
        {
            var state = new NetPackets.UnitState { Index = 3, Flags = 0x8002, Time = 77, Turn = -5 };
            state.Rear[0] = 1f;
            state.Rear[2] = 3f;
            state.Internal[7] = 9f;
            byte[] b = NetPackets.EncodeState(state);
            Assert.Equal(NetPackets.StateSize, b.Length);
            Assert.Equal("DA", Encoding.ASCII.GetString(b, 0, 2));
            // Rear values are written last to first: Rear[2] lands at offset 9 and Rear[0] at
            // offset 17, eight bytes later.
            Assert.Equal(3f, BitConverter.ToSingle(b, 9));
            Assert.Equal(1f, BitConverter.ToSingle(b, 17));
            Assert.Equal(-5, BitConverter.ToInt32(b, 137));

            var back = NetPackets.DecodeState(b);
            Assert.Equal(0x8002, back.Flags);
            Assert.Equal(77, back.Time);
            Assert.Equal(3f, back.Rear[2]);
            Assert.Equal(9f, back.Internal[7]);
        }

        [Fact]
        public void NetPackets_SnapshotPacksSlotsHighBitFirst()
        {
            var destroyed = new bool[NetPackets.ScenerySlots];
            destroyed[0] = destroyed[9] = destroyed[253] = true;
            byte[] b = NetPackets.EncodeSnapshot(42, destroyed);
            Assert.Equal(NetPackets.SnapshotSize, b.Length);
            // Bits follow a 6-byte header. Slot 0 is the top bit of byte 6 (0x80), and slot 9 is
            // the second bit of byte 7 (0x40).
            Assert.Equal(0x80, b[6]);
            Assert.Equal(0x40, b[7]);
            // The last 6 slots fill the top of byte 31.
            Assert.Equal(0x04, b[6 + 31]);
            Assert.Equal(destroyed, NetPackets.DecodeSnapshot(b, out int sequence));
            Assert.Equal(42, sequence);
        }

        [Fact]
        public void NetPackets_ChatIsSizedByItsTextAndEndsAtNulOrSize()
        {
            // A text of MaxChat characters does not fit, so EncodeChat returns null instead of a
            // packet.
            Assert.Null(NetPackets.EncodeChat(new string('a', NetPackets.MaxChat)));
            byte[] b = NetPackets.EncodeChat("hello");
            // "hello" takes the two header bytes, five text bytes and one more, so 8 bytes in all.
            Assert.Equal(8, b.Length);
            Assert.Equal("CH", Encoding.ASCII.GetString(b, 0, 2));
            Assert.Equal("hello", NetPackets.DecodeChat(b, b.Length));
            // A length of 5 stops after the header and three characters.
            Assert.Equal("hel", NetPackets.DecodeChat(b, 5));
        }

        [Fact]
        public void NetPackets_ScoresCountTeamKillsAgainstTheKiller()
        {
            var killedBy = new short[8, 8];
            killedBy[0, 2] = 2;
            killedBy[0, 1] = 1;
            killedBy[2, 0] = 1;
            var scores = new short[8];
            // Rows are read as the killer and teams are {0,0,1}. Player 0 gets 2 for killing enemy
            // 2 twice, less 1 for teammate 1, which gives 1. Player 2 gets 1 for killing player 0.
            NetPackets.Scores(killedBy, new[] { 0, 0, 1, 0, 0, 0, 0, 0 }, 3, scores);
            Assert.Equal(1, scores[0]);
            Assert.Equal(0, scores[1]);
            Assert.Equal(1, scores[2]);
        }

        [Fact]
        public void NetPackets_ComposeFlagsSetsControlBitsOnlyInStateTwoWithTimer()
        {
            var control = new[] { true, false, false, false, true };
            Assert.Equal(2 | 1 << 4 | 1 << 5 | 1 << 9 | 1 << 10 | 1 << 12, NetPackets.ComposeFlags(2, true, control, true, false, 1, 5));
            Assert.Equal(2 | 1 << 11, NetPackets.ComposeFlags(2, false, control, false, true, 0, 0));
            // In state 3 only bit 4 is set, even though the same control array was passed; the
            // control bits appear only in state two.
            Assert.Equal(3 | 1 << 4, NetPackets.ComposeFlags(3, true, control, false, false, 0, 5));
        }
    }
}
