using System;
using System.Collections.Generic;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// What the career's mission round reads, added to the sample folder after the career's own
    /// data: the contracts and the training step made combat steps (CPGN type 2, one mission that
    /// ends the contract), the story steps (type 1) and the final step (type 4) set to their
    /// missions, the
    /// sample mission's briefing (SMPLBRF1) and its debriefings on success and failure (SMPLDBFS,
    /// SMPLDBFF) as ORDR pages, the hall of fame's ten default rows (written into
    /// MW2SHELL.DLL by SampleDlls), and the shapes of the main menu's drop ship door and of the
    /// salvage screen. The first contract flies the salvage mission instead: the sample scene
    /// under a family whose missions offer salvage (WOL1SCN1, with its pages and SKYGND.PAR
    /// line), where the player alone must destroy one foe of the mech table's second chassis
    /// (loadout SMB00STD) that closes in to a NAV 40 m ahead, so its wreck is the salvage.
    /// </summary>
    public static class SampleCareerMission
    {
        /// <summary>The step type of the contracts: a combat step that ends with its mission.</summary>
        public const int ContractType = 2;
        /// <summary>The story steps' type (a mission whose outcome loads the next step) and the
        /// final step's (the last mission, after which the story is complete).</summary>
        public const int StoryType = 1, FinalType = 4;
        /// <summary>The briefing's and debriefings' texts (\p is the pilot, \m the unit, \q the objectives).</summary>
        public const string Briefing = "Sample briefing for \\p of \\m: destroy the depot.";
        public const string DebriefWon = "Sample debriefing: \\m won.\\n\\q";
        public const string DebriefLost = "Sample debriefing: \\m lost.\\n\\q";

        /// <summary>The salvage mission's prefix (a family whose every step offers salvage), its
        /// foe's NAV and the foe's loadout, a variant of the mech table's "SMB".</summary>
        public const string SalvagePrefix = "WOL1", SalvageNav = "WOL1NVA", SalvageFoeMek = "SMB01SLV";
        /// <summary>The foe's criticals: a heat sink in each leg, and the engine as the centre
        /// torso's only item, so the first shot into its structure wrecks the foe with the torso
        /// standing and the chassis can be recovered when the roll allows.</summary>
        public const int HeatSinkCrit = 8000, EngineCrit = 7750;
        /// <summary>The salvage mission's time limit in seconds.</summary>
        public const int SalvageSeconds = 120;

        /// <summary>The drop ship door and the salvage screen's buttons, tabs and sections
        /// (sections show frames 0 to 5).</summary>
        public static readonly string[] Shapes =
        {
            "sdoorb", "bcexit", "rchass", "take", "leave", "arrow", "bcmiss", "bcenrg", "bcproj", "bcequp",
            "bcammo", "chss", "head", "rtor", "ctor", "ltor", "rarm", "larm", "rleg", "lleg",
        };

        /// <summary>The hall of fame's default rows: pilot, unit and funds at cash out, best first.</summary>
        public static readonly (string Pilot, string Unit, int Score)[] HighScores =
        {
            ("HIGH ONE", "FIRST LANCE", 9000000), ("HIGH TWO", "SECOND LANCE", 8000000), ("HIGH THREE", "THIRD LANCE", 7000000),
            ("HIGH FOUR", "FOURTH LANCE", 6000000), ("HIGH FIVE", "FIFTH LANCE", 5000000), ("HIGH SIX", "SIXTH LANCE", 4000000),
            ("HIGH SEVEN", "SEVENTH LANCE", 3000000), ("HIGH EIGHT", "EIGHTH LANCE", 2000000), ("HIGH NINE", "NINTH LANCE", 1000000),
            ("HIGH TEN", "TENTH LANCE", 500000),
        };

        /// <summary>The shell DLL's high score table: the count, then a 69-byte row each (pilot
        /// and unit in 32 bytes, the score, the new-record byte).</summary>
        public static byte[] HighScoreTable()
        {
            var d = new byte[4 + HighScores.Length * 69];
            BitConverter.GetBytes(HighScores.Length).CopyTo(d, 0);
            for (int i = 0; i < HighScores.Length; i++)
            {
                int o = 4 + i * 69;
                Encoding.ASCII.GetBytes(HighScores[i].Pilot).CopyTo(d, o);
                Encoding.ASCII.GetBytes(HighScores[i].Unit).CopyTo(d, o + 32);
                BitConverter.GetBytes(HighScores[i].Score).CopyTo(d, o + 64);
            }
            return d;
        }

        /// <summary>The hook for SampleFolder's file list; runs after SampleCareer.AddTo.</summary>
        public static void AddTo(List<(string Path, byte[] Bytes)> files)
        {
            int at = files.FindIndex(f => f.Path == "MW2.PRJ");
            files[at] = ("MW2.PRJ", Rebuild(files[at].Bytes));
            int sky = files.FindIndex(f => f.Path == SkyGroundWriter.FileName);
            files[sky] = (SkyGroundWriter.FileName, SampleMission.Concat(files[sky].Bytes, Encoding.ASCII.GetBytes(SkyGroundWriter.Line(SalvagePrefix) + "\r\n")));
            foreach (string name in Shapes)
                if (!files.Exists(f => f.Path == "SMK/" + name + ".shp"))
                    files.Add(("SMK/" + name + ".shp", ShapeWriter.WriteFrames(6, 40, 30, SampleFolder.ButtonColour)));
        }

        /// <summary>The archive with the contracts' type set and the briefing resources added on the next free ids.</summary>
        static byte[] Rebuild(byte[] archive)
        {
            PrjWriter prj = SampleCareer.Copy(archive, (name, data) =>
            {
                if (name == SampleCareer.Contract1 || name == SampleCareer.Contract2) SetStepType(data, ContractType);
                if (name == SampleCareer.Contract1) SetStepMission(data, SalvagePrefix + "SCN1");
                bool story = Array.IndexOf(SampleCareer.StorySteps, name) >= 0;
                if (story || name == SampleCareer.TrainingStep || name == SampleCareer.FinalStep)
                {
                    SetStepType(data, story ? StoryType : name == SampleCareer.FinalStep ? FinalType : ContractType);
                    SetStepMission(data, name.Substring(0, 4) + "SCN1");
                }
            }, out int nextId);
            prj.Add("BWD", SampleMission.Prefix + "BRF1", nextId++, Orders(Briefing));
            prj.Add("BWD", SampleMission.Prefix + "DBFS", nextId++, Orders(DebriefWon));
            prj.Add("BWD", SampleMission.Prefix + "DBFF", nextId++, Orders(DebriefLost));
            prj.Add("BWD", SalvagePrefix + "SCN1", nextId++, SalvageScene());
            prj.Add("MEK", SalvageFoeMek, nextId++, SalvageFoeMekBytes());
            prj.Add("BWD", SalvageNav, nextId++, SampleMission.NavBwd(0, 0, 4000, 180, "Close in", 1));
            prj.Add("BWD", SalvagePrefix + "BRF1", nextId++, Orders(Briefing));
            prj.Add("BWD", SalvagePrefix + "DBFS", nextId++, Orders(DebriefWon));
            prj.Add("BWD", SalvagePrefix + "DBFF", nextId++, Orders(DebriefLost));
            return prj.ToBytes();
        }

        /// <summary>The salvage mission's scene: the sample scene's chunks with its own orders
        /// (the player reaches its start and must destroy the units of this file; the foe closes
        /// in to its NAV and hunts the player) and its spawns replaced by one foe bound to the
        /// destroy order; the player alone is the career's own mech, from the included userstar.</summary>
        static byte[] SalvageScene()
        {
            byte[] scene = SampleMission.SceneBwd(
                SampleMission.Orders(0, SalvageSeconds,
                    SampleMission.Order(0x100, false, false, SampleMission.NavStart, "Start"),
                    SampleMission.Order(0x1, true, true, SalvagePrefix + "SCN1", "Destroy the foe")),
                SampleMission.Orders(1, 0,
                    SampleMission.Order(0x100, false, false, SalvageNav, "Close in"),
                    SampleMission.Order(0x2, false, false, "userstar", "Destroy the intruder")),
                SalvageNav, "userstar");
            var w = BwdWriter.From(scene, (tag, body) => tag == "GPS" ? null : body);
            byte[] foe = SampleMission.Spawn(1, false, true, SampleMission.EnemyMech, SalvageFoeMek, "Salvage foe", 0x1 | 0x8);
            foe[8] = 0xFF;              // fire chance -1: every fire check may fire, so the foe's hits land before it falls
            w.Add("GPS", foe);
            return w.ToBytes();
        }

        /// <summary>Writes the type into the step's CPGN chunk (its first int).</summary>
        static void SetStepType(byte[] bwd, int type)
        {
            for (int p = 12; p + 8 <= bwd.Length; p += BitConverter.ToInt32(bwd, p + 4))
                if (Ascii(bwd, p, 4) == "CPGN")
                {
                    BitConverter.GetBytes(type).CopyTo(bwd, p + 8);
                    return;
                }
        }

        /// <summary>The salvage foe's MEK: the sample foe's loadout with ten points of front
        /// armour a section, no rear armour, the ammunition moved to the left torso, the engine
        /// in the centre torso and a heat sink in each leg.</summary>
        static byte[] SalvageFoeMekBytes()
        {
            byte[] d = SampleMission.MekBytes(30, 4, 0, 10, "Sample salvage foe");
            SampleMission.Put16(d, 24 + 1 * 40 + 12, SampleMission.CannonId + 50);
            SampleMission.Put16(d, 24 + 1 * 40 + 36, 1);
            SampleMission.Put16(d, 24 + 2 * 40 + 12, EngineCrit);
            for (int s = 0; s < 8; s++)
            {
                SampleMission.Put32(d, 24 + s * 40, 10);
                SampleMission.Put32(d, 24 + s * 40 + 4, 0);
            }
            for (int s = 6; s < 8; s++)
            {
                SampleMission.Put16(d, 24 + s * 40 + 12, HeatSinkCrit);
                SampleMission.Put16(d, 24 + s * 40 + 36, 1);
            }
            return d;
        }

        /// <summary>Writes the mission name into the step's CPGN chunk (16 bytes at its offset 12).</summary>
        static void SetStepMission(byte[] bwd, string mission)
        {
            for (int p = 12; p + 8 <= bwd.Length; p += BitConverter.ToInt32(bwd, p + 4))
                if (Ascii(bwd, p, 4) == "CPGN")
                {
                    Array.Clear(bwd, p + 8 + 12, 16);
                    Encoding.ASCII.GetBytes(mission, 0, mission.Length, bwd, p + 8 + 12);
                    return;
                }
        }

        static byte[] Orders(string text) => new BwdWriter().Add("ORDR", Encoding.ASCII.GetBytes(text + "\0")).ToBytes();

        static string Ascii(byte[] d, int o, int max) => SampleCareer.Ascii(d, o, max);
    }
}
