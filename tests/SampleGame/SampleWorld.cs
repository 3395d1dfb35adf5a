using System;
using System.Collections.Generic;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// What WALK holds of the mission world beyond its sky and ground: a palette group of 17
    /// periods (0 to 11 the day palette, 12 to 15 a green infrared ramp, 16 a red flash ramp) in
    /// its scene, and an area file included by its world file with six nodes: a spinner (a Z spin
    /// of 90 degrees a second, with a looping sound), an orbiter (10 m round in 8 s), a path
    /// follower (a script path 20 m forward in 10 s and back), a box whose colours a material task
    /// cycles, a box with an animated texture (two CELs under one key, a frame each 30 ticks) and
    /// a model of two levels of detail whose far step starts 70 m away: near as seen from the
    /// cockpit at the start, far from the chase camera behind it. The area file also holds a rain
    /// record and a point light. All nodes stand clear of the walk ahead of the start and stop
    /// nothing.
    /// </summary>
    public static class SampleWorld
    {
        /// <summary>The area file WALK's world file includes.</summary>
        public const string Area = "WALKAREA";
        /// <summary>The area's nodes.</summary>
        public const int Spinner = 0, Orbiter = 1, Follower = 2, Cycler = 3, Animated = 4, Detailed = 5;
        /// <summary>Spinner: Z degrees per period, period in seconds.</summary>
        public const int SpinDegrees = 90, SpinSeconds = 1;
        /// <summary>Orbiter: where it starts (cm), its radius in cm and period in seconds; it
        /// starts heading along +x, so the circle's centre is one radius towards -z.</summary>
        public static readonly (int X, int Y, int Z) OrbitFrom = (4000, 300, 2000);
        public const int OrbitRadiusCm = 1000, OrbitSeconds = 8;
        /// <summary>The spinner's looping sound and its range (percent, x100 units).</summary>
        public const string SpinSound = "WINDMILL";
        /// <summary>The follower's path: its points in cm and the ticks of each segment.</summary>
        public const string PathName = "WALKPATH";
        public static readonly (int X, int Y, int Z)[] PathPoints = { (3000, 0, 4000), (3000, 0, 6000) };
        public const int PathTicks = 1810;
        /// <summary>The animated texture's key, its CELs and the ticks each frame shows.</summary>
        public const int TextureKey = 300, FrameTicks = 30;
        /// <summary>The level-of-detail model's node position (cm) and where its far step starts (cm).</summary>
        public const int DetailXCm = -1200, DetailZCm = 6400, FarStartCm = 7000;
        /// <summary>The point light: position and radius in cm.</summary>
        public static readonly (int X, int Y, int Z, int Radius) Light = (-1000, 800, 3000, 2000);
        /// <summary>The rain record's particles per second per emitter.</summary>
        public const int RainRate = 30;
        /// <summary>Palette ids of the infrared and flash ramps.</summary>
        public const int InfraredPalette = 7601, FlashPalette = 7602;

        const int AreaId = 7600, SoundId = 7610, CelA = 3310, CelB = 3311;
        const int PolySpinner = 2010, PolyOrbiter = 2011, PolyFollower = 2012, PolyCycler = 2013, PolyAnimated = 2014, PolyDetailed = 2015;

        /// <summary>Adds the palettes, CELs, sound, models and the area file to the archive.</summary>
        public static void Add(PrjWriter prj)
        {
            prj.Add("PAL", "WALKIR", InfraredPalette, Ramp(1));
            prj.Add("PAL", "WALKRED", FlashPalette, Ramp(0));
            prj.Add("CEL", "WALKTEXA", CelA, SampleMission.CelBytes(64, 64, 60));
            prj.Add("CEL", "WALKTEXB", CelB, SampleMission.CelBytes(64, 64, 200));
            prj.Add("SNDS", SpinSound, SoundId, SoundWriter.Silence(500));
            prj.Add("POLY", "SPINNER", PolySpinner, PolyWriter.Write(new PolyWriter.Box { Name = "SPINNER", SizeX = 600, SizeY = 100, SizeZ = 100, Material = 0x2030 }));
            prj.Add("POLY", "ORBITER", PolyOrbiter, PolyWriter.Write(new PolyWriter.Box { Name = "ORBITER", Material = 0x2050 }));
            prj.Add("POLY", "FOLLOWER", PolyFollower, PolyWriter.Write(new PolyWriter.Box { Name = "FOLLOWER", Material = 0x2060 }));
            prj.Add("POLY", "CYCLER", PolyCycler, PolyWriter.Write(new PolyWriter.Box { Name = "CYCLER", Material = 0x2070 }));
            prj.Add("POLY", "ANIMATED", PolyAnimated, PolyWriter.Write(new PolyWriter.Box { Name = "ANIMATED", Material = (ushort)(0x5000 | (TextureKey - 256)) }));
            prj.Add("POLY", "DETAILED", PolyDetailed, PolyWriter.Write(new[]
            {
                new PolyWriter.Box { Name = "NEAR", Y = 200, SizeX = 400, SizeY = 400, SizeZ = 400, Material = 0x2080 },
                new PolyWriter.Box { Name = "FAR", Y = 200, SizeX = 400, SizeY = 400, SizeZ = 400, Material = 0x2010 },
            }, new (ushort, int[])[] { (0, new[] { 0 }), (FarStartCm, new[] { 1 }) }));
            prj.Add("BWD", Area, AreaId, AreaBwd());
        }

        /// <summary>The scene with its palette group replaced by the 17 periods.</summary>
        public static byte[] Scene(byte[] scene)
        {
            var ids = new byte[17 * 2];
            for (int mode = 0; mode < 17; mode++)
                SampleMission.Put16(ids, mode * 2, mode == 16 ? FlashPalette : mode >= 12 ? InfraredPalette : 1);
            return BwdWriter.From(scene, (tag, body) => tag == "PALG" ? ids : body).ToBytes();
        }

        static byte[] AreaBwd()
        {
            var w = new BwdWriter();
            // Collision type 4: nothing stops at these nodes.
            w.Add("OBJ", SampleMission.Obj(Spinner, -1, 4, -2000, 800, 2000, 0, 0, PolySpinner));
            w.Add("OBJ", SampleMission.Obj(Orbiter, -1, 4, OrbitFrom.X, OrbitFrom.Y, OrbitFrom.Z, 0, 0, PolyOrbiter));
            w.Add("OBJ", SampleMission.Obj(Follower, -1, 4, PathPoints[0].X, PathPoints[0].Y, PathPoints[0].Z, 0, 0, PolyFollower));
            w.Add("OBJ", SampleMission.Obj(Cycler, -1, 4, -2000, 50, 5000, 0, 0, PolyCycler));
            w.Add("OBJ", SampleMission.Obj(Animated, -1, 4, -2000, 50, 6000, 0, 0, PolyAnimated));
            w.Add("OBJ", SampleMission.Obj(Detailed, -1, 4, DetailXCm, 0, DetailZCm, 0, 0, PolyDetailed));
            // Tasks: type 0 a rotation (axis and degrees, then the period in seconds), 2 an orbit
            // (radius, period, a non-zero trip), 4 a sound (range, name), 1 a material cycle (the
            // flat material words shifted right by 4, the state at 2 the ticks per step), 5 a path.
            w.Add("TSK", Task(0, 0, Spinner + ";0,0," + SpinDegrees + "," + SpinSeconds));
            w.Add("TSK", Task(2, 0, Orbiter + ";" + OrbitRadiusCm + "," + OrbitSeconds + ",1"));
            w.Add("TSK", Task(4, 0, Spinner + ";50," + SpinSound + ",0"));
            w.Add("TSK", Task(1, 60, Cycler + ";" + (0x2070 >> 4) + "," + (0x20F0 >> 4)));
            var path = new byte[64 + PathPoints.Length * 28];
            Encoding.ASCII.GetBytes(PathName, 0, PathName.Length, path, 0);
            for (int i = 0; i < PathPoints.Length; i++)
            {
                SampleMission.Put32(path, 64 + i * 28, PathPoints[i].X);
                SampleMission.Put32(path, 68 + i * 28, PathPoints[i].Y);
                SampleMission.Put32(path, 72 + i * 28, PathPoints[i].Z);
                SampleMission.Put32(path, 88 + i * 28, PathTicks);
            }
            w.Add("PTBL", path);
            w.Add("TSK", Task(5, 0, Follower + ";loop,norotate," + PathName));
            // The animated texture: two CELs in a row under the key, a frame each FrameTicks.
            w.Add("BMPJ", SampleMission.Concat(SampleMission.S16(CelA), SampleMission.Text("WALKTEXA", 9)));
            w.Add("BMPJ", SampleMission.Concat(SampleMission.S16(CelB), SampleMission.Text("WALKTEXB", 9)));
            w.Add("BMID", SampleMission.Concat(SampleMission.S16(TextureKey), SampleMission.S16(-1)));
            w.Add("BSEC", SampleMission.Concat(SampleMission.S16(TextureKey), SampleMission.S16(FrameTicks)));
            // WTHR: rain (type 1), flag 4 (the rate at int 44), 180 bytes.
            var rain = new byte[180];
            SampleMission.Put32(rain, 0, 1);
            SampleMission.Put32(rain, 4, 4);
            SampleMission.Put32(rain, 176, RainRate);
            w.Add("WTHR", rain);
            var light = new byte[16];
            SampleMission.Put32(light, 0, Light.X);
            SampleMission.Put32(light, 4, Light.Y);
            SampleMission.Put32(light, 8, Light.Z);
            SampleMission.Put32(light, 12, Light.Radius);
            w.Add("MLIT", light);
            return w.ToBytes();
        }

        /// <summary>A TSK body: the type, a state word, two zero bytes, then the text.</summary>
        static byte[] Task(int type, int state, string text)
            => SampleMission.Concat(SampleMission.S16(type), SampleMission.S16(state), new byte[2], SampleMission.Text(text, text.Length + 1));

        /// <summary>A 6-bit palette ramping one channel (0 red, 1 green) from dark to full.</summary>
        static byte[] Ramp(int channel)
        {
            var d = new byte[768];
            for (int i = 0; i < 256; i++) d[i * 3 + channel] = (byte)(i >> 2);
            return d;
        }
    }
}
