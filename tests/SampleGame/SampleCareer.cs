using System;
using System.Collections.Generic;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// What the career screens read, added to the sample folder: the screens' pictures in
    /// DATABASE.MW2 (entries 13 to 48 that are still empty, and silent sounds in 49 to 125) and
    /// SHELLFIX.MW2 (1 to 5); the buttons and doors in SMK; the
    /// campaign steps, hireable pilots and techs in MW2.PRJ (a new career's CAMP and NOVICE, the
    /// two contracts SMPLC1 and SMPLC2 that both fly the sample mission, and back to them, then
    /// RAN1CAM1, a contract the random mission generator makes; CAMP offers the story's training
    /// contract first); and
    /// the shell tables in MW2SHELL.DLL: the economy's mechs (the net game's two chassis),
    /// weapons (a laser, an autocannon with ammunition, a heavy gun that no sample mech can
    /// carry and a prototype dearer than a new career's funds), engines, structure, equipment and critical items, and the mech lab's weapons,
    /// engines, structure, section names, templates and messages.
    /// </summary>
    public static class SampleCareer
    {
        /// <summary>The first step of a new career (CAMP commands a unit, NOVICE joins one).</summary>
        public const string CampStep = "CAMP", NoviceStep = "NOVICE";
        /// <summary>The contracts offered after the first step; both fly the sample mission
        /// (SampleCareerMission then moves the first to its salvage mission).</summary>
        public const string Contract1 = "SMPLC1", Contract2 = "SMPLC2";
        /// <summary>The story: the training contract, CAMP's first offer and offered after the two
        /// to a career that joined a unit (NOVICE), then the story steps and the final step, each the first of the
        /// step before's lists; SampleCareerMission sets each to its mission (TRA1, BET1 to BET3,
        /// LUT4).</summary>
        public const string TrainingStep = "TRA1CAM1", FinalStep = "LUT4CAM1";
        public static readonly string[] StorySteps = { "BET1CAM1", "BET2CAM1", "BET3CAM1" };
        /// <summary>The final step's success pay: enough for the rich ending.</summary>
        public const int FinalPay = 6000000;
        /// <summary>The last contract: its offer is made by the random mission generator (tier 1).</summary>
        public const string RandomContract = "RAN1CAM1";
        /// <summary>The random contract's pay. The generator's files record in their headers the
        /// largest chunk it has written in the process so far, and its contract text, written
        /// last, names the pay; at 500 that text is no longer than the ones the self-test's
        /// earlier generations wrote, so the world it regenerates from a save matches the first
        /// byte for byte.</summary>
        public const int RandomPay = 500;
        /// <summary>The career's year and month, and its starting funds (the step's success pay).</summary>
        public const int Year = 3050, Month = 3, StartFunds = 3000000;
        /// <summary>A contract's pay on success and on failure.</summary>
        public const int SuccessPay = 500000, FailPay = 100000;
        /// <summary>Hireable pilots and techs: name, salary.</summary>
        public static readonly (string Bwd, string Name, int Salary)[] Pilots =
        {
            ("SMPLPIL1", "ALICE ABLE", 20000), ("SMPLPIL2", "BOB BAKER", 15000),
        };
        public static readonly (string Bwd, string Name, int Salary)[] Techs =
        {
            ("SMPLTEC1", "CARL CHARLIE", 10000), ("SMPLTEC2", "DORA DELTA", 12000),
        };

        /// <summary>Shell weapon table rows (index = weapon code / 100): name, mass and slots
        /// (mass in hundredths of a ton), price, ammo price.</summary>
        public static readonly (int Index, string Name, int Heat, int Damage, int Mass, int Slots, int ShotsPerTon, int Price, int AmmoPrice)[] Weapons =
        {
            (1, "Sample Laser", 3, 5, 100, 1, 0, 40000, 0),
            (2, "Sample Cannon", 1, 8, 700, 4, 20, 120000, 1000),
            (3, "Sample Heavy Gun", 1, 15, 3000, 10, 8, 300000, 20000),
            (4, "Sample Prototype", 2, 20, 200, 1, 0, 5000000, 0),
        };

        /// <summary>Shell mech table rows: the net game's chassis, with their list prices.</summary>
        public static readonly (string Code, string Model, string Name, int Tons, int Price)[] Mechs =
        {
            ("SMA", SampleMission.PlayerMech, "Sample Mech", 35, 1500000),
            ("SMB", SampleMission.EnemyMech, "Sample Foe", 30, 1200000),
        };

        /// <summary>The section names of the mech lab, in the order of a MEK's eight sections.</summary>
        public static readonly string[] SectionNames =
        {
            "Head", "Left Torso", "Center Torso", "Right Torso", "Right Arm", "Left Arm", "Left Leg", "Right Leg",
        };

        /// <summary>The career screens' animations in SMK (buttons, doors, monitors, lights), two
        /// frames each; the mech pictures "a" + chassis code are added beside them.</summary>
        public static readonly string[] Shapes =
        {
            "amissle", "baammo", "babuy", "baenrg", "baequp", "baexit", "bamiss", "baproj", "basell",
            "bdrexit", "bdrnext", "bdrprev", "bmarms", "bmcust", "bmexit", "bmmech", "bmrepr", "bmwgrp",
            "cashboxc", "cashboxd", "dmon", "drop", "dsbd", "dsbe", "dsbf", "dsbi", "dsbm", "dsbr", "dsnduty",
            "dsnlnch", "dsnmlab", "dthing", "lbal", "lbas", "lbav", "lbba", "lbbdb", "lbbe", "lbbn", "lbcsp",
            "lbrp", "lship", "mbay", "mfbc", "mlbc", "mlbch", "mlbi", "mlboxa", "mletter", "mlighta",
            "mlightb", "mlightc", "mmon", "nsexit", "ocbca", "ocbce", "ocbcn", "ocbcp", "ocbed", "ocbhe",
            "ocbhf", "ocbhh", "offdoora", "offdoorb", "offdoorc", "offlogo", "omon", "oocont", "ooexit",
            "oofina", "ooinvt", "oopers", "oraccp", "rcomstar", "repair", "salv", "scrolld", "scrollu",
            "sdoora", "sdoorab", "slightb", "smon", "starmap",
        };

        /// <summary>The news and contract texts.</summary>
        public const string News = "Sample news: the sample world is quiet.";
        public const string ContractText = "Sample contract: destroy the depot.";

        // Addresses of the shell tables (ShellEconomyTables and ShellLabTables), and a free
        // stretch of the data section for the strings the rows point at.
        const uint MechVa = 0x100AAC58, StructureVa = 0x100AB998, EngineVa = 0x100ABB88, WeaponVa = 0x100AC088;
        const uint EquipmentVa = 0x100ABAC8, ItemVa = 0x100A8198, PlanetVa = 0x100AB918;
        const uint LabWeaponVa = 0x100A96F8, LabEngineVa = 0x100A9338, LabTemplateVa = 0x100A8ED0, LabSectionVa = 0x100A91E8;
        const uint LabDefaultNameVa = 0x100AA444, LabAmmoForVa = 0x100AA720;
        const uint StringsVa = 0x10040000, StringsEndVa = 0x10048000;

        /// <summary>The mech lab check's messages at their addresses (ShellLabTables.Load), in
        /// address order: the prefix of an unknown item's name and the refusals.</summary>
        public static readonly (uint Va, string Text)[] LabMessages =
        {
            (0x100AA72C, "Negative count"), (0x100AA74C, "Wrong chassis mass"), (0x100AA774, "Illegal tonnage"),
            (0x100AA78C, "Wrong slot count"), (0x100AA7B8, "Older version"), (0x100AA7EC, "%s missing in %s"),
            (0x100AA814, "Too much armor"), (0x100AA838, "Rear armor not allowed"), (0x100AA864, "Unknown codes"),
            (0x100AA888, "UNK"), (0x100AA88C, "Unknown equipment"), (0x100AA8FC, "Too many items"),
            (0x100AA928, "Engine slots"), (0x100AA958, "Ferro slots"), (0x100AA990, "Endo slots"),
            (0x100AA9C8, "Engine rating too high"), (0x100AAA10, "Mixed heat sinks"), (0x100AAA44, Overweight),
            (0x100AAA70, "Unknown weapon"), (0x100AAA94, "Illegal %s count"), (0x100AAAB4, "Illegal ammo"),
            (0x100AAB2C, "Illegal jump jets"), (0x100AAB74, "Jump over walk"), (0x100AABAC, "%s missing"),
            (0x100AABD4, "%s denied"), (0x100AAC04, "%s ammo denied"),
        };
        /// <summary>The lab check's refusal of a design heavier than its chassis.</summary>
        public const string Overweight = "Overweight";

        /// <summary>The hook for SampleFolder's file list: adds the career's pictures, steps and tables.</summary>
        public static void AddTo(List<(string Path, byte[] Bytes)> files)
        {
            int at = files.FindIndex(f => f.Path == "DATABASE.MW2");
            byte[] picture = DatabaseWriter.Pack(PcxWriter.Write(640, 480, SampleFolder.TitleColour, SampleFolder.Palette()));
            byte[] db = Fill(files[at].Bytes, 13, 48, picture);
            files[at] = ("DATABASE.MW2", Fill(db, 49, 125, SoundWriter.Silence(100)));
            at = files.FindIndex(f => f.Path == "SHELLFIX.MW2");
            files[at] = ("SHELLFIX.MW2", Fill(files[at].Bytes, 1, 5, picture));
            at = files.FindIndex(f => f.Path == "MW2.PRJ");
            files[at] = ("MW2.PRJ", AddSteps(files[at].Bytes));
            at = files.FindIndex(f => f.Path == SampleDlls.ShellDllName);
            PatchShellDll(files[at].Bytes);
            var shapes = new List<string>(Shapes);
            foreach (var m in Mechs) shapes.Add("a" + m.Code);
            foreach (string name in shapes)
                if (!files.Exists(f => f.Path == "SMK/" + name + ".shp"))
                    files.Add(("SMK/" + name + ".shp", ShapeWriter.WriteFrames(2, 60, 40, SampleFolder.ButtonColour)));
        }

        // ---- the databases -----------------------------------------------------------------

        /// <summary>The database with every empty entry from first to last set to the given bytes
        /// (a packed blank picture or a silent sound); entries already holding something are kept.</summary>
        public static byte[] Fill(byte[] database, int first, int last, byte[] bytes)
        {
            int count = BitConverter.ToInt32(database, 0);
            var w = new DatabaseWriter();
            for (int n = 1; n <= count; n++)
            {
                int o = BitConverter.ToInt32(database, 4 + (n - 1) * 4);
                int end = n < count ? BitConverter.ToInt32(database, 4 + n * 4) : database.Length;
                var blob = new byte[end - o];
                Buffer.BlockCopy(database, o, blob, 0, blob.Length);
                w.Raw(n, blob);
            }
            for (int n = first; n <= last; n++)
            {
                bool empty = n > count;
                if (!empty)
                {
                    int o = BitConverter.ToInt32(database, 4 + (n - 1) * 4);
                    empty = BitConverter.ToInt32(database, o) == 0;
                }
                if (empty) w.Raw(n, bytes);
            }
            return w.ToBytes(count);
        }

        // ---- the archive -------------------------------------------------------------------

        /// <summary>A new archive writer holding every entry of the archive on its own id, each
        /// entry's data first passed to change (with the entry's name) when one is given; nextId
        /// is the first id after them.</summary>
        internal static PrjWriter Copy(byte[] archive, Action<string, byte[]> change, out int nextId)
        {
            var prj = new PrjWriter();
            nextId = 1;
            int count = BitConverter.ToInt32(archive, 4);
            for (int i = 0; i < count; i++)
            {
                int r = 8 + i * 32;
                int id = BitConverter.ToInt32(archive, r + 20), offset = BitConverter.ToInt32(archive, r + 24), length = BitConverter.ToInt32(archive, r + 28);
                var data = new byte[length];
                Buffer.BlockCopy(archive, offset, data, 0, length);
                string name = Ascii(archive, r + 4, 16);
                change?.Invoke(name, data);
                prj.Add(Ascii(archive, r, 4), name, id, data);
                nextId = Math.Max(nextId, id + 1);
            }
            return prj;
        }

        /// <summary>The archive with the career's steps, pilots and techs added on the next free ids.</summary>
        public static byte[] AddSteps(byte[] archive)
        {
            PrjWriter prj = Copy(archive, null, out int nextId);
            prj.Add("BWD", CampStep, nextId++, Step(StartFunds, true, TrainingStep, Contract1, Contract2, RandomContract));
            prj.Add("BWD", NoviceStep, nextId++, Step(0, true, Contract1, Contract2, TrainingStep));
            prj.Add("BWD", Contract1, nextId++, Step(SuccessPay, false));
            prj.Add("BWD", Contract2, nextId++, Step(SuccessPay, false));
            prj.Add("BWD", TrainingStep, nextId++, Step(SuccessPay, false, StorySteps[0]));
            for (int i = 0; i < StorySteps.Length; i++)
                prj.Add("BWD", StorySteps[i], nextId++, Step(SuccessPay, false, i + 1 < StorySteps.Length ? StorySteps[i + 1] : FinalStep));
            prj.Add("BWD", FinalStep, nextId++, Step(FinalPay, false));
            prj.Add("BWD", RandomContract, nextId++, Step(RandomPay, false));
            prj.Add("MEK", LabMek, nextId++, LabMekBytes(true));
            foreach (var p in Pilots) prj.Add("BWD", p.Bwd, nextId++, Person("PILT", p.Name, p.Salary, ""));
            foreach (var t in Techs) prj.Add("BWD", t.Bwd, nextId++, Person("TECH", t.Name, t.Salary, SampleNet.StandardMek("SMA")));
            return prj.ToBytes();
        }

        /// <summary>
        /// A campaign step: CPGN (type 0, the year, the sample mission, the pays, expense
        /// multiplier 1, DEATH as the abort step, the employer), the success and failure lists
        /// (the given steps, else the three contracts), and for a first step the unit's mech (SMHL), the market (MHLT), the
        /// arms dealer's weapons (WNLT) and ammunition (AMMO), the hireable pilots (PTLT) and
        /// techs (THLT), the news and the contract text.
        /// </summary>
        static byte[] Step(int successPay, bool first, params string[] next)
        {
            var cpgn = new byte[152];
            Put32(cpgn, 0, 0);
            Put32(cpgn, 4, Year);
            Put32(cpgn, 8, Month);
            PutText(cpgn, 12, SampleMission.Prefix + "SCN1");
            PutText(cpgn, 28, "mnews");
            PutText(cpgn, 44, "SMPLNEWS");
            PutText(cpgn, 60, "SMPLSTAR");
            Put32(cpgn, 92, successPay);
            Put32(cpgn, 96, FailPay);
            Put32(cpgn, 104, 1);
            PutText(cpgn, 108, "DEATH");
            Put32(cpgn, 124, 50000);
            Put32(cpgn, 128, 25000);
            Put32(cpgn, 132, 10000);
            PutText(cpgn, 136, "SAMPLE HOUSE");
            var w = new BwdWriter().Add("CPGN", cpgn);
            if (next.Length == 0) next = new[] { Contract1, Contract2, RandomContract };
            w.Add("SLST", Names(next));
            w.Add("FLST", Names(next));
            if (first)
            {
                w.Add("SMHL", MechList(true, SampleNet.StandardMek("SMA")));
                w.Add("MHLT", MechList(false, SampleNet.StandardMek("SMA"), SampleNet.StandardMek("SMB"), LabMek));
                var wnlt = new List<int>();
                foreach (var wp in Weapons) wnlt.AddRange(new[] { wp.Index, wp.Price, 4 });
                w.Add("WNLT", Ints(wnlt.ToArray()));
                w.Add("AMMO", Ints(2, 3, 1000, 0));
                var pilots = new List<string>();
                foreach (var p in Pilots) pilots.Add(p.Bwd);
                w.Add("PTLT", Names(pilots.ToArray()));
                var techs = new List<string>();
                foreach (var t in Techs) techs.Add(t.Bwd);
                w.Add("THLT", Names(techs.ToArray()));
                w.Add("NEWS", Zeroed(News));
            }
            w.Add("CTNT", Zeroed(ContractText));
            return w.ToBytes();
        }

        /// <summary>The market's third mech: the first chassis with a loadout the mech lab's check
        /// accepts (six slots in the head and legs, twelve elsewhere, six engine criticals in the
        /// centre torso with a bin of ammunition, the laser in the right arm and the four-slot
        /// cannon in the left).</summary>
        public const string LabMek = "SMA01STD";
        /// <summary>The lab mech's walking speed and name.</summary>
        public const int LabWalk = 6;
        public const string LabMekName = "Sample Lab Mech";
        /// <summary>The engine's critical code (class 157) and the ammunition bin's file code.</summary>
        public const int EngineCrit = 7850, AmmoCrit = 10001;

        /// <summary>The lab mech's MEK; with fullSlots false every section has the one slot the
        /// mission's sample loadouts have, which the lab's check refuses.</summary>
        public static byte[] LabMekBytes(bool fullSlots)
        {
            const int weapons = 2, ammo = 1, tail = 344 + weapons * 8 + ammo * 8;
            var d = new byte[tail + 58];
            Put32(d, 0, Mechs[0].Tons);
            Put32(d, 4, LabWalk);
            Put32(d, 12, 10);
            Put32(d, 16, weapons);
            Put32(d, 20, ammo);
            SampleMission.PutArmour(d);
            for (int s = 0; s < 8; s++) Put16(d, 24 + s * 40 + 36, !fullSlots ? 1 : s == 0 || s >= 6 ? 6 : 12);
            int ct = 24 + 2 * 40 + 12, ra = 24 + 4 * 40 + 12, la = 24 + 5 * 40 + 12;
            for (int j = 0; j < 6; j++) Put16(d, ct + j * 2, EngineCrit);
            Put16(d, ct + 12, AmmoCrit);
            Put16(d, ra, SampleMission.LaserId);
            for (int j = 0; j < Weapons[1].Slots; j++) Put16(d, la + j * 2, SampleMission.CannonId);
            Put32(d, 344, SampleMission.LaserId);
            Put32(d, 352, SampleMission.CannonId);
            Put32(d, 360, AmmoCrit);
            Put32(d, 364, Weapons[1].Index);
            PutText(d, tail, LabMekName);
            return d;
        }

        static byte[] MechList(bool unit, params string[] meks)
        {
            int size = unit ? 28 : 24;
            var d = new byte[meks.Length * size];
            for (int i = 0; i < meks.Length; i++)
            {
                int o = i * size;
                PutText(d, o, meks[i]);
                if (unit)
                {
                    Put32(d, o + 16, 50);
                    Put32(d, o + 20, 0);
                    Put32(d, o + 24, Year);
                }
                else
                {
                    Put32(d, o + 16, 0);
                    Put32(d, o + 20, Year);
                }
            }
            return d;
        }

        /// <summary>A pilot's or tech's BWD: its PILT or TECH chunk (name, eight skills, salary,
        /// two strings: for a tech the loadout it rides in).</summary>
        static byte[] Person(string tag, string name, int salary, string second)
        {
            var d = new byte[84];
            PutText(d, 0, name);
            for (int i = 0; i < 8; i++) Put16(d, 32 + i * 2, 50 + i);
            Put32(d, 48, salary);
            PutText(d, 52, "SAMPLE");
            PutText(d, 68, second);
            return new BwdWriter().Add(tag, d).Add("DSSR", Zeroed("A sample " + (tag == "PILT" ? "pilot." : "tech."))).ToBytes();
        }

        // ---- MW2SHELL.DLL ------------------------------------------------------------------

        /// <summary>Writes the economy and mech lab tables into MW2SHELL.DLL's bytes.</summary>
        public static void PatchShellDll(byte[] d)
        {
            Func<string, uint> Str = Strings(d, StringsVa, StringsEndVa);
            void P32(uint va, int v) => Put32(d, Offset(d, va), v);
            void P16(uint va, int v) => Put16(d, Offset(d, va), v);
            void PStr(uint va, string s) => P32(va, (int)Str(s));

            for (int i = 0; i < Mechs.Length; i++)
            {
                var m = Mechs[i];
                uint r = MechVa + (uint)i * 40;
                PStr(r, m.Code);
                PStr(r + 4, m.Code);
                PStr(r + 8, m.Model);
                PStr(r + 12, m.Name);
                P32(r + 16, m.Tons);
                P32(r + 24, Year);
                P32(r + 32, 0);
                P32(r + 36, m.Price);
            }
            // Weapons: every row named (the arms dealer and lab list them by name); the sample's
            // three with their values.
            for (int i = 0; i < 66; i++) PStr(WeaponVa + (uint)i * 64 + 36, "Weapon " + i);
            int lab = 0;
            foreach (var wp in Weapons)
            {
                uint r = WeaponVa + (uint)wp.Index * 64;
                P32(r, wp.Heat);
                P32(r + 4, wp.Damage);
                P32(r + 20, 450);
                P32(r + 24, wp.Mass);
                P32(r + 28, wp.Slots);
                P32(r + 32, wp.ShotsPerTon);
                PStr(r + 36, wp.Name);
                PStr(r + 44, wp.Name.Replace(" ", "").ToUpperInvariant());
                P32(r + 48, Year);
                P32(r + 52, wp.Price);
                P32(r + 56, wp.AmmoPrice);
                P32(r + 60, 0);
                uint l = LabWeaponVa + (uint)lab++ * 24;
                P16(l, wp.Heat);
                P16(l + 2, wp.Damage);
                P16(l + 10, 450);
                P16(l + 12, wp.Mass);
                P16(l + 14, wp.Slots);
                P16(l + 16, wp.ShotsPerTon);
                PStr(l + 18, wp.Name);
                P16(l + 22, wp.Index);
            }
            // Engines by rating 10, 15, ... with a mass of rating x 4 hundredths of a ton.
            for (int i = 0; i < 80; i++)
            {
                int rating = 10 + i * 5;
                uint r = EngineVa + (uint)i * 16;
                P32(r, rating);
                P32(r + 4, rating * 4);
                PStr(r + 8, "Sample Engines");
                P32(r + 12, rating * 1000);
                if (i < 79)
                {
                    uint l = LabEngineVa + (uint)i * 12;
                    P32(l, rating);
                    P32(l + 4, rating * 4);
                    PStr(l + 8, "Sample Engines");
                }
            }
            // Internal structure by tonnage 10 to 100: centre torso, side torso, arm, leg.
            for (int i = 0; i < 19; i++)
            {
                int tons = 10 + i * 5;
                int[] row = { tons * 11 / 35, tons * 8 / 35, tons * 6 / 35, tons * 8 / 35 };
                for (int k = 0; k < 4; k++)
                {
                    P32(StructureVa + (uint)i * 16 + (uint)k * 4, row[k]);
                    P32(LabSectionVa + (uint)(tons / 5) * 16 + (uint)k * 4, row[k]);
                }
            }
            for (int i = 0; i < 8; i++) PStr(LabSectionVa + (uint)i * 4, SectionNames[i]);
            // Templates: no mandatory slots.
            for (uint i = 0; i < 8 * 12; i++) P32(LabTemplateVa + i * 4, -1);
            for (int i = 0; i < 12; i++) PStr(EquipmentVa + (uint)i * 16 + 4, "Equipment " + i);
            for (int i = 0; i < 24; i++)
            {
                uint r = ItemVa + (uint)i * 12;
                P32(r, 7000 + i * 50);
                PStr(r + 4, "Item " + i);
                P32(r + 8, 10000);
            }
            for (int i = 0; i < 23; i++) PStr(PlanetVa + (uint)i * 4, "Sample" + i);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("Item\0"), 0, d, Offset(d, LabDefaultNameVa), 5);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("Ammo\0"), 0, d, Offset(d, LabAmmoForVa), 5);
            // The lab check's messages, each a literal in the room up to the next one's address.
            for (int i = 0; i < LabMessages.Length; i++)
            {
                var m = LabMessages[i];
                byte[] b = Encoding.ASCII.GetBytes(m.Text + "\0");
                uint room = i + 1 < LabMessages.Length ? LabMessages[i + 1].Va - m.Va : 80;
                if (b.Length > room) throw new InvalidOperationException(m.Text + " does not fit its room");
                Buffer.BlockCopy(b, 0, d, Offset(d, m.Va), b.Length);
            }
        }

        // ---- bytes -------------------------------------------------------------------------

        static int Offset(byte[] d, uint va) => SampleMission.FileOffset(d, va);

        /// <summary>A writer of NUL-ended strings into a PE image's stretch from va to end: each
        /// call puts its string at the next free address and gives that address; a string that
        /// would pass end throws.</summary>
        internal static Func<string, uint> Strings(byte[] d, uint va, uint end)
        {
            return s =>
            {
                uint at = va;
                byte[] b = Encoding.ASCII.GetBytes(s + "\0");
                if (at + b.Length > end) throw new InvalidOperationException($"the string stretch from {at:x8} is full");
                Buffer.BlockCopy(b, 0, d, SampleMission.FileOffset(d, at), b.Length);
                va += (uint)b.Length;
                return at;
            };
        }

        static byte[] Names(params string[] names)
        {
            var d = new byte[names.Length * 16];
            for (int i = 0; i < names.Length; i++) PutText(d, i * 16, names[i]);
            return d;
        }

        static byte[] Ints(params int[] values)
        {
            var d = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++) Put32(d, i * 4, values[i]);
            return d;
        }

        static byte[] Zeroed(string text) => Encoding.ASCII.GetBytes(text + "\0");

        internal static string Ascii(byte[] d, int o, int max)
        {
            int e = o;
            while (e < o + max && d[e] != 0) e++;
            return Encoding.ASCII.GetString(d, o, e - o);
        }

        static void PutText(byte[] d, int o, string s) => Encoding.ASCII.GetBytes(s, 0, s.Length, d, o);

        static void Put16(byte[] d, int o, int v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
        }

        static void Put32(byte[] d, int o, int v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
            d[o + 2] = (byte)(v >> 16);
            d[o + 3] = (byte)(v >> 24);
        }
    }
}
