using System;
using System.Collections.Generic;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// What instant action reads, added to the sample folder:
    /// <list type="bullet">
    /// <item>MW2SHELL.DLL: the random mission generator's tables (MW2.Shell.ShellRmgTables: its
    /// texts and file name patterns, one room template, the planets, mission types, factions,
    /// planet prefixes, pilots, difficulty rows and the chassis rows, which name the sample's two
    /// mechs) and the instant action tables (ShellInstantActionTables: the six points' chassis,
    /// the two rosters, the skill rows, the worlds and the base row).</item>
    /// <item>RMG/: the generator's maps, one scene for each template the generator can pick
    /// (mis0scn1 .. mis9scn2: the palette group, the teams, the player's start, the world, the
    /// user star and the orders), and the objective areas it copies (a target depot).</item>
    /// <item>The filler rooms, the planet file, the player's start nav and the (empty) objective
    /// steps beside MW2.PRJ, which a generated mission includes by name; mw2rmg.cfg; a SKYGND.PAR
    /// line for RAN0; the shapes of the instant action and mission settings screens.</item>
    /// </list>
    /// </summary>
    public static class SampleInstantAction
    {
        /// <summary>The worlds of the mission settings screen and the generator, in order.</summary>
        public static readonly string[] Planets =
        {
            "Sample Prime", "Sample Minor", "Alpha Ridge", "Beta Flats", "Gamma Wastes", "Delta Reach", "Epsilon Dunes",
            "Zeta Marsh", "Eta Peaks", "Theta Basin", "Iota Shelf", "Kappa Vale", "Lambda Steppe", "Mu Crater", "Nu Glacier",
        };
        /// <summary>The mission types, indexed by the 1-based type of the settings screen (0 unused).</summary>
        public static readonly string[] MissionTypes = { "None", "Destroy", "Defend", "Recon" };
        /// <summary>The factions: name, short name (for unit names) and code (a contract's employer).</summary>
        public static readonly (string Name, string Short, string Code)[] Factions =
        {
            ("Alpha League", "AL", "ALPHA"), ("Beta League", "BL", "BETA"), ("Gamma League", "GL", "GAMMA"),
            ("Delta Band", "DB", "DELTA"), ("Epsilon Band", "EB", "EPSILON"), ("Zeta Band", "ZB", "ZETA"),
            ("Eta Band", "HB", "ETA"), ("Raiders", "RA", "RAIDER"),
        };
        /// <summary>The pilots the generator names enemy mechs after.</summary>
        public static readonly string[] Pilots =
        {
            "ADA", "BEN", "CAL", "DEE", "ELI", "FAY", "GUS", "HAL", "IDA", "JON", "KIM", "LEO", "MAX", "NED",
        };
        /// <summary>The planet file prefix every world uses; the planet file is "pl" + prefix.</summary>
        public const string PlanetPrefix = "smpl";
        /// <summary>The objective areas (the template's buildings) and the filler rooms (slots
        /// Buildings to Rooms; a mission includes each file once, so every slot has its own).</summary>
        public static readonly string[] ObjectiveAreas = { "rmgdepot", "rmgtank", "rmgbunkr" };
        public static readonly string[] FillerAreas = { "rmgroom3", "rmgroom4", "rmgroom5", "rmgroom6", "rmgroom7", "rmgroom8", "rmgroom9" };
        /// <summary>Rooms in the template: objectives come from the first Buildings areas, fillers
        /// from the rest, Rooms - Buildings + 1 areas in all (seven: a second row of rooms).</summary>
        public const int TemplateRooms = 9, TemplateBuildings = 3;
        /// <summary>A room's width and depth in cm.</summary>
        public const float RoomSize = 20000f;
        /// <summary>The player's start nav file, beside MW2.PRJ.</summary>
        public const string StartNav = "rmgstart";
        /// <summary>The player team's time limit in a generated mission, in seconds.</summary>
        public const int TimeLimitSeconds = 20;
        /// <summary>The generator's file name patterns (printf style).</summary>
        public const string WorldFile = "ran%dwld1.bwd", SceneFile = "ran%dscn1.bwd", AreaSource = "RMG\\%s.bwd",
            SceneSource = "RMG\\%s.bwd", AreaFile = "%.4sobj%d.bwd", NavFile = "rannav%d.bwd", EnemyStarFile = "en%02dstar.bwd";
        /// <summary>The point chassis: point 0 the sample mech (economy row 0), point 3 a random
        /// enemy, the rest empty.</summary>
        public static readonly int[] PointChassis = { 0, -1, -1, -2, -1, -1 };
        /// <summary>The instant action base row (enemy skill rows base - 1 .. base - 3).</summary>
        public const int BaseRow = 6;

        // ShellRmgTables' addresses.
        const uint TemplateVa = 0x100B5410, PlanetVa = 0x100B5AA0, DifficultyBaseVa = 0x100B5B18, TypeVa = 0x100B5A8C;
        const uint FactionVa = 0x100B5A28, PrefixVa = 0x100B5948, PilotVa = 0x100B5B24, DifficultyVa = 0x100B5B88, ChassisVa = 0x100B5C08;
        // ShellInstantActionTables' addresses.
        const uint PointVa = 0x100B78C8, BaseRowVa = 0x100B78C0, FriendRosterVa = 0x100BB5B0, EnemyRosterVa = 0x100BB6C8;
        const uint SkillVa = 0x100B7850, IaPlanetVa = 0x100B2888;
        // A free stretch of the shell DLL's data section for the strings the tables point at.
        const uint StringsVa = 0x10050000, StringsEndVa = 0x10058000;

        /// <summary>The generator's texts, each at its own address in the shell DLL (the space up
        /// to the next address bounds it).</summary>
        static readonly (uint Va, string Text)[] Texts =
        {
            (0x100B6B44, "(instant)"),
            (0x100B6B54, "RMG: date %d %s seed %lu\n"),
            (0x100B6B90, "pay %ld / %ld\n"),
            (0x100B6BB4, "bad date\n"),
            (0x100B6BD0, "planet name too long\n"),
            (0x100B6BEC, "bad mission type\n"),
            (0x100B6C1C, "bad difficulty\n"),
            (0x100B6C48, "bad planet %s\n"),
            (0x100B6C6C, "type %d difficulty %d\n"),
            (0x100B6CA0, WorldFile),
            (0x100B6CB0, "creating %s\n"),
            (0x100B6CC0, "%s %s %s\n"),
            (0x100B6CD4, "planet file %s (%s)\n"),
            (0x100B6CFC, "en%02dstar"),
            (0x100B6D0C, AreaSource),
            (0x100B6D18, AreaFile),
            (0x100B6D28, "copy %s %s\n"),
            (0x100B6D3C, "%s"),
            (0x100B6D44, "%.4sstp%d"),
            (0x100B6D50, "rannav%d"),
            (0x100B6D64, "Alpha"),
            (0x100B6D74, "Beta"),
            (0x100B6D84, "Gamma"),
            (0x100B6D8C, NavFile),
            (0x100B6D9C, "%s"),
            (0x100B6DA4, "nav %s\n"),
            (0x100B6DB4, SceneSource),
            (0x100B6DC0, SceneFile),
            (0x100B6DD0, "scene %s %s\n"),
            (0x100B6DE4, "%s hires you for a %s mission against %s on %s. Land on %s. Pay %s credits. " +
                "Expect %d enemy mechs. %s well; a failed %s pays nothing more."),
            (0x100B7074, "ran%dbrf.bwd"),
            (0x100B7084, "The mission failed."),
            (0x100B70F0, "ran%ddbf.bwd"),
            (0x100B7100, "The mission succeeded: %s credits paid."),
            (0x100B7180, "ran%ddbs.bwd"),
            (0x100B7190, "light"),
            (0x100B7198, "medium"),
            (0x100B71A0, "heavy"),
            (0x100B71A8, "Employer: %s. %s offers a %s contract on %s against %s (%s resistance). " +
                "%s pays on %s for the %s: %s credits, %d mechs expected."),
            (0x100B73DC, "rnd%dcam1.bwd"),
            (0x100B74AC, "%s %s"),
            (0x100B74B4, "%s00std"),
            (0x100B74E4, "star mech %s in star %d\n"),
            (0x100B750C, EnemyStarFile),
            (0x100B751C, "pl%s"),
            (0x100BAC1C, "RMG: cannot create a file"),
            (0x100BAC3C, "RMG: bad parameter"),
            (0x100BAC60, "RMG: cannot open a file"),
            (0x100BAC80, "RMG: out of memory"),
        };

        /// <summary>Adds instant action's tables and files to the folder's files.</summary>
        public static void AddTo(List<(string Path, byte[] Bytes)> files)
        {
            PatchShellDll(files.Find(f => f.Path == SampleDlls.ShellDllName).Bytes);
            for (int g = 0; g < 10; g++)
                for (int k = 1; k <= 3; k++)
                    files.Add(($"RMG/mis{g}scn{k}.bwd", TemplateScene(g, k)));
            foreach (string area in ObjectiveAreas) files.Add(("RMG/" + area + ".bwd", ObjectiveArea()));
            for (int i = 0; i < FillerAreas.Length; i++) files.Add((FillerAreas[i] + ".bwd", FillerArea(i)));
            files.Add(("pl" + PlanetPrefix + ".bwd", PlanetFile()));
            files.Add((StartNav + ".bwd", SampleMission.NavBwd(0, 0, -40000, 180, "Start", 0)));
            // The objective steps the world includes in each objective room: empty here.
            for (int g = 0; g < 10; g++)
                for (int j = 1; j <= 2; j++)
                    files.Add(($"mis{g}stp{j}.bwd", new BwdWriter().ToBytes()));
            files.Add(("mw2rmg.cfg", RmgConfig()));
            int sky = files.FindIndex(f => f.Path == SkyGroundWriter.FileName);
            files[sky] = (SkyGroundWriter.FileName, Concat(files[sky].Bytes, Encoding.ASCII.GetBytes(SkyGroundWriter.Line("RAN0") + "\r\n")));
            string[] shapes =
            {
                "iaaprev", "iaanext", "iaaexit", "iaamisp", "iaalnch", "iaamlab", "mlbd",
                "iabexit", "laaeasy", "laamed", "laahard", "laadest", "laadefd", "laarecn", "solarsys", "ships",
            };
            foreach (string name in shapes)
                if (!files.Exists(f => f.Path == "SMK/" + name + ".shp"))
                    files.Add(("SMK/" + name + ".shp", ShapeWriter.WriteFrames(2, 60, 30, SampleFolder.ButtonColour)));
        }

        // ---- the generator's maps and areas -----------------------------------------------

        /// <summary>
        /// The map of template g, k (k stars, k objectives): the palette group and ground texture,
        /// team 0 (the player, side 0) and teams 1..k (the enemy stars, side 1), the player's start,
        /// the world and the user star; the player's orders reach the start and destroy each
        /// objective area (named by the generator's area file pattern) within the time limit; each
        /// enemy star starts at its objective's nav and hunts the player.
        /// </summary>
        static byte[] TemplateScene(int g, int k)
        {
            var w = new BwdWriter();
            w.Add("PALG", U16(1));
            w.Add("BMPJ", SampleMission.Concat(SampleMission.S16(3300), SampleMission.Text("SMPLGRND", 9)));
            w.Add("BMID", SampleMission.Concat(U16(330), SampleMission.S16(-1)));
            SampleMission.AddLances(w, k + 1);
            w.Add("INCL", SampleMission.Incl(StartNav));
            w.Add("INCL", SampleMission.Incl("randwld1"));
            w.Add("INCL", SampleMission.Incl("userstar"));
            var orders = new List<byte[]> { SampleMission.Order(0x100, false, false, StartNav, "Start") };
            for (int j = 1; j <= k; j++)
                orders.Add(SampleMission.Order(0x1, true, true, $"mis{g}obj{j}", "Destroy the target " + j));
            w.Add("MTBL", SampleMission.Orders(0, TimeLimitSeconds, orders.ToArray()));
            for (int t = 1; t <= k; t++)
                w.Add("MTBL", SampleMission.Orders(t, 0,
                    SampleMission.Order(0x100, false, false, "rannav" + t, "Guard"),
                    SampleMission.Order(0x8, false, false, "userstar", "Destroy the intruder")));
            return w.ToBytes();
        }

        /// <summary>An objective area: a depot (node 0) that leaves rubble (node 1), strength 20,
        /// objective mask 0x1, targetable.</summary>
        static byte[] ObjectiveArea()
        {
            var w = new BwdWriter();
            w.Add("OBJ", SampleMission.Obj(0, -1, 1, 0, 0, 0, 0, 0, SampleMission.PolyDepot));
            w.Add("OBJ", SampleMission.Obj(1, -1, 3, 0, 0, 0, 0, 0, SampleMission.PolyRubble));
            w.Add("GT", SampleMission.Gt(0, 1, 20, 0x1, 0x400, "Target"));
            return w.ToBytes();
        }

        /// <summary>A filler room: a hut, a wall or a tower in turn.</summary>
        static byte[] FillerArea(int i)
        {
            int[] polys = { SampleMission.PolyHut, SampleMission.PolyWall, SampleMission.PolyTower };
            return new BwdWriter().Add("OBJ", SampleMission.Obj(0, -1, 1, 0, 0, 0, 0, 0, polys[i % 3])).ToBytes();
        }

        /// <summary>The planet file: normal gravity, a day of 24 hours, 20 degrees, a breathable
        /// atmosphere.</summary>
        static byte[] PlanetFile()
        {
            var d = new byte[60];
            SampleMission.Put32(d, 0, 65536);
            SampleMission.Put32(d, 12, 86400);
            SampleMission.Put32(d, 28, 20);
            SampleMission.Put32(d, 48, 1);
            return new BwdWriter().Add("PLNT", d).ToBytes();
        }

        /// <summary>mw2rmg.cfg: the generator's 243-byte parameter block (the first world, a
        /// destroy mission, medium difficulty).</summary>
        public static byte[] RmgConfig()
        {
            var d = new byte[243];
            Encoding.ASCII.GetBytes(Planets[0], 0, Planets[0].Length, d, 14);
            d[30] = 1;
            d[225] = 2;
            return d;
        }

        // ---- MW2SHELL.DLL ------------------------------------------------------------------

        /// <summary>Writes the generator's and instant action's tables into MW2SHELL.DLL's bytes.</summary>
        public static void PatchShellDll(byte[] d)
        {
            Func<string, uint> Str = SampleCareer.Strings(d, StringsVa, StringsEndVa);
            void P32(uint va, int v) => SampleMission.Put32(d, Offset(d, va), v);
            void P16(uint va, int v) => SampleMission.Put16(d, Offset(d, va), v);
            void PStr(uint va, string s) => P32(va, (int)Str(s));
            void InPlace(uint va, string s)
            {
                byte[] b = Encoding.ASCII.GetBytes(s + "\0");
                Buffer.BlockCopy(b, 0, d, Offset(d, va), b.Length);
            }

            for (int i = 0; i < Texts.Length; i++)
            {
                uint end = i + 1 < Texts.Length ? Texts[i + 1].Va : Texts[i].Va + 32;
                if (Texts[i].Va + Texts[i].Text.Length + 1 > end)
                    throw new InvalidOperationException("text at " + Texts[i].Va.ToString("x8") + " runs into the next");
                InPlace(Texts[i].Va, Texts[i].Text);
            }

            // The template: rooms and buildings, then the area slots (11-byte name, width, flag,
            // depth): the objective areas, then the fillers up to slot Rooms (which a draw of
            // 32767 reaches); the later slots of the 57 stay empty.
            P16(TemplateVa + 15, TemplateRooms);
            P16(TemplateVa + 17, TemplateBuildings);
            for (uint i = 0; i <= TemplateRooms; i++)
            {
                uint a = TemplateVa + 19 + i * 23;
                string name = i < TemplateBuildings ? ObjectiveAreas[i] : FillerAreas[i - TemplateBuildings];
                InPlace(a, name);
                P32(a + 11, BitConverter.SingleToInt32Bits(RoomSize));
                P32(a + 15, 0);
                P32(a + 19, BitConverter.SingleToInt32Bits(RoomSize));
            }
            for (int i = 0; i < Planets.Length; i++)
            {
                uint r = PlanetVa + (uint)i * 8;
                PStr(r, Planets[i]);
                P16(r + 4, i % 3);
                P16(r + 6, i);
                uint ia = IaPlanetVa + (uint)i * 12;
                PStr(ia, Planets[i]);
                P32(ia + 4, i % 3);
                P32(ia + 8, i);
            }
            P32(DifficultyBaseVa, 7);
            for (int i = 0; i < MissionTypes.Length; i++) PStr(TypeVa + (uint)i * 4, MissionTypes[i]);
            // Seven faction records: the eighth would overlap the mission types.
            for (int i = 0; i < 7; i++)
            {
                uint r = FactionVa + (uint)i * 14;
                PStr(r, Factions[i].Name);
                PStr(r + 4, Factions[i].Short);
                PStr(r + 10, Factions[i].Code);
            }
            for (uint i = 0; i < 56; i++) PStr(PrefixVa + i * 4, PlanetPrefix);
            // Thirteen pilots: the fourteenth record lies under the first difficulty row.
            for (int i = 0; i < 13; i++) PStr(PilotVa + (uint)i * 8, Pilots[i]);
            // Difficulty rows: fire chance, near, far and detect ranges, skill.
            for (uint r = 0; r < 9; r++)
            {
                int[] row = { 3, 400, 800, 1500, 3, 0, 0 };
                for (uint c = 0; c < 7; c++) P16(DifficultyVa + r * 14 + c * 2, row[c]);
            }
            // 48 chassis rows, the two sample mechs in turn.
            for (int i = 0; i < 48; i++)
            {
                var m = SampleCareer.Mechs[(i + 1) % 2];
                uint a = ChassisVa + (uint)i * 32;
                PStr(a, m.Code);
                PStr(a + 4, m.Code);
                PStr(a + 8, m.Model);
                PStr(a + 12, m.Name);
                P32(a + 16, m.Tons);
                P32(a + 24, 3044);
            }

            // Instant action: the points, the base row, the rosters, the skill rows.
            for (uint i = 0; i < 6; i++) P32(PointVa + i * 56 + 40, PointChassis[i]);
            P32(BaseRowVa, BaseRow);
            Roster(d, FriendRosterVa, new[] { "SAMPLE PILOT", "WINGMAN ONE", "WINGMAN TWO" }, "Sample unit");
            Roster(d, EnemyRosterVa, new[] { "FOE ONE", "FOE TWO", "FOE THREE" }, "Sample foes");
            for (uint r = 0; r < 9; r++)
            {
                int[] row = { 50, 400, 800, 1500, 3 };
                for (uint c = 0; c < 5; c++) P16(SkillVa + r * 10 + c * 2, row[c]);
            }
        }

        /// <summary>A roster: three panels, none in use, up to 100 tons, four empty slots (chassis
        /// -1) with their pilots and a unit line.</summary>
        static void Roster(byte[] d, uint va, string[] pilots, string unit)
        {
            int o = Offset(d, va);
            SampleMission.Put32(d, o + 8, 3);
            SampleMission.Put32(d, o + 16, 100);
            for (int s = 0; s < 4; s++)
            {
                int r = o + 20 + s * 64;
                SampleMission.Put32(d, r, -1);
                string pilot = pilots[Math.Min(s, pilots.Length - 1)];
                Encoding.ASCII.GetBytes(pilot, 0, pilot.Length, d, r + 20);
                Encoding.ASCII.GetBytes(unit, 0, unit.Length, d, r + 42);
            }
        }

        // ---- bytes -------------------------------------------------------------------------

        /// <summary>The file offset of a virtual address, through the PE section headers.</summary>
        static int Offset(byte[] d, uint va) => SampleMission.FileOffset(d, va);

        static byte[] U16(int v) => new[] { (byte)v, (byte)(v >> 8) };

        static byte[] Concat(byte[] a, byte[] b)
        {
            var d = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, d, 0, a.Length);
            Buffer.BlockCopy(b, 0, d, a.Length, b.Length);
            return d;
        }
    }
}
