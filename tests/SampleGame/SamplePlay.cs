using System;
using System.Collections.Generic;

namespace SampleGame
{
    /// <summary>
    /// Two more missions on the sample mission's ground, for piloting and fighting by keys:
    /// WALK adds a low walkable platform in front of the wall, so a mech walked straight ahead
    /// steps up onto it and stops at the wall; DUEL brings the enemy lance to a NAV 40 m ahead
    /// of the player, with a 40 second time limit. WALK's world names a CD track for its music
    /// and includes the world area of <see cref="SampleWorld"/>, whose palette periods its scene holds.
    /// SMPLMKJ is the player's MEK with jump jets.
    /// </summary>
    public static class SamplePlay
    {
        /// <summary>The missions' prefixes; each has a line in SKYGND.PAR.</summary>
        public static readonly string[] Missions = { Walk, Duel };
        public const string Walk = "WALK", Duel = "DUEL";
        /// <summary>WALK's world and geometry file (the platform), DUEL's enemy NAV.</summary>
        public const string WalkWorld = "WALKWLD1", WalkGeometry = "WALKGEO", DuelNav = "DUELNVA";
        /// <summary>The platform: 1 m high, 12 m wide, from 72 m to 88 m ahead of the start.</summary>
        public const float PlatformTop = 1f, PlatformNear = 72f, PlatformFar = 88f;
        /// <summary>DUEL's time limit in seconds.</summary>
        public const int DuelSeconds = 40;
        /// <summary>A jump-jet variant of the player's MEK (same chassis and weapons, four jump MP).</summary>
        public const string JumpMek = "SMPLMKJ";
        public const int JumpMp = 4;

        /// <summary>The mission sounds (SNDS): the map's opening tone, the tone on leaving the
        /// pause, and the pilots' reply to a follow order; silent, of these lengths in seconds.</summary>
        public const int MapSound = 253, ResumeSound = 349, FollowReplySound = 900;
        public const float MapSoundSeconds = 0.5f, ResumeSoundSeconds = 0.25f, FollowReplySeconds = 1f;
        /// <summary>The jump jets' loop while they thrust, and their low-fuel warning.</summary>
        public const int JetSound = 243, JetLowSound = 242;

        /// <summary>WALK's music entry (MUS), which names SampleMusic.Track.</summary>
        public const string WalkMusic = "WALKMUS";
        const int WalkMusicId = 7590;

        const int PolyPlatform = 2006;
        const int FirstId = 7500;

        /// <summary>Adds the missions, the platform model and the mission sounds to the archive.</summary>
        public static void Add(PrjWriter prj)
        {
            int id = FirstId;
            prj.Add("SNDS", "MAPTONE", MapSound, SoundWriter.Silence((int)(MapSoundSeconds * 1000)));
            prj.Add("SNDS", "RESUME", ResumeSound, SoundWriter.Silence((int)(ResumeSoundSeconds * 1000)));
            prj.Add("SNDS", "FOLLOWME", FollowReplySound, SoundWriter.Silence((int)(FollowReplySeconds * 1000)));
            prj.Add("SNDS", "JETS", JetSound, SoundWriter.Silence(250));
            prj.Add("SNDS", "JETLOW", JetLowSound, SoundWriter.Silence(250));
            prj.Add("POLY", "PLATFORM", PolyPlatform, PolyWriter.Write(new PolyWriter.Box
            {
                Name = "PLATFORM", Y = (int)(PlatformTop * 50), SizeX = 1200, SizeY = (int)(PlatformTop * 100),
                SizeZ = (int)((PlatformFar - PlatformNear) * 100), Material = 0x2040,
            }));
            prj.Add("BWD", Walk + "SCN1", id++, SampleWorld.Scene(SampleMission.SceneBwd(null, null, WalkWorld)));
            // WALK's music: a MUS entry naming the disc's audio track, bound by the world's MUSI.
            prj.Add("MUS", WalkMusic, WalkMusicId, System.Text.Encoding.ASCII.GetBytes(SampleMusic.Track.ToString("00")));
            var musi = new byte[2 + WalkMusic.Length + 1];
            BitConverter.GetBytes((short)WalkMusicId).CopyTo(musi, 0);
            System.Text.Encoding.ASCII.GetBytes(WalkMusic).CopyTo(musi, 2);
            prj.Add("BWD", WalkWorld, id++, new BwdWriter().Add("INCL", SampleMission.Incl(WalkGeometry)).Add("INCL", SampleMission.Incl(SampleWorld.Area)).Add("MUSI", musi).ToBytes());
            // Collision type 0: a walkable box.
            prj.Add("BWD", WalkGeometry, id++, new BwdWriter()
                .Add("OBJ", SampleMission.Obj(0, -1, 0, 0, 0, (int)((PlatformNear + PlatformFar) * 50), 0, 0, PolyPlatform))
                .ToBytes());
            prj.Add("BWD", Duel + "SCN1", id++, SampleMission.SceneBwd(
                SampleMission.Orders(0, DuelSeconds,
                    SampleMission.Order(0x100, false, false, SampleMission.NavStart, "Start"),
                    SampleMission.Order(0x1, true, true, SampleMission.Geometry, "Destroy the depot")),
                SampleMission.Orders(1, 0,
                    SampleMission.Order(0x100, false, false, DuelNav, "Close in"),
                    SampleMission.Order(0x8, false, false, "userstar", "Destroy the intruder")),
                DuelNav));
            prj.Add("BWD", DuelNav, id++, SampleMission.NavBwd(0, 0, 4000, 180, "Close in", 1));
            prj.Add("MEK", JumpMek, id++, SampleMission.MekBytes(35, 5, JumpMp, 10, "Sample jumper"));
            SampleWorld.Add(prj);
        }

        /// <summary>The SKYGND.PAR lines of the missions.</summary>
        public static IEnumerable<string> SkyLines()
        {
            foreach (string prefix in Missions) yield return SkyGroundWriter.Line(prefix);
        }
    }
}
