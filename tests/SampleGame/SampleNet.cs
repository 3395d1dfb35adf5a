using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static SampleGame.SampleMission;

namespace SampleGame
{
    /// <summary>
    /// What only the net game reads, added to a sample folder that already holds MW2.PRJ with the
    /// sample mission: the chassis list (MTAB/MECH) with one standard loadout per chassis (MEK
    /// CODE00STD, a copy of the sample mission's loadouts), and one net mission, MISSIONS/NET1.mwm:
    /// a tar holding the scene NET1SCN1, the mission name and the limits of its one mode (free for
    /// all, two players). The scene uses the sample mission's palette, ground, world and nav points;
    /// player 1 starts at the player's start and player 2 at the enemy's start, 120 m apart and
    /// facing each other; the players' units come from the roster files en00star and en01star that
    /// the lobby makes at launch.
    /// </summary>
    public static class SampleNet
    {
        /// <summary>The net mission's prefix; its root scene file is NET1SCN1.</summary>
        public const string Prefix = "NET1";
        /// <summary>The net mission's name as the lobby shows it.</summary>
        public const string MissionName = "Sample Duel";
        /// <summary>The mission archive's file name under MISSIONS.</summary>
        public const string MissionFile = "NET1.mwm";
        /// <summary>The players the mission takes.</summary>
        public const int MaxPlayers = 2;
        /// <summary>The battle's length in mission seconds; its end takes both players to the
        /// scores.</summary>
        public const int TimeLimitSeconds = 90;

        /// <summary>The chassis list: code, model, name, tons and the sample loadout each one's
        /// standard variant copies. The first is the lobby's starting chassis.</summary>
        public static readonly (string Code, string Model, string Name, int Tons, string Mek)[] Chassis =
        {
            ("SMA", SampleMission.PlayerMech, "Sample Mech", 35, SampleMission.PlayerMek),
            ("SMB", SampleMission.EnemyMech, "Sample Foe", 30, SampleMission.EnemyMek),
        };

        /// <summary>The standard loadout name of a chassis code, as the lobby looks it up.</summary>
        public static string StandardMek(string code) => code + "00STD";

        /// <summary>The hook for SampleFolder's file list: replaces its MW2.PRJ (which must
        /// already hold the sample mission) with one that adds the chassis list and loadouts, adds
        /// the mission's line to SKYGND.PAR, and adds MISSIONS/NET1.mwm.</summary>
        public static void Add(List<(string Path, byte[] Bytes)> files)
        {
            int at = files.FindIndex(f => f.Path == "MW2.PRJ");
            byte[] prj = AddToArchive(files[at].Bytes);
            files[at] = ("MW2.PRJ", prj);
            int sky = files.FindIndex(f => f.Path == SkyGroundWriter.FileName);
            files[sky] = (SkyGroundWriter.FileName, Concat(files[sky].Bytes, Encoding.ASCII.GetBytes(SkyGroundWriter.Line(Prefix) + "\r\n")));
            files.Add(("MISSIONS/" + MissionFile, MissionArchive(prj)));
        }

        /// <summary>The archive with MTAB/MECH and one MEK CODE00STD per chassis added after its
        /// own entries, on the next free ids.</summary>
        public static byte[] AddToArchive(byte[] archive)
        {
            var entries = ReadPrj(archive);
            int nextId = 1;
            foreach (var e in entries) nextId = Math.Max(nextId, e.Id + 1);
            var prj = new PrjWriter();
            foreach (var e in entries)
                prj.Add(e.Type, e.Name, e.Id, e.Data);
            prj.Add("MTAB", "MECH", nextId++, MechTable());
            foreach (var c in Chassis)
            {
                var mek = entries.Find(e => e.Type == "MEK" && e.Name == c.Mek);
                if (mek.Data == null) throw new InvalidOperationException("MW2.PRJ lacks the loadout " + c.Mek);
                prj.Add("MEK", StandardMek(c.Code), nextId++, mek.Data);
            }
            return prj.ToBytes();
        }

        /// <summary>The mission archive NET1.mwm, on the palette the archive's SMPLPAL has.</summary>
        public static byte[] MissionArchive(byte[] archive)
        {
            var pal = ReadPrj(archive).Find(e => e.Type == "PAL" && e.Name == "SMPLPAL");
            if (pal.Data == null) throw new InvalidOperationException("MW2.PRJ lacks the sample mission's palette SMPLPAL");
            return MissionTar(pal.Id);
        }

        // ---- the archive -------------------------------------------------------------------

        struct Entry
        {
            public string Type, Name;
            public int Id;
            public byte[] Data;
        }

        /// <summary>The entries of an archive in PrjWriter's layout, in file order.</summary>
        static List<Entry> ReadPrj(byte[] d)
        {
            var list = new List<Entry>();
            int count = BitConverter.ToInt32(d, 4);
            for (int i = 0; i < count; i++)
            {
                int r = 8 + i * 32;
                int offset = BitConverter.ToInt32(d, r + 24), length = BitConverter.ToInt32(d, r + 28);
                var data = new byte[length];
                Buffer.BlockCopy(d, offset, data, 0, length);
                list.Add(new Entry
                {
                    Type = Ascii(d, r, 4),
                    Name = Ascii(d, r + 4, 16),
                    Id = BitConverter.ToInt32(d, r + 20),
                    Data = data,
                });
            }
            return list;
        }

