/*
 * Reads the random mission generator's tables out of MW2SHELL.DLL into one serializable object, or
 * gets them through a table store. Get asks the store for the table named shell-rmg. It hands over
 * Load as the way to build that table from the game folder's DLL, and it rejects a stored copy
 * whose Format differs from CurrentFormat. Load reads the whole file once and maps each virtual
 * address to a file offset through PeImage. Texts are read either directly at fixed addresses or
 * through 32-bit pointers held in the record tables.
 */
using System.Collections.Generic;
using System.IO;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>
    /// The random mission generator's data as MW2SHELL.DLL holds it: its
    /// text, the template areas, the planets with their owners and prefixes,
    /// the mission types, the factions, the planet prefixes, the pilots, the
    /// difficulty rows and the chassis rows.
    /// </summary>
    [System.Serializable]
    public sealed class ShellRmgTables
    {
        // The table: RMG's text, the planets and templates a mission rolls
        // from, and the factions planets belong to.
        public const string TableName = "shell-rmg";
        /// <summary>
        /// Get compares a stored table's Format with this value and throws on any mismatch.
        /// </summary>
        public const int CurrentFormat = 1;
        /// <summary>
        /// Virtual addresses in the DLL where each record table starts; Load turns them into file
        /// offsets before reading.
        /// </summary>
        public const uint TemplateVa = 0x100B5410;
        public const uint PlanetVa = 0x100B5AA0;
        public const uint DifficultyBaseVa = 0x100B5B18;
        public const uint TypeVa = 0x100B5A8C;
        public const uint FactionVa = 0x100B5A28;
        public const uint PrefixVa = 0x100B5948;
        public const uint PilotVa = 0x100B5B24;
        public const uint DifficultyVa = 0x100B5B88;
        public const uint ChassisVa = 0x100B5C08;
        public const int TemplateSize = 1330;
        /// <summary>
        /// Number of 23-byte area records Load reads from the template block.
        /// </summary>
        public const int AreaSlots = 57;
        public int Format = CurrentFormat;
        public RmgText Text = new RmgText();
        public List<RmgArea> TemplateAreas = new List<RmgArea>();
        public List<RmgPlanet> Planets = new List<RmgPlanet>();
        public List<string> MissionTypes = new List<string>();
        public List<RmgFaction> Factions = new List<RmgFaction>();
        public List<string> PlanetPrefixes = new List<string>();
        public List<string> Pilots = new List<string>();
        public List<RmgDifficulty> DifficultyRows = new List<RmgDifficulty>();
        public List<RmgChassis> Chassis = new List<RmgChassis>();
        /// <summary>
        /// Start and count of four back-to-back runs: 0+11=11, 11+10=21 and 21+8=29, so together
        /// they cover indices 0 to 46.
        /// </summary>
        public int[] ClassStart = { 0, 11, 21, 29 };
        public int[] ClassCount = { 11, 10, 8, 18 };
        /// <summary>
        /// Read by Load as 16-bit values from the template block's header.
        /// </summary>
        public int TemplateCount;
        public int TemplateBuildings;
        /// <summary>
        /// The 32-bit value stored at DifficultyBaseVa.
        /// </summary>
        public int DifficultyBase;

        public static ShellRmgTables Get(string gameFolder, TableStore store = null)
        {
            // With no store given, the default store is used.
            store = store ?? TableStore.Default;
            // The lambda reads the table from MW2SHELL.DLL in the game folder when the store calls
            // it.
            var t = store.Extract(TableName, () =>
                Load(Path.Combine(gameFolder, "MW2SHELL.DLL")));
            // A table saved under another format is refused rather than read, and the message
            // names the stored file and asks for it to be extracted again.
            if (t.Format != CurrentFormat)
                throw new InvalidDataException(
                    $"{store.PathFor(TableName)} has format {t.Format}, this build reads " +
                    $"{CurrentFormat}: move it aside (keeping your edits) and run MW2 -> Tables -> Extract missing.");
            return t;
        }

        public static ShellRmgTables Load(string shellDll)
        {
            // The whole file is read once, and every helper below indexes this array.
            byte[] d = File.ReadAllBytes(shellDll);
            int Off(uint va) => PeImage.FileOffset(d, va);

            int I(uint va) => System.BitConverter.ToInt32(d, Off(va));
            // H sign-extends a 16-bit value, so the bytes FF FF read as -1.
            int H(uint va) => System.BitConverter.ToInt16(d, Off(va));
            string At(uint va)
            {
                // An address in a zero-filled area of the image reads as empty without any scan.
                if (PeImage.IsZeroFill(d, va)) return "";
                int from = Off(va);
                int end = from;
                while (end < d.Length && d[end] != 0) end++;
                // Reads up to the first zero byte, or to the end of the file when none follows;
                // the bytes are taken as ASCII.
                return System.Text.Encoding.ASCII.GetString(d, from, end - from);
            }
            // A zero pointer names no text; one that points outside the
            // image reads as empty.
            string P(uint va) => I(va) == 0 ? "" : ((System.Func<string>)(() =>
            {
                try { return At((uint)I(va)); }
                catch (InvalidDataException) { return ""; }
            }))();

            var t = new ShellRmgTables();
            // Each text field is a zero-terminated string at a fixed address, read directly rather
            // than through a pointer.
            var x = t.Text;
            x.InstantActionLabel = At(0x100B6B44);
            x.LogHeader = At(0x100B6B54);
            x.LogPay = At(0x100B6B90);
            x.LogBadDate = At(0x100B6BB4);
            x.LogPlanetTooLong = At(0x100B6BD0);
            x.LogBadType = At(0x100B6BEC);
            x.LogBadDifficulty = At(0x100B6C1C);
            x.LogBadPlanet = At(0x100B6C48);
            x.LogTypeDifficulty = At(0x100B6C6C);
            x.WorldFile = At(0x100B6CA0);
            x.LogCreating = At(0x100B6CB0);
            x.LogFactions = At(0x100B6CC0);
            x.LogPlanetFile = At(0x100B6CD4);
            x.EnemyStarInclude = At(0x100B6CFC);
            x.AreaSource = At(0x100B6D0C);
            x.AreaFile = At(0x100B6D18);
            x.LogCopy = At(0x100B6D28);
            x.AreaName = At(0x100B6D3C);
            x.StepName = At(0x100B6D44);
            x.NavName = At(0x100B6D50);
            x.NavAlpha = At(0x100B6D64);
            x.NavBeta = At(0x100B6D74);
            x.NavGamma = At(0x100B6D84);
            x.NavFile = At(0x100B6D8C);
            x.NavLabel = At(0x100B6D9C);
            x.LogCreatingNav = At(0x100B6DA4);
            x.SceneSource = At(0x100B6DB4);
            x.SceneFile = At(0x100B6DC0);
            x.LogCopyScene = At(0x100B6DD0);
            x.Briefing = At(0x100B6DE4);
            x.BriefingFile = At(0x100B7074);
            x.DebriefingFailed = At(0x100B7084);
            x.DebriefingFailedFile = At(0x100B70F0);
            x.DebriefingSucceeded = At(0x100B7100);
            x.DebriefingSucceededFile = At(0x100B7180);
            x.StrengthLight = At(0x100B7190);
            x.StrengthMedium = At(0x100B7198);
            x.StrengthHeavy = At(0x100B71A0);
            x.Contract = At(0x100B71A8);
            x.ContractFile = At(0x100B73DC);
            x.UnitName = At(0x100B74AC);
            x.StockMek = At(0x100B74B4);
            x.LogGps = At(0x100B74E4);
            x.EnemyStarFile = At(0x100B750C);
            x.PlanetFile = At(0x100B751C);
            x.ErrorCreate = At(0x100BAC1C);
            x.ErrorParameter = At(0x100BAC3C);
            x.ErrorOpen = At(0x100BAC60);
            x.ErrorMemory = At(0x100BAC80);

            int s = Off(TemplateVa);
            // The template block holds a 16-bit count at offset 15 and a 16-bit building value at
            // 17, with the area records starting at offset 19.
            t.TemplateCount = System.BitConverter.ToInt16(d, s + 15);
            t.TemplateBuildings = System.BitConverter.ToInt16(d, s + 17);
            for (int i = 0; i < AreaSlots; i++)
            {
                // Each area record is 23 bytes: a name of at most 11 bytes that stops early at a
                // zero, then three floats at 11, 15 and 19. Area 2, for example, starts at s + 19
                // + 46 = s + 65, and its Width is at s + 76.
                int p = s + 19 + i * 23;
                int e = p;
                while (e < p + 11 && d[e] != 0) e++;
                t.TemplateAreas.Add(new RmgArea
                {
                    Name = System.Text.Encoding.ASCII.GetString(d, p, e - p),
                    Width = System.BitConverter.ToSingle(d, p + 11),
                    Flag = System.BitConverter.ToSingle(d, p + 15),
                    Depth = System.BitConverter.ToSingle(d, p + 19)
                });
            }
            // Sixteen 8-byte planet records: a name pointer, then two 16-bit values for owner and
            // prefix at offsets 4 and 6.
            for (uint i = 0; i < 16; i++)
                t.Planets.Add(new RmgPlanet
                {
                    Name = P(PlanetVa + i * 8),
                    Owner = H(PlanetVa + i * 8 + 4),
                    Prefix = H(PlanetVa + i * 8 + 6),
                });
            t.DifficultyBase = I(DifficultyBaseVa);
            // Four mission type names, one 4-byte pointer each.
            for (uint i = 0; i < 4; i++)
                t.MissionTypes.Add(P(TypeVa + i * 4));
            // Eight 14-byte faction records with name, short-name and code pointers at 0, 4 and
            // 10; bytes 8 and 9 are not read.
            for (uint i = 0; i < 8; i++)
                t.Factions.Add(new RmgFaction
                {
                    Name = P(FactionVa + i * 14),
                    Short = P(FactionVa + i * 14 + 4),
                    Code = P(FactionVa + i * 14 + 10)
                });
            // Fifty-six prefix pointers, 4 bytes apart.
            for (uint i = 0; i < 56; i++)
                t.PlanetPrefixes.Add(P(PrefixVa + i * 4));
            // Fourteen pilot names, each taken from the first pointer of an 8-byte record.
            for (uint i = 0; i < 14; i++)
                t.Pilots.Add(P(PilotVa + i * 8));
            // Nine difficulty rows of seven 16-bit values, 14 bytes per row; row 1, column 2 is at
            // DifficultyVa + 14 + 4.
            for (uint i = 0; i < 9; i++)
            {
                var row = new RmgDifficulty();
                for (uint c = 0; c < 7; c++)
                    row.Values[(int)c] = H(DifficultyVa + i * 14 + c * 2);
                t.DifficultyRows.Add(row);
            }
            // Forty-eight chassis records of 32 bytes: four string pointers, then four 32-bit
            // values at 16, 20, 24 and 28.
            for (uint i = 0; i < 48; i++)
            {
                uint a = ChassisVa + i * 32;
                t.Chassis.Add(new RmgChassis
                {
                    ShortCode = P(a),
                    Code = P(a + 4),
                    Model = P(a + 8),
                    Name = P(a + 12),
                    Tons = I(a + 16),
                    Field14 = I(a + 20),
                    IntroYear = I(a + 24),
                    Field1C = I(a + 28),
                });
            }
            return t;
        }
    }
}
