/*
 * Declares plain data shapes with no behavior: an AI state enum, two-character lobby message tags
 * packed into 16-bit constants, and value structs for spawn, light and navigation point records.
 * Nothing here reads or writes data; other code fills and consumes these types.
 */
using System.Buffers.Binary;
using UnityEngine;

namespace MW2.Formats
{
    public enum AiState
    {
        /// <summary>
        /// Members take values 0 through 12 in order, so a default AiState is Idle.
        /// </summary>
        Idle, Avoid, Target, Attack, Flee, Follow, Recon, Patrol, GoDirect, Rest, Silent, Shutdown, Dead,
    }

    public static class NetLobbyTags
    {
        /// <summary>
        /// Shift binds tighter than or, so the first character fills the high byte: '1' is 0x31 and
        /// 'd' is 0x64, giving 0x3164.
        /// </summary>
        public const ushort AddPlayer = (ushort)'1' << 8 | (ushort)'d';
        public const ushort DeletePlayer = (ushort)'2' << 8 | (ushort)'d';
        public const ushort SessionLost = (ushort)'9' << 8 | (ushort)'d';
        public const ushort Command = (ushort)'D' << 8 | (ushort)'S';
        public const ushort Chat = (ushort)'H' << 8 | (ushort)'C';
        public const ushort MechInfo = (ushort)'I' << 8 | (ushort)'M';
        public const ushort Go = (ushort)'O' << 8 | (ushort)'G';
        public const ushort Ping = (ushort)'P' << 8 | (ushort)'A';
        public const ushort MechQuery = (ushort)'Q' << 8 | (ushort)'M';
        public const ushort Status = (ushort)'T' << 8 | (ushort)'S';
    }

    /// <summary>
    /// As a struct, a default Spawn has null strings, zero integers and false flags.
    /// </summary>
    public struct Spawn
    {
        public string File;
        public int ObjectiveMask;
        public string Model;
        public string Loadout;
        public string DisplayName;
        public string InspectText;
        public int Flags;
        public int AiStyle;
        public int AiFireChance;
        public int PilotVoice;
        public int AiNearRange;
        public int AiFarRange;
        public int AiDetectRange;
        public int PilotSkill;
        public int PilotTemper;
        public int Team;
        public bool Leader;
        public bool Player;
    }

    public struct MissionLight
    {
        public Vector3 Position;
        public float Radius;
        public Color Color;
    }

    public struct NavPoint
    {
        public string File;
        public string Name;
        public Vector3 Position;
        public float Heading;
        public int Type;
        public int Flags;
        public int Team;
        public float Radius;
    }
}
