using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// One small mission, SMPL, in the game's own formats, with the mechs, weapons and cockpit
    /// resources it uses: a scene BWD (palette group, teams, formation, orders with a destroy
    /// objective and a time limit, spawns) that includes three nav files and a world file whose
    /// geometry file holds four box structures, one of them the destructible target; a palette;
    /// a ground CEL; the two mech models (BWD, POLY boxes, MGEO, ANIM, MEK); the AI tables; the
    /// shot and effect sockets; the HUD pictures, font, CPIT and HUD records; and the weapon,
    /// effect and HUD records in mercsw.dll.
    /// </summary>
    public static class SampleMission
    {
        /// <summary>The mission's prefix; its root scene file is SMPLSCN1.</summary>
        public const string Prefix = "SMPL";
        /// <summary>The player's mech model and loadout.</summary>
        public const string PlayerMech = "SMPLMECH";
        public const string PlayerMek = "SMPLMK1";
        /// <summary>The enemy lance's mech model and loadout.</summary>
        public const string EnemyMech = "SMPLFOE";
        public const string EnemyMek = "SMPLMK2";
        /// <summary>Nav files: the player's start, the enemy's start and the target area.</summary>
        public const string NavStart = "SMPLNVA", NavEnemy = "SMPLNVB", NavTarget = "SMPLNVC";
        /// <summary>The world file and the geometry file that holds the structures.</summary>
        public const string World = "SMPLWLD1", Geometry = "SMPLGEO1";
        /// <summary>The loose file of the player's spawn that the shell writes at a career launch
        /// (the career's unit), here as a launch of the sample player left it: the sample mech,
        /// objective mask 0x4 | 0x8. Scenes that include "userstar" fly the career's unit.</summary>
        public const string UserStarFile = "userstar.bwd";
        /// <summary>The player team's time limit in seconds.</summary>
        public const int TimeLimitSeconds = 90;
        /// <summary>Weapon registry ids: type 1 (a laser) and type 2 (an autocannon with ammo).</summary>
        public const int LaserId = 100, CannonId = 200;

        const int PaletteId = 1;
        const int GroundCelId = 3300;
        const int DamageShapeId = 900;

        // POLY ids.
        internal const int PolyHut = 2001, PolyTower = 2002, PolyWall = 2003, PolyDepot = 2004, PolyRubble = 2005;
        const int PolyLegs = 2101, PolyTorso = 2102, PolyArm = 2103, PolyShot = 2104, PolyBlast = 2105;

        static int _nextId = 5000;

        /// <summary>
        /// Puts the mission into the sample folder's file list: the archive (MW2.PRJ, which the
        /// start writes with no entries) is replaced by one holding the mission, the weapon,
        /// effect, HUD and input records go into the mercsw.dll bytes, and SKYGND.PAR, userstar.bwd
        /// and inputw.map are added.
        /// </summary>
        public static void AddTo(List<(string Path, byte[] Bytes)> files)
        {
            var prj = new PrjWriter();
            Add(prj);
            int at = files.FindIndex(f => f.Path == "MW2.PRJ");
            if (at >= 0) files[at] = ("MW2.PRJ", prj.ToBytes());
            else files.Add(("MW2.PRJ", prj.ToBytes()));
            foreach (var (path, bytes) in files)
                if (string.Equals(path, "mercsw.dll", StringComparison.OrdinalIgnoreCase)) PatchMercsw(bytes);
            var sky = new StringBuilder(SkyGroundWriter.Line(Prefix) + "\r\n");
            foreach (string prefix in SampleTestModes.Missions) sky.Append(SkyGroundWriter.Line(prefix) + "\r\n");
            foreach (string line in SamplePlay.SkyLines()) sky.Append(line + "\r\n");
            files.Add((SkyGroundWriter.FileName, Encoding.ASCII.GetBytes(sky.ToString())));
            files.Add((UserStarFile, new BwdWriter().Add("GPS", Spawn(0, true, true, PlayerMech, PlayerMek, "Player", 0x4 | 0x8)).ToBytes()));
            files.Add(("inputw.map", Encoding.ASCII.GetBytes(string.Join("\r\n", InputMap()) + "\r\n")));
        }

        /// <summary>Adds the mission's entries (scene, models, loadouts, AI tables, shots, cockpit
        /// resources) to an archive.</summary>
        public static void Add(PrjWriter prj)
        {
            _nextId = 5000;
            prj.Add("PAL", "SMPLPAL", PaletteId, PaletteBytes());
            prj.Add("CEL", "SMPLGRND", GroundCelId, CelBytes(64, 64, 40));

            // Scenery boxes: flat-coloured materials (high nibble 2: a palette index).
            prj.Add("POLY", "HUT", PolyHut, PolyWriter.Write(new PolyWriter.Box { Name = "HUT", Y = 300, SizeX = 800, SizeY = 600, SizeZ = 800, Material = 0x2030 }));
            prj.Add("POLY", "TOWER", PolyTower, PolyWriter.Write(new PolyWriter.Box { Name = "TOWER", Y = 1000, SizeX = 400, SizeY = 2000, SizeZ = 400, Material = 0x2050 }));
            prj.Add("POLY", "WALL", PolyWall, PolyWriter.Write(new PolyWriter.Box { Name = "WALL", Y = 250, SizeX = 3000, SizeY = 500, SizeZ = 200, Material = 0x2060 }));
            prj.Add("POLY", "DEPOT", PolyDepot, PolyWriter.Write(new PolyWriter.Box { Name = "DEPOT", Y = 400, SizeX = 1000, SizeY = 800, SizeZ = 1000, Material = 0x2070 }));
            prj.Add("POLY", "SCHDEPOT", PolyRubble, PolyWriter.Write(new PolyWriter.Box { Name = "SCHDEPOT", Y = 50, SizeX = 1000, SizeY = 100, SizeZ = 1000, Material = 0x2010 }));

            // Mech parts: legs, torso, arms.
            prj.Add("POLY", "MLEGS", PolyLegs, PolyWriter.Write(new PolyWriter.Box { Name = "MLEGS", Y = 300, SizeX = 300, SizeY = 600, SizeZ = 200, Material = 0x2080 }));
            prj.Add("POLY", "MTORSO", PolyTorso, PolyWriter.Write(new PolyWriter.Box { Name = "MTORSO", Y = 200, SizeX = 400, SizeY = 400, SizeZ = 300, Material = 0x2090 }));
            prj.Add("POLY", "MARM", PolyArm, PolyWriter.Write(new PolyWriter.Box { Name = "MARM", Y = 0, SizeX = 100, SizeY = 100, SizeZ = 300, Material = 0x20A0 }));
            prj.Add("POLY", "SHOT", PolyShot, PolyWriter.Write(new PolyWriter.Box { Name = "SHOT", SizeX = 20, SizeY = 20, SizeZ = 60, Material = 0x20F0 }));
            prj.Add("POLY", "BLAST", PolyBlast, PolyWriter.Write(new PolyWriter.Box { Name = "BLAST", SizeX = 200, SizeY = 200, SizeZ = 200, Material = 0x20C0 }));

            // The scene files.
            prj.Add("BWD", Prefix + "SCN1", NextId(), SceneBwd());
            prj.Add("BWD", World, NextId(), new BwdWriter().Add("INCL", Incl(Geometry)).ToBytes());
            prj.Add("BWD", Geometry, NextId(), GeometryBwd());
            prj.Add("BWD", NavStart, NextId(), NavBwd(0, 0, 0, 0, "Start", 0));
            prj.Add("BWD", NavEnemy, NextId(), NavBwd(0, 0, 12000, 180, "Enemy", 1));
            prj.Add("BWD", NavTarget, NextId(), NavBwd(3000, 0, 6000, 0, "Depot", 0));

            // The mechs.
            prj.Add("BWD", PlayerMech, NextId(), MechBwd("SMPLGEO"));
            prj.Add("BWD", EnemyMech, NextId(), MechBwd("SMPLGEO"));
            prj.Add("MGEO", "SMPLGEO", NextId(), MgeoBytes());
            prj.Add("ANIM", "SMPLWALK", NextId(), AnimBytes());
            prj.Add("MEK", PlayerMek, NextId(), MekBytes(35, 5, 0, 10, "Sample player"));
            prj.Add("MEK", EnemyMek, NextId(), MekBytes(30, 4, 0, 10, "Sample foe"));

            // AI behaviour tables: the base table, and the order tables with no rules.
            prj.Add("AIT", "DEFLT", NextId(), DefaultAiTable());
            foreach (string name in new[] { "FDEFEND", "FDESTROY", "FLEAVE", "FRECON", "LDEFEND", "LDESTROY", "LLEAVE", "LRECON" })
                prj.Add("AIT", name, NextId(), AiTableBytes());

            // Shot models and explosions.
            prj.Add("BWD", "MERCSHT1", NextId(), ShotBwd());

            // Cockpit and HUD.
            AddHud(prj);

            // The missions and mechs that the test modes name.
            SampleTestModes.Add(prj);
            // The missions played by keys: piloting and a duel.
            SamplePlay.Add(prj);

        }

        static int NextId() => _nextId++;

        // ---- scene -------------------------------------------------------------------------

        /// <summary>The root scene file: the player's and the enemy's orders (the sample's own
        /// when null), and any more files it includes after the world file.</summary>
        internal static byte[] SceneBwd(byte[] playerOrders = null, byte[] enemyOrders = null, params string[] includes)
            => SceneBwd(playerOrders, enemyOrders, 0x8, includes);

        /// <summary>The root scene file, the player's spawn given the objective mask; with a
        /// negative mask it has none (an included file holds it).</summary>
        internal static byte[] SceneBwd(byte[] playerOrders, byte[] enemyOrders, int playerMask, params string[] includes)
        {
            var w = new BwdWriter();
            // PALG: one palette id for every period.
            w.Add("PALG", U16s(PaletteId));
            // Ground texture 330: one CEL in a row, closed by BMID.
            w.Add("BMPJ", Concat(S16(GroundCelId), Text("SMPLGRND", 9)));
            w.Add("BMID", Concat(U16s(330), S16(-1)));
            AddLances(w, 2);
            w.Add("INCL", Incl(NavStart));
            w.Add("INCL", Incl(NavEnemy));
            w.Add("INCL", Incl(NavTarget));
            w.Add("INCL", Incl(World));
            foreach (string name in includes) w.Add("INCL", Incl(name));
            // Orders: the player reaches its start, then must destroy the depot in the time
            // limit; the enemy starts at its nav and hunts the player.
            w.Add("MTBL", playerOrders ?? Orders(0, TimeLimitSeconds,
                Order(0x100, false, false, NavStart, "Start"),
                Order(0x1, true, true, Geometry, "Destroy the depot")));
            w.Add("MTBL", enemyOrders ?? Orders(1, 0,
                Order(0x100, false, false, NavEnemy, "Enemy start"),
                Order(0x8, false, false, "userstar", "Destroy the intruder")));
            // The player's lance (the player and two lancemates) and the enemy lance.
            if (playerMask >= 0) w.Add("GPS", Spawn(0, true, true, PlayerMech, PlayerMek, "Player", playerMask));
            w.Add("GPS", Spawn(0, false, false, PlayerMech, PlayerMek, "Lancemate 1", 0));
            w.Add("GPS", Spawn(0, false, false, PlayerMech, PlayerMek, "Lancemate 2", 0));
            w.Add("GPS", Spawn(1, false, true, EnemyMech, EnemyMek, "Foe leader", 0x8));
            w.Add("GPS", Spawn(1, false, false, EnemyMech, EnemyMek, "Foe 2", 0x8));
            return w.ToBytes();
        }

        static byte[] GeometryBwd()
        {
            var w = new BwdWriter();
            // Collision type 1 (one box) for the hut, tower and wall, 2 (mesh) for the depot.
            w.Add("OBJ", Obj(0, -1, 1, -2500, 0, 3000, 0, 0, PolyHut));
            w.Add("OBJ", Obj(1, -1, 1, 2500, 0, 2500, 0, 0, PolyTower));
            w.Add("OBJ", Obj(2, -1, 1, 0, 0, 9000, 0, 0, PolyWall));
            w.Add("OBJ", Obj(3, -1, 1, 3000, 0, 6000, 0, 0, PolyDepot));
            w.Add("OBJ", Obj(4, -1, 3, 3000, 0, 6000, 0, 0, PolyRubble));
            // GT: the depot (node 3), its rubble (node 4), strength 20, objective mask 0x1 (read as
            // 0x3: the order succeeds once it is destroyed), flags 0x400 (targetable).
            w.Add("GT", Gt(3, 4, 20, 0x1, 0x400, "Depot"));
            return w.ToBytes();
        }

        /// <summary>STAR and FTBL: team 0 is side 0 (paint 0), every other team side 1 (paint 1),
        /// all in formation LANCE, four slots 20 m apart.</summary>
        internal static void AddLances(BwdWriter w, int teams)
        {
            var star = new byte[teams * 24];
            for (int t = 0; t < teams; t++)
            {
                Put32(star, t * 24, t == 0 ? 0 : 1);
                Put32(star, t * 24 + 4, t == 0 ? 0 : 1);
                Encoding.ASCII.GetBytes("LANCE", 0, 5, star, t * 24 + 8);
            }
            w.Add("STAR", star);
            var ftbl = new byte[16 + 4 * 12];
            Encoding.ASCII.GetBytes("LANCE", 0, 5, ftbl, 0);
            int[][] slots = { new[] { 0, 0 }, new[] { -2000, -1500 }, new[] { 2000, -1500 }, new[] { 0, -3000 } };
            for (int s = 0; s < 4; s++)
            {
                Put32(ftbl, 16 + s * 12, slots[s][0]);
                Put32(ftbl, 20 + s * 12, slots[s][1]);
            }
            w.Add("FTBL", ftbl);
        }

        /// <summary>A GT record: the structure's node, its rubble's node, its strength, objective
        /// mask, flags and name.</summary>
        internal static byte[] Gt(int node, int rubble, int strength, int mask, int flags, string name)
        {
            var gt = new byte[46 + 22];
            Put16(gt, 0, node);
            Put16(gt, 2, rubble);
            Put16(gt, 16, strength);
            Put16(gt, 18, mask);
            Put16(gt, 20, flags);
            Encoding.ASCII.GetBytes(name, 0, name.Length, gt, 24);
            return gt;
        }

        /// <summary>A NAV file: one NAVP of type 1 (a public NAV, shown on the map) for the team, 100 m across.</summary>
        internal static byte[] NavBwd(int xCm, int yCm, int zCm, int headingDegrees, string name, int team)
        {
            var body = new byte[28 + name.Length + 1];
            Put32(body, 0, xCm);
            Put32(body, 4, yCm);
            Put32(body, 8, zCm);
            Put32(body, 12, headingDegrees * 65536);
            Put16(body, 16, 1);
            Put16(body, 22, team);
            Put16(body, 24, 100);       // arrival radius, metres
            Encoding.ASCII.GetBytes(name, 0, name.Length, body, 28);
            return new BwdWriter().Add("NAVP", body).ToBytes();
        }

        internal static byte[] Orders(int team, int timeLimit, params byte[][] orders)
        {
            // 30 bytes of header after the chunk's own 8: team, time limit, then the success and
            // failure sound names.
            var d = new byte[30 + orders.Length * 151];
            Put32(d, 0, team);
            Put32(d, 4, timeLimit);
            for (int i = 0; i < orders.Length; i++)
                Buffer.BlockCopy(orders[i], 0, d, 30 + i * 151, 151);
            return d;
        }

        internal static byte[] Order(uint mask, bool vital, bool mandatory, string target, string text)
        {
            var o = new byte[151];
            Put32(o, 0, (int)mask);
            o[4] = vital ? (byte)'V' : (byte)0;
            // All conditions, none listed: the order runs from the start.
            o[6] = 1;
            Put32(o, 42, -1);
            o[46] = 1;
            o[47] = mandatory ? (byte)'M' : (byte)0;
            Encoding.ASCII.GetBytes(target, 0, Math.Min(9, target.Length), o, 74);
            Put16(o, 83, -1);
            Put16(o, 85, -1);
            Encoding.ASCII.GetBytes(text, 0, Math.Min(63, text.Length), o, 87);
            return o;
        }

        internal static byte[] Spawn(int team, bool player, bool leader, string model, string loadout, string name, int objectiveMask)
        {
            var d = new byte[68 + 16];
            d[4] = (byte)team;
            d[5] = leader ? (byte)1 : (byte)0;
            d[6] = player ? (byte)0 : (byte)1;
            d[8] = 1;                   // fire chance: a 1 in 2 roll at each fire check
            Put16(d, 10, 400);          // near, far and detect ranges
            Put16(d, 12, 800);
            Put16(d, 14, 1500);
            d[16] = 3;                  // pilot skill
            d[18] = 3;                  // temper: never flees
            Put16(d, 20, 1);            // AI style
            Put16(d, 24, objectiveMask);
            Put16(d, 26, 0x400);        // targetable, on the radar
            Encoding.ASCII.GetBytes(model, 0, Math.Min(9, model.Length), d, 28);
            Encoding.ASCII.GetBytes(loadout, 0, Math.Min(9, loadout.Length), d, 37);
            Encoding.ASCII.GetBytes(name, 0, Math.Min(22, name.Length), d, 46);
            Encoding.ASCII.GetBytes("A sample unit", 0, 13, d, 68);
            return d;
        }

        // ---- mechs -------------------------------------------------------------------------

        /// <summary>An OBJ record: node, parent, collision type, position in cm, rotation about
        /// y in degrees, flags and POLY id.</summary>
        internal static byte[] Obj(int node, int parent, int collision, int xCm, int yCm, int zCm, int yawDegrees, uint flags, int polyId)
        {
            var d = new byte[52];
            Put16(d, 0, node);
            Put16(d, 2, parent);
            Put16(d, 4, collision);
            Put32(d, 22, yawDegrees * 65536);
            Put32(d, 30, xCm);
            Put32(d, 34, yCm);
            Put32(d, 38, zCm);
            Put32(d, 44, (int)flags);
            Put32(d, 48, polyId);
            return d;
        }

        internal static byte[] MechBwd(string geometry)
        {
            var w = new BwdWriter();
            // GP: game piece type 1, a battlemech.
            w.Add("GP", Concat(S16(0), S16(1)));
            w.Add("MGDF", Concat(S16(0), Text(geometry, geometry.Length + 1)));
            w.Add("ANIM", Concat(S16(0), Text("SMPLWALK", 9)));
            w.Add("TSK", Concat(S16(3), new byte[4], Text("0;30,128,0", 11)));
            w.Add("REPR", new byte[0]);
            // Node 0 legs (hips), 1 torso, 2 and 3 arms, 4 the eye, 5 and 6 the muzzles.
            w.Add("OBJ", Obj(0, -1, 0, 0, 0, 0, 0, 0, PolyLegs));
            w.Add("OBJ", Obj(1, 0, 0, 0, 600, 0, 0, 0, PolyTorso));
            w.Add("OBJ", Obj(2, 1, 0, 250, 250, 0, 0, 0, PolyArm));
            w.Add("OBJ", Obj(3, 1, 0, -250, 250, 0, 0, 0, PolyArm));
            w.Add("OBJ", Obj(4, 1, 0, 0, 450, 100, 0, 0xB0, 0));
            w.Add("OBJ", Obj(5, 2, 0, 0, 0, 200, 0, 0xB0, 0));
            w.Add("OBJ", Obj(6, 3, 0, 0, 0, 200, 0, 0xB0, 0));
            w.Add("THNG", S16(1));
            w.Add("EYEO", S16(4));
            // Hit sections (1-based): legs -> right leg, torso -> centre torso, arms.
            w.Add("OBJL", Concat(S16(0), S16(7)));
            w.Add("OBJL", Concat(S16(1), S16(3)));
            w.Add("OBJL", Concat(S16(2), S16(5)));
            w.Add("OBJL", Concat(S16(3), S16(6)));
            // Muzzles: right arm (section 4) and left arm (section 5).
            w.Add("POFO", Concat(S16(5), S16(4)));
            w.Add("POFO", Concat(S16(6), S16(5)));
            w.Add("CPTF", Concat(S16(0), Text("SMPLCPIT", 9)));
            w.Add("HUDF", Concat(S16(0), Text("SMPLHUD", 8)));
            return w.ToBytes();
        }

        static byte[] MgeoBytes()
        {
            var d = new byte[28];
            Put32(d, 0, 0);                 // origin height
            Put32(d, 4, 100);               // eye offset, 1 m
            Put32(d, 20, 90 * 65536);       // torso twist limit
            Put32(d, 24, 400);              // unit radius, 4 m
            return d;
        }

        static byte[] AnimBytes()
        {
            // One track (channel 0, type 0) of four zero deltas, then four frame records.
            const int frames = 4;
            var d = new byte[8 + 8 + frames * 4 + frames * 8];
            Put32(d, 0, 1);
            Put32(d, 4, frames);
            return d;
        }

        /// <summary>The sample MEK records' armour in each of the eight sections: front, rear and internal.</summary>
        internal static void PutArmour(byte[] d)
        {
            int[] front = { 9, 15, 20, 15, 10, 10, 15, 15 };
            int[] rear = { 0, 5, 7, 5, 0, 0, 0, 0 };
            int[] inner = { 3, 8, 11, 8, 6, 6, 8, 8 };
            for (int s = 0; s < 8; s++)
            {
                int o = 24 + s * 40;
                Put32(d, o, front[s]);
                Put32(d, o + 4, rear[s]);
                Put32(d, o + 8, inner[s]);
            }
        }

        /// <summary>A MEK record: a laser in the right arm, an autocannon in the left with one
        /// ton of ammunition in the centre torso.</summary>
        internal static byte[] MekBytes(int tons, int walkMp, int jumpMp, int heatSinks, string name)
        {
            const int weapons = 2, ammo = 1;
            var d = new byte[344 + weapons * 8 + ammo * 8 + 50];
            Put32(d, 0, tons);
            Put32(d, 4, walkMp);
            Put32(d, 8, jumpMp);
            Put32(d, 12, heatSinks);
            Put32(d, 16, weapons);
            Put32(d, 20, ammo);
            PutArmour(d);
            // Items: the laser in the right arm, the cannon in the left, its ammo in the centre.
            Put16(d, 24 + 4 * 40 + 12, LaserId);
            Put16(d, 24 + 4 * 40 + 36, 1);
            Put16(d, 24 + 5 * 40 + 12, CannonId);
            Put16(d, 24 + 5 * 40 + 36, 1);
            Put16(d, 24 + 2 * 40 + 12, CannonId + 50);
            Put16(d, 24 + 2 * 40 + 36, 1);
            // Weapons: id, then group 0 in bits 8..11.
            Put32(d, 344, LaserId);
            Put32(d, 348, 0);
            Put32(d, 352, CannonId);
            Put32(d, 356, 0);
            // Ammo: the bin's crit id, then the coded id of the weapon type it feeds.
            Put32(d, 360, CannonId + 50);
            Put32(d, 364, CannonId);
            Encoding.ASCII.GetBytes(name, 0, Math.Min(29, name.Length), d, 368);
            return d;
        }

        /// <summary>
        /// The base behaviour table (DEFLT, consulted for every order): idle and following pilots
        /// attack the nearest enemy unit within their detect range; an attacker whose target is
        /// destroyed goes idle. The target state is listed so pilots may retaliate.
        /// </summary>
        static byte[] DefaultAiTable()
        {
            const int Detect = 7, Destroyed = 6, EnemyUnits = 16897, CurrentTarget = 64, EventTarget = 37;
            const int DetectRange = -2, Idle = 0, Target = 2, Attack = 3, Follow = 5;
            return AiTableBytes(
                (Idle, new[] { (Detect, EnemyUnits, DetectRange, Attack, EventTarget) }),
                (Follow, new[] { (Detect, EnemyUnits, DetectRange, Attack, EventTarget) }),
                (Target, new (int, int, int, int, int)[0]),
                (Attack, new[] { (Destroyed, CurrentTarget, 0, Idle, 0) }));
        }

        /// <summary>An AIT resource: the state count, then per state its number and rule count,
        /// then every rule as event, A, B, check (0), new state and target.</summary>
        static byte[] AiTableBytes(params (int State, (int Event, int A, int B, int NewState, int Target)[] Rules)[] states)
        {
            int rules = 0;
            foreach (var st in states) rules += st.Rules.Length;
            var d = new byte[2 + 4 * states.Length + 12 * rules];
            Put16(d, 0, states.Length);
            int at = 2 + 4 * states.Length;
            for (int i = 0; i < states.Length; i++)
            {
                Put16(d, 2 + 4 * i, states[i].State);
                Put16(d, 4 + 4 * i, states[i].Rules.Length);
                foreach (var r in states[i].Rules)
                {
                    Put16(d, at, r.Event);
                    Put16(d, at + 2, r.A);
                    Put16(d, at + 4, r.B);
                    Put16(d, at + 7, r.NewState);
                    Put16(d, at + 9, r.Target);
                    at += 12;
                }
            }
            return d;
        }

        static byte[] ShotBwd()
        {
            var w = new BwdWriter();
            // Node 0 is the shot model, node 1 the blast model.
            w.Add("OBJ", Obj(0, -1, 4, 0, 0, 0, 0, 0, PolyShot));
            w.Add("OBJ", Obj(1, -1, 4, 0, 0, 0, 0, 0, PolyBlast));
            // Shot slots, each its model node then its shot type: 16 for each of types 1 and 2,
            // all shown with node 0.
            for (int type = 1; type <= 2; type++)
                for (int i = 0; i < 16; i++)
                    w.Add("BTHG", Concat(S16(0), S16(type)));
            // Explosions, each its model node, its key and its effect kind: kinds 0..5 use the
            // blast model (node 1).
            for (int effect = 0; effect < 6; effect++)
                w.Add("XPLO", Concat(S16(1), S16(effect), S16(effect)));
            return w.ToBytes();
        }

        // ---- cockpit -----------------------------------------------------------------------

        static void AddHud(PrjWriter prj)
        {
            string[] sprites =
            {
                "COMPASS6", "TGTGP16", "TGTGP26", "TGTGP36", "TGTGP46", "TGTGP1E6", "TGTGP2E6", "TGTGP3E6",
                "TGTGP4E6", "TGTGP1N6", "TGTGP2N6", "TGTGP3N6", "TGTGP4N6", "TGTOFFF6", "TGTOFFE6", "TGTOFFN6",
                "RETICLE6", "RCLLOCK6", "RCLNOLK6", "RCLINOP6", "CRTUP6", "CRTDOWN6", "TGTNP6", "PAUSED6",
                "WESCSIM6", "MENDL6", "MBAR6", "MENDR6", "MSLIDE6", "VP_RER6", "VP_DWN6", "VP_WPN6",
                "RUSERGP6", "RGPF6", "RGPE6", "RGPN6", "RTGTOFF6", "RTGTOFE6", "RTGTOFN6", "RNP6", "RRNP6",
                "VTGT_NP6", "VTGT_NR6", "MSGBAR6",
            };
            foreach (string name in sprites)
                prj.Add("SHP", name, NextId(), ShapeWriter.Write(8, 8, 15, 4, 4));
            // The damage figure: its frame and, at the next id, its wireframe.
            prj.Add("SHP", "WIREDMG6", DamageShapeId, ShapeWriter.Write(40, 60, 0));
            prj.Add("SHP", "WIREDMG7", DamageShapeId + 1, ShapeWriter.Write(40, 60, 20));

            // CPIT: five 8-byte records, then gauges 0..18 as x, y, width, height.
            var cpit = new byte[24 * 8];
            for (int g = 0; g < 19; g++)
            {
                int i = (5 + g) * 8;
                Put16(cpit, i, 10 + (g % 5) * 120);
                Put16(cpit, i + 2, 10 + (g / 5) * 110);
                Put16(cpit, i + 4, 100);
                Put16(cpit, i + 6, 80);
            }
            prj.Add("CPIT", "SMPLCPIT", NextId(), cpit);

            // HUD: the damage shape id at 0x28, then fifteen boxes in percent from byte 52.
            var hud = new byte[292];
            Put32(hud, 0x28, DamageShapeId);
            for (int i = 0; i < 15; i++)
            {
                int o = 52 + i * 16;
                int x = (i % 3) * 33, y = (i / 3) * 20;
                Put32(hud, o, x);
                Put32(hud, o + 4, y);
                Put32(hud, o + 8, 30);
                Put32(hud, o + 12, 18);
            }
            prj.Add("HUD", "SMPLHUD", NextId(), hud);

            prj.Add("FONT", "BASE6X76", NextId(), FontBytes());
        }

        static byte[] FontBytes()
        {
            // "1." magic, 128 glyphs of 7 rows; every glyph 6 pixels wide and blank.
            const int count = 128, height = 7, width = 6;
            int glyphSize = 4 + width * height;
            var d = new byte[16 + count * 4 + count * glyphSize];
            d[0] = (byte)'1'; d[1] = (byte)'.'; d[2] = (byte)'0'; d[3] = (byte)'0';
            Put32(d, 4, count);
            Put32(d, 8, height);
            for (int c = 0; c < count; c++)
            {
                int p = 16 + count * 4 + c * glyphSize;
                Put32(d, 16 + c * 4, p);
                Put32(d, p, width);
            }
            return d;
        }

        // ---- tables ------------------------------------------------------------------------

        // Where the project's extractors read the tables in mercsw.dll (the values of their
        // constants): WeaponTable, its pilot values, EffectTable and HudLayout.
        internal const uint WeaponTableVa = 0x1009A038, WeaponRecordSize = 104, PilotValueVa = 0x10098758;
        const uint EffectTableVa = 0x1009BB08, EffectRecordSize = 44;
        const uint HudRectVa = 0x1008F598, HudOriginVa = 0x1008F840;
        internal const uint ProjectileFireHook = 0x1006C554;

        /// <summary>
        /// Writes the mission's weapon, effect and HUD records into the game folder's mercsw.dll
        /// (written before, with its tables zero): weapon type 1 a laser, type 2 an autocannon
        /// with ammunition, both fired as projectiles; 36 short effects, the first six shown with
        /// the blast model; 34 HUD gauge rectangles; and, where the input and pilot voice tables
        /// are empty, the piloting channels and silent voices.
        /// </summary>
        public static void PatchMercsw(byte[] d)
        {
            SampleTestModes.PatchMercsw(d);
            for (uint t = 1; t <= 2; t++)
            {
                bool laser = t == 1;
                int o = FileOffset(d, WeaponTableVa + t * WeaponRecordSize);
                Put32(d, o + 0, 0);
                Put32(d, o + 4, unchecked((int)ProjectileFireHook));
                Put32(d, o + 8, 4);                         // flags: the pilot may select it
                Put32(d, o + 16, laser ? 1 : 2);            // projectile (shot model) type
                Put32(d, o + 20, 1);                        // impact effect
                Put32(d, o + 44, 1);                        // burst
                Put32(d, o + 48, laser ? 0 : 20);           // shots per ton
                PutF(d, o + 60, laser ? 60f : 30f);         // speed, units per tick
                PutF(d, o + 64, laser ? 5f : 8f);           // damage
                PutF(d, o + 68, laser ? 3f : 1f);           // heat
                PutF(d, o + 80, 45000f);                    // range in cm
                Put32(d, o + 84, laser ? 90 : 120);         // recycle ticks
                Put32(d, o + 92, 500);                      // lifetime ticks
                byte[] name = Encoding.ASCII.GetBytes(laser ? "SMLASER" : "SMCANNON");
                Buffer.BlockCopy(name, 0, d, o + 96, name.Length);
                Put16(d, FileOffset(d, PilotValueVa + t * 2), 10);
            }
            for (uint e = 0; e < 36; e++)
            {
                int o = FileOffset(d, EffectTableVa + e * EffectRecordSize);
                Put32(d, o + 0, 30);                        // duration
                Put32(d, o + 20, e < 6 ? 1 : 0);            // uses a model
            }
            for (uint g = 0; g < 34; g++)
            {
                int r = FileOffset(d, HudRectVa + g * 20);
                int x = 10 + (int)(g % 6) * 100, y = 10 + (int)(g / 6) * 70;
                Put32(d, r + 4, x);
                Put32(d, r + 8, y);
                Put32(d, r + 12, x + 89);
                Put32(d, r + 16, y + 59);
            }
            if (BitConverter.ToUInt32(d, FileOffset(d, ControlTableVa)) == 0)
                PutInputTables(d);
            // Each of the 33 pilot voices points at its eight radio lines: here all at one row of
            // lines with no text and no sound, but for line 4 (the reply to a follow order).
            for (uint i = 0; i < 33; i++)
            {
                int o = FileOffset(d, PilotVoicesVa + i * 4);
                if (BitConverter.ToUInt32(d, o) == 0) Put32(d, o, unchecked((int)SilentVoiceVa));
            }
            Put32(d, FileOffset(d, SilentVoiceVa + 4 * 12), SamplePlay.FollowReplySound);
        }

        // The input tables InputSystem.FromDll reads, and a free stretch of the data section
        // for their strings.
        const uint ControlTableVa = 0x10094628, ControlBlockVa = 0x100A7AE8, CommandTableVa = 0x10095148;
        const uint KeyTokenTableVa = 0x10095500, KeyboardNamesVa = 0x10097530, StringsVa = 0x100AF000;
        // SoundTables: the pilot voices' pointer table, and 96 zero bytes in the free stretch.
        const uint PilotVoicesVa = 0x1008C9C0, SilentVoiceVa = 0x100AF800;

        /// <summary>
        /// The piloting channels: name, offset in the control block, type (0 an axis, 1 a held
        /// key, 2 a key's press), initial value, minimum, maximum, acceleration shift and output
        /// shift. The throttle float is -1/64..1/64, the legs' turn -1024..1024, the torso's twist
        /// -90..90 degrees, its pitch -20..20; the rest are the key bytes the mission code reads.
        /// </summary>
        static readonly (string Name, int Offset, int Type, int Min, int Max, int Accel, int Out)[] Channels =
        {
            ("throttle", 8, 0, -1, 1, 2, 6),
            ("throttle_plus", 100, 1, 0, 0, 0, 0),
            ("throttle_minus", 101, 1, 0, 0, 0, 0),
            ("throttle_reset", 102, 2, 0, 0, 0, 0),
            ("legs_pan", 16, 0, -1024, 1024, 2, 0),
            ("legs_pan_plus", 103, 1, 0, 0, 0, 0),
            ("legs_pan_minus", 104, 1, 0, 0, 0, 0),
            ("legs_pan_reset", 105, 2, 0, 0, 0, 0),
            ("torso_pan", 4, 0, -90, 90, 2, 0),
            ("torso_pan_plus", 106, 1, 0, 0, 0, 0),
            ("torso_pan_minus", 107, 1, 0, 0, 0, 0),
            ("torso_pan_reset", 108, 2, 0, 0, 0, 0),
            ("torso_tilt", 0, 0, -20, 20, 2, 0),
            ("torso_tilt_plus", 109, 1, 0, 0, 0, 0),
            ("torso_tilt_minus", 110, 1, 0, 0, 0, 0),
            ("jumpjet_enabled", 29, 1, 0, 0, 0, 0),
            ("weapon_fire", 37, 1, 0, 0, 0, 0),
            ("target_reticle", 55, 2, 0, 0, 0, 0),
        };

        /// <summary>Keyboard bits (as Mw2Input numbers them) and the names inputw.map uses.</summary>
        static readonly (int Bit, string Name)[] KeyNames =
        {
            (0, "Esc"), (14, "Tab"), (15, "q"), (16, "w"), (17, "e"), (18, "r"), (19, "t"), (27, "Enter"),
            (29, "a"), (30, "s"), (31, "d"), (32, "f"), (33, "g"), (34, "h"), (35, "j"), (36, "k"), (37, "l"),
            (43, "z"), (44, "x"), (45, "c"), (46, "v"), (47, "b"), (48, "n"), (49, "m"), (56, "Space"),
        };

        /// <summary>The bindings written to inputw.map: W and S throttle, A and D turn, Q and E
        /// twist the torso, G and V pitch it up and down, X stops, C centres the legs, Space jumps,
        /// Enter fires, T targets at the reticle.</summary>
        public static readonly (string Channel, string Key)[] Bindings =
        {
            ("throttle_plus", "w"), ("throttle_minus", "s"), ("throttle_reset", "x"),
            ("legs_pan_minus", "a"), ("legs_pan_plus", "d"), ("legs_pan_reset", "c"),
            ("torso_pan_minus", "q"), ("torso_pan_plus", "e"), ("torso_pan_reset", "z"),
            ("torso_tilt_plus", "g"), ("torso_tilt_minus", "v"),
            ("jumpjet_enabled", "Space"), ("weapon_fire", "Enter"), ("target_reticle", "t"),
        };

        /// <summary>
        /// Fills the DLL's input tables for the piloting channels above; every other channel,
        /// command and key token gets an empty name.
        /// </summary>
        static void PutInputTables(byte[] d)
        {
            uint next = StringsVa;
            uint Str(string text)
            {
                uint at = next;
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                Buffer.BlockCopy(bytes, 0, d, FileOffset(d, at), bytes.Length);
                next += (uint)bytes.Length + 1;
                return at;
            }
            uint empty = Str("");
            for (uint i = 0; i < 89; i++)
            {
                int o = FileOffset(d, ControlTableVa + i * 32);
                if (i < Channels.Length)
                {
                    var c = Channels[i];
                    Put32(d, o, (int)Str(c.Name));
                    Put32(d, o + 4, (int)(ControlBlockVa + (uint)c.Offset));
                    Put32(d, o + 8, c.Type);
                    Put32(d, o + 12, 0);
                    Put32(d, o + 16, c.Min);
                    Put32(d, o + 20, c.Max);
                    Put32(d, o + 24, c.Accel);
                    Put32(d, o + 28, c.Out);
                }
                else
                {
                    Put32(d, o, (int)empty);
                    Put32(d, o + 4, (int)(ControlBlockVa + 0x9F));
                    Put32(d, o + 8, 1);
                }
            }
            for (uint i = 0; i < 190; i++)
                Put32(d, FileOffset(d, CommandTableVa + i * 5), (int)empty);
            for (uint i = 0; i < 27; i++)
                Put32(d, FileOffset(d, KeyTokenTableVa + i * 6), (int)empty);
            foreach (var (bit, name) in KeyNames)
                Put32(d, FileOffset(d, KeyboardNamesVa + (uint)bit * 4), (int)Str(name));
        }

        /// <summary>The inputw.map lines for <see cref="Bindings"/>.</summary>
        public static string[] InputMap()
        {
            var lines = new List<string>();
            foreach (var (channel, key) in Bindings)
            {
                lines.Add(channel + " {");
                lines.Add("+keyboard " + key);
                lines.Add("}");
            }
            return lines.ToArray();
        }

        /// <summary>The file offset of a virtual address, through the PE section headers.</summary>
        internal static int FileOffset(byte[] d, uint va)
        {
            int pe = BitConverter.ToInt32(d, 0x3C);
            int sections = BitConverter.ToUInt16(d, pe + 6);
            int optionalSize = BitConverter.ToUInt16(d, pe + 20);
            uint imageBase = BitConverter.ToUInt32(d, pe + 24 + 28);
            for (int s = 0; s < sections; s++)
            {
                int h = pe + 24 + optionalSize + s * 40;
                uint start = imageBase + BitConverter.ToUInt32(d, h + 12);
                uint raw = BitConverter.ToUInt32(d, h + 16);
                uint rawOffset = BitConverter.ToUInt32(d, h + 20);
                if (va >= start && va - start < raw) return (int)(rawOffset + (va - start));
            }
            throw new InvalidDataException($"VA {va:x} is not in the DLL's data");
        }

        internal static void PutF(byte[] d, int o, float v) => Put32(d, o, BitConverter.SingleToInt32Bits(v));

        // ---- pictures and palette ----------------------------------------------------------

        static byte[] PaletteBytes()
        {
            // A grey ramp with a few colours, 6 bits per channel.
            var d = new byte[768];
            for (int i = 0; i < 256; i++)
            {
                d[i * 3] = (byte)(i >> 2);
                d[i * 3 + 1] = (byte)(i >> 2);
                d[i * 3 + 2] = (byte)(i >> 2);
            }
            return d;
        }

        internal static byte[] CelBytes(int width, int height, byte colour)
        {
            var d = new byte[4 + width * height];
            Put16(d, 0, width);
            Put16(d, 2, height);
            for (int i = 4; i < d.Length; i++) d[i] = colour;
            return d;
        }

        // ---- bytes -------------------------------------------------------------------------

        internal static byte[] Incl(string name) => Concat(S16(0), Text(name, name.Length + 1));

        internal static byte[] Text(string s, int size)
        {
            var d = new byte[size];
            Encoding.ASCII.GetBytes(s, 0, Math.Min(s.Length, size), d, 0);
            return d;
        }

        internal static byte[] S16(int v) => new[] { (byte)v, (byte)(v >> 8) };

        static byte[] U16s(params int[] values)
        {
            var d = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++) Put16(d, i * 2, values[i]);
            return d;
        }

        internal static byte[] Concat(params byte[][] parts)
        {
            int n = 0;
            foreach (var p in parts) n += p.Length;
            var d = new byte[n];
            int o = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, d, o, p.Length); o += p.Length; }
            return d;
        }

        internal static void Put16(byte[] d, int o, int v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
        }

        internal static void Put32(byte[] d, int o, int v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
            d[o + 2] = (byte)(v >> 16);
            d[o + 3] = (byte)(v >> 24);
        }
    }
}