        /// <summary>MTAB/MECH: the record count, then 46-byte records with the code at 3, the
        /// model at 7, the name at 16, the tonnage at 41 and the tech base at 45.</summary>
        static byte[] MechTable()
        {
            var d = new byte[4 + Chassis.Length * 46];
            Put32(d, 0, Chassis.Length);
            for (int i = 0; i < Chassis.Length; i++)
            {
                int o = 4 + i * 46;
                var c = Chassis[i];
                Encoding.ASCII.GetBytes(c.Code, 0, c.Code.Length, d, o + 3);
                Encoding.ASCII.GetBytes(c.Model, 0, Math.Min(9, c.Model.Length), d, o + 7);
                Encoding.ASCII.GetBytes(c.Name, 0, Math.Min(25, c.Name.Length), d, o + 16);
                d[o + 41] = (byte)c.Tons;
                d[o + 45] = 0;
            }
            return d;
        }

        // ---- the mission -------------------------------------------------------------------

        static byte[] MissionTar(int paletteId)
        {
            string p = Prefix.ToLowerInvariant();
            var files = new List<(string, byte[])>
            {
                (p + "scn1.bwd", SceneBwd(paletteId)),
                (p + "name.txt", Encoding.ASCII.GetBytes(MissionName + "&X")),
                (p + "lim0.txt", Encoding.ASCII.GetBytes("FREE\r\nMAXPLAYERS " + MaxPlayers + "\r\n")),
            };
            return Tar(files);
        }

        static byte[] SceneBwd(int paletteId)
        {
            var w = new BwdWriter();
            w.Add("PALG", S16(paletteId));
            // The sample mission's ground texture: CEL 3300 as texture 330.
            w.Add("BMPJ", Concat(S16(3300), Text("SMPLGRND", 9)));
            w.Add("BMID", Concat(S16(330), S16(-1)));
            // STAR: each player's team is its own side and paint, formation DUEL.
            var star = new byte[MaxPlayers * 24];
            for (int t = 0; t < MaxPlayers; t++)
            {
                Put32(star, t * 24, t);
                Put32(star, t * 24 + 4, t);
                Encoding.ASCII.GetBytes("DUEL", 0, 4, star, t * 24 + 8);
            }
            w.Add("STAR", star);
            // FTBL: a one-slot formation.
            var ftbl = new byte[16 + 12];
            Encoding.ASCII.GetBytes("DUEL", 0, 4, ftbl, 0);
            w.Add("FTBL", ftbl);
            w.Add("INCL", Incl(SampleMission.NavStart));
            w.Add("INCL", Incl(SampleMission.NavEnemy));
            w.Add("INCL", Incl(SampleMission.World));
            // Each team's first order names its start (team 0 the player's start, team 1 the
            // enemy's); the second, mandatory, waits for ever, so the battle runs until the time
            // limit ends it for both.
            w.Add("MTBL", Orders(0, TimeLimitSeconds, Order(0x100, false, false, SampleMission.NavStart, "Start"),
                Order(0x0, false, true, "", "Fight until the time runs out")));
            w.Add("MTBL", Orders(1, TimeLimitSeconds, Order(0x100, false, false, SampleMission.NavEnemy, "Start"),
                Order(0x0, false, true, "", "Fight until the time runs out")));
            // The roster files the lobby hands over at launch, one per player.
            for (int t = 0; t < MaxPlayers; t++)
                w.Add("INCL", Incl(string.Format("en{0:00}star", t)));
            return w.ToBytes();
        }

        /// <summary>A ustar archive: a 512-byte header per file (name, mode, size in octal,
        /// checksum), the data padded to 512, then two empty blocks.</summary>
        static byte[] Tar(List<(string Name, byte[] Data)> files)
        {
            var s = new MemoryStream();
            foreach (var (name, data) in files)
            {
                var h = new byte[512];
                Encoding.ASCII.GetBytes(name, 0, name.Length, h, 0);
                Octal(h, 100, 8, 420);
                Octal(h, 108, 8, 0);
                Octal(h, 116, 8, 0);
                Octal(h, 124, 12, data.Length);
                Octal(h, 136, 12, 0);
                for (int i = 148; i < 156; i++) h[i] = (byte)' ';
                h[156] = (byte)'0';
                Encoding.ASCII.GetBytes("ustar\0" + "00", 0, 8, h, 257);
                int sum = 0;
                foreach (byte b in h) sum += b;
                Octal(h, 148, 7, sum);
                s.Write(h, 0, 512);
                s.Write(data, 0, data.Length);
                int pad = (512 - data.Length % 512) % 512;
                s.Write(new byte[pad], 0, pad);
            }
            s.Write(new byte[1024], 0, 1024);
            return s.ToArray();
        }

        /// <summary>An octal number in size - 1 digits and a NUL.</summary>
        static void Octal(byte[] h, int at, int size, int value)
        {
            string text = Convert.ToString(value, 8).PadLeft(size - 1, '0');
            Encoding.ASCII.GetBytes(text, 0, size - 1, h, at);
            h[at + size - 1] = 0;
        }

        // ---- bytes -------------------------------------------------------------------------

        static string Ascii(byte[] d, int at, int max)
        {
            int n = 0;
            while (n < max && d[at + n] != 0) n++;
            return Encoding.ASCII.GetString(d, at, n);
        }
    }
}
