/*
 * Reads a mission's scene files from a .prj archive into world data, and packs mission results
 * into a fixed-size result file. Load starts at the prefix's SCN1 file, and Visit walks each
 * file's chunks in order, recursing at every INCL so an included file is read in full before the
 * rest of its includer. One case-insensitive seen set stops repeat visits. The BLK nesting stack,
 * the pending BLKX placement and the texture rows carry across files, and PLNT, LITE, INIT and
 * PALG keep only their first value, so visiting order decides the result. MissionReportFile does
 * not depend on Mission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MW2.Formats
{
    /// <summary>A mission's static world: prefix, BWD scene file, NAV points,
    /// and the team order lists.</summary>
    public sealed class Mission
    {
        /// <summary>
        /// Upper-cased by Load; TryReadBwd tests it for the RAN prefix.
        /// </summary>
        public string Prefix;
        /// <summary>Values of the PALG resource, one palette id per
        /// time-of-day period; null if the file has none.</summary>
        public int[] PaletteIds;
        /// <summary>
        /// Replaced by each WTHR chunk read, so the last one visited wins; null when no file has
        /// one.
        /// </summary>
        public Weather Weather;
        /// <summary>
        /// Geometry files (included from a WLD1 file, or named SCRI) that carry OBJ chunks, each
        /// with its decoded nodes.
        /// </summary>
        public readonly List<(string File, List<BwdNode> Nodes)> Areas = new List<(string, List<BwdNode>)>();
        /// <summary>The SKYDOM INCL group: sky-dome geometry.</summary>
        public readonly List<(string File, List<BwdNode> Nodes)> Sky = new List<(string, List<BwdNode>)>();
        /// <summary>BLK blocks in document order, each a flat world
        /// placement — rotation about Y, translation in metres.
        /// _blockStack holds indices into this list.</summary>
        public readonly List<(float Rotation, Vector3 T, int Parent)> Blocks = new List<(float, Vector3, int)>();
        /// <summary>
        /// Nine BLKX integers for the next BLK. OpenBlock reads index 4 as a 16.16 rotation in
        /// degrees and 6–8 as an offset in centimetres, then resets the array to these defaults.
        /// </summary>
        private readonly int[] _pendingBlock = { 1, 1, 1, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Indices into Blocks of the open BLK chunks, innermost last; ENDB pops one.
        /// </summary>
        private readonly List<int> _blockStack = new List<int>();
        /// <summary>
        /// Innermost open block, or -1 at top level; NAVP and OBJ chunks are placed with it.
        /// </summary>
        private int _currentBlock = -1;
        public readonly List<NavPoint> NavPoints = new List<NavPoint>();
        public readonly List<MissionLight> Lights = new List<MissionLight>();
        public readonly List<Spawn> Spawns = new List<Spawn>();
        public readonly List<Formation> Formations = new List<Formation>();
        /// <summary>
        /// STAR and GRP fill these per team slot, at most 16.
        /// </summary>
        public readonly string[] InitialFormationNames = new string[16];
        public readonly int[] TeamSides = new int[16];
        public readonly int[] TeamPaint = new int[16];
        /// <summary>
        /// Affiliation (STAR paint value 0–7) to side, filled from STAR.
        /// </summary>
        public readonly int[] AffiliationSides = new int[8];
        public readonly List<TeamOrders> Teams = new List<TeamOrders>();
        public readonly List<Destructible> Destructibles = new List<Destructible>();
        public readonly List<PathTable> Paths = new List<PathTable>();
        public readonly List<PathTask> PathTasks = new List<PathTask>();
        /// <summary>
        /// Scene names that TryReadBwd could not find; the walk goes on without them.
        /// </summary>
        public readonly List<string> Missing = new List<string>();

        /// <summary>
        /// BMID id to a texture-id row. The row list itself is stored, so ids naming the same row
        /// share one list.
        /// </summary>
        public readonly Dictionary<int, List<int>> TextureKeys = new Dictionary<int, List<int>>();
        public readonly Dictionary<int, int> TexturePeriods = new Dictionary<int, int>();
        public readonly Dictionary<int, int> TextureModes = new Dictionary<int, int>();
        /// <summary>
        /// Rows built from BMPJ chunks; a row stays open until the next BMID.
        /// </summary>
        private readonly List<List<int>> _textureRows = new List<List<int>>();
        /// <summary>
        /// Starts true so the first BMPJ opens a row.
        /// </summary>
        private bool _rowClosed = true;

        /// <summary>Supplies scene files that are not in the archive; null
        /// when there is none.</summary>
        public static Func<string, byte[]> LooseBwd;

        /// <summary>PLNT gravity as a per-frame delta.</summary>
        public float Gravity = 0.0296f;

        /// <summary>Set once a PLNT chunk has been read.</summary>
        public bool HasPlanet;

        /// <summary>CLIM sound range.</summary>
        public short SoundRange;

        /// <summary>CD track number to play over the mission, or -1.
        /// Resolved from the MUSI chunk's music-file id through the .prj
        /// MUS section.</summary>
        public int CdTrack = -1;

        /// <summary>MUSI music name; matched against the MUS entries when
        /// the id is -1.</summary>
        public string MusicName;

        /// <summary>PLNT temperature.</summary>
        public int Temperature;

        /// <summary>PLNT hostile-atmosphere flag.</summary>
        public bool HostileAtmosphere;

        /// <summary>PLNT explosion-flash flag.</summary>
        public bool ExplosionFlashes = true;

        /// <summary>Set once a LITE chunk has been read.</summary>
        public bool HasLight;

        /// <summary>LITE sun. 999999 or 888888 in all three coordinates
        /// disables it.</summary>
        public Vector3 SunVector;
        public bool SunEnabled;

        /// <summary>LITE flags: set = SUN holds a direction.</summary>
        public bool SunIsDirection;

        /// <summary>LITE ambient level.</summary>
        public int AmbientLevel;

        /// <summary>Length of the mission's day in seconds.</summary>
        public int DayLength = 60 * 60 * 24;
        /// <summary>
        /// From the first INIT chunk; -1 means none, and PeriodAt then starts the clock at midday.
        /// </summary>
        public int StartPeriod = -1;
        /// <summary>
        /// Maps the period at second 0 to a PALG index and clamps it to the last id. Example:
        /// period 3 gives index 8, so with five ids the last (index 4) is used.
        /// </summary>
        public int StartPaletteId => PaletteIds != null && PaletteIds.Length > 0 ? PaletteIds[Mathf.Min(PeriodPaletteMode[PeriodAt(0)], PaletteIds.Length - 1)] : -1;

        /// <summary>
        /// PALG index for each period 0–3, used by StartPaletteId.
        /// </summary>
        public static readonly int[] PeriodPaletteMode = { 4, 0, 4, 8 };
        public int PeriodAt(int second) => PeriodAt(DayLength, StartPeriod, second);

        /// <summary>Time-of-day period from elapsed battle seconds: the
        /// clock starts at the start period's own time (or midday when
        /// there is none), and the last period whose start has passed wins.</summary>
        public static int PeriodAt(int dayLength, int startPeriod, int second)
        {
            // DayLength must be non-zero for the modulo; Visit turns a PLNT day of 0 into 1.
            int d = dayLength;
            int s = startPeriod;
            int a = d / 24;
            // Period starts at hours 5, 7, 17 and 19 of the day. For 86400 seconds: a=3600, so
            // 18000, 25200, 61200, 68400.
            int[] t = { a * 5, a * 7, a * 17, a * 19 };
            // Start periods outside 0–3 start at 43200. That is midday only for a 86400-second
            // day.
            int p = s >= 0 && s < 4 ? t[s] : 43200;
            // Computed in long so a large second plus offset cannot overflow before the modulo.
            // Example with 86400 and no start period: second 0 gives c=43200, and the last passed
            // start is 25200, so period 1.
            int c = (int)(((long)second + p) % d);
            // A time before the first start (e.g. c=10000) passes no start and keeps 3, the night
            // wrapping past midnight. A negative c also stays 3.
            int returned = 3;
            for (int i = 0; i < 4; i++)
                if (t[i] <= c) returned = i;
            return returned;
        }

        /// <summary>Objective masks spread to their whole group: any bit of
        /// 0x730 sets all of 0x730, either of the low two bits sets both.</summary>
        public static int NormalizeObjectiveMask(int mask)
        {
            // Example: 0x10 becomes 0x730, and 0x1 becomes 0x3.
            if ((mask & 0x730) != 0) mask |= 0x730;
            if ((mask & 3) != 0) mask |= 3;
            return mask;
        }

        /// <summary>Places a point inside one of the scene's BLK blocks.</summary>
        public Vector3 BlockPoint(int index, Vector3 p)
        {
            // An out-of-range index, such as -1 for no block, leaves the point as given.
            if (index < 0 || index >= Blocks.Count) return p;
            var (rotation, t, _) = Blocks[index];
            return RotateY(p, rotation) + t;
        }

        /// <summary>
        /// Rotates about Y by degrees. At 90 degrees (1,0,0) becomes (0,0,-1).
        /// </summary>
        private static Vector3 RotateY(Vector3 p, float degrees)
        {
            double r = degrees * Math.PI / 180.0;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new Vector3(c * p.x + s * p.z, p.y, -s * p.x + c * p.z);
        }

        private void OpenBlock(byte[] d, int offset)
        {
            float[] translate = new float[3];
            float[] pivot = new float[3];
            for (int a = 0; a < 3; a++)
            {
                // Each int is read as centimetres and converted later by 0.01.
                translate[a] = BitConverter.ToInt32(d, offset + a * 4);
                pivot[a] = BitConverter.ToInt32(d, offset + 12 + a * 4);
                // A negative extent moves the start corner back by it and flips the sign, so the
                // box runs from translate to translate+pivot on each axis.
                if (pivot[a] < 0) { translate[a] += pivot[a]; pivot[a] = -pivot[a]; }
            }
            // Centre of the box, translate + pivot/2, in metres.
            var half = new Vector3((pivot[0] + translate[0] + translate[0]) / 2,
                (pivot[1] + translate[1] + translate[1]) / 2,
                (pivot[2] + translate[2] + translate[2]) / 2) * 0.01f;
            var pending = new Vector3(_pendingBlock[6], _pendingBlock[7], _pendingBlock[8]) * 0.01f;
            float rotation = _pendingBlock[4] / 65536f;
            // Chosen so BlockPoint maps the box centre to itself plus the pending offset. Example:
            // half (1,0,0), 90 degrees, no offset: RotateY gives (0,0,-1), t=(1,0,1), and
            // BlockPoint(half) = (0,0,-1)+(1,0,1) = (1,0,0).
            var t = half + pending - RotateY(half, rotation);
            int parent = _blockStack.Count > 0 ? _blockStack[_blockStack.Count - 1] : -1;
            // Composes with the enclosing block only, since its stored placement already
            // includes every block around it.
            if (parent >= 0)
            {
                t = RotateY(t, Blocks[parent].Rotation) + Blocks[parent].T;
                rotation += Blocks[parent].Rotation;
            }
            Blocks.Add((rotation, t, parent));
            _currentBlock = Blocks.Count - 1;
            _blockStack.Add(_currentBlock);
            // Each BLKX applies to one BLK only.
            new[] { 1, 1, 1, 0, 0, 0, 0, 0, 0 }.CopyTo(_pendingBlock, 0);
        }

        private void CloseBlock()
        {
            // An unmatched ENDB with nothing open is ignored.
            if (_blockStack.Count > 0) _blockStack.RemoveAt(_blockStack.Count - 1);
            _currentBlock = _blockStack.Count > 0 ? _blockStack[_blockStack.Count - 1] : -1;
        }

        /// <summary>
        /// Teams outside 0–15 read as side 0.
        /// </summary>
        public int SideOf(int team) => team >= 0 && team < TeamSides.Length ? TeamSides[team] : 0;

        /// <summary>Negative affiliations read as the neutral side (2).</summary>
        public int SideOfAffiliation(int affiliation) =>
            affiliation < 0 ? 2 : affiliation < AffiliationSides.Length ? AffiliationSides[affiliation] : 0;

        public static Mission Load(PrjArchive prj, string prefix)
        {
            var m = new Mission { Prefix = prefix.ToUpperInvariant() };
            // One seen set for the whole walk, so a file reached through several INCLs is read
            // once.
            m.Visit(prj, m.Prefix + "SCN1", null, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            return m;
        }

        private void Visit(PrjArchive prj, string name, string includedFrom, HashSet<string> seen, bool fileFirst = false)
        {
            // INCL names may carry the extension, and the seen set compares bare names.
            if (name.EndsWith(".bwd", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            if (!seen.Add(name))
                return;   // a cycle in the mission's INCL graph — visit each file once
            if (!TryReadBwd(prj, name, out byte[] archived, fileFirst))
            { Missing.Add(name); return; }
            byte[] data = archived;
            // Only these files get Destructibles and, with OBJ chunks, node lists in Areas.
            bool geometry = includedFrom != null && includedFrom.EndsWith("WLD1", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("SCRI", StringComparison.OrdinalIgnoreCase);
            bool sky = name.StartsWith("SKYDOM", StringComparison.OrdinalIgnoreCase);
            bool blocks = false;
            // Per-file state: an AFFL in one file does not carry into another, and GT chunks
            // before any AFFL get -1.
            int affiliationsLoaded = -1;
            var objectiveBlocks = new List<int>();
            foreach (var (kind, o, length) in BwdChunks.Enumerate(data))
            {
                // The i-th 32-bit little-endian int from the start of the chunk's data.
                int I(int i) => BitConverter.ToInt32(data, o + i * 4);
                switch (kind)
                {
                    case "PLNT":
                        // Read from the first scene file only.
                        if (HasPlanet || length < 52) break;
                        HasPlanet = true;
                        // 16.16 fixed scale of the default delta: 65536 gives 0.0296, and 131072
                        // gives 0.0592.
                        Gravity = 0.0296f * BitConverter.ToInt32(data, o) / 65536f;
                        Temperature = BitConverter.ToInt32(data, o + 28);
                        HostileAtmosphere = BitConverter.ToInt32(data, o + 48) == 0;
                        if (length >= 60) ExplosionFlashes = BitConverter.ToInt32(data, o + 56) == 0;
                        DayLength = BitConverter.ToInt32(data, o + 12);
                        if (DayLength == 0) DayLength = 1;
                        break;
                    case "INIT":
                        // A file whose INIT stores -1 leaves the slot open for a later INIT.
                        if (StartPeriod != -1 || length < 12) break;
                        StartPeriod = BitConverter.ToInt32(data, o + 8);
                        break;
                    case "WTHR":
                        // 180 bytes is 45 ints, enough for the Rate read at int 44.
                        if (length < 180) break;
                        var w = new Weather { Type = I(0) == 2 ? 2 : 1, Flags = I(1) };
                        if ((w.Flags & 1) != 0)
                            for (int c = 0; c < 32; c++) w.Palette[c] = I(2 + c);
                        if ((w.Flags & 4) != 0) w.Rate = I(44);
                        w.Velocity = (w.Flags & 8) != 0
                            ? new Vector3(I(41), I(42), I(43))
                            : new Vector3(0, w.Type == 2 ? -5000 : -10000, 0);
                        // Keeps bits 16–24 of the flags.
                        w.EmitterFlags = w.Flags & 0x1FF0000;
                        Weather = w;
                        break;
                    case "MLIT":
                        if (length < 16) break;
                        // Unlike NAV points, light positions are not moved by the enclosing block.
                        Lights.Add(new MissionLight
                        {
                            Position = new Vector3(I(0), I(1), I(2)) * 0.01f,
                            Radius = I(3) * 0.01f,
                            Color = new Color(0.6f, 0.6f, 0.6f),
                        });
                        break;
                    case "CLIM":
                        if (length < 6) break;
                        SoundRange = BitConverter.ToInt16(data, o + 4);
                        break;
                    case "LITE":
                        if (HasLight || length < 24) break;   // first scene file only
                        HasLight = true;
                        // Raw ints, not scaled to metres.
                        SunVector = new Vector3(I(2), I(3), I(4));
                        SunEnabled = SunVector != new Vector3(999999, 999999, 999999)
                            && SunVector != new Vector3(888888, 888888, 888888);
                        AmbientLevel = BitConverter.ToInt16(data, o + 20);
                        SunIsDirection = BitConverter.ToInt16(data, o + 22) != 0;
                        break;
                    case "MUSI":
                        if (length < 2) break;
                        // The MUS entry's leading digits name the CD track;
                        // an id of -1 looks the entry up by name instead.
                        short musicId = BitConverter.ToInt16(data, o);
                        MusicName = BwdChunks.ReadString(data, o + 2, length - 2);
                        var music = default(PrjArchive.Entry);
                        bool matched = false;
                        foreach (var e in prj.Entries("MUS"))
                            if (musicId != -1 ? e.Id == musicId
                                : string.Equals(e.Name, MusicName, StringComparison.OrdinalIgnoreCase))
                            { music = e; matched = true; break; }
                        // Reset for each MUSI, so the last MUSI visited decides the track, and an
                        // unmatched one clears it.
                        CdTrack = -1;
                        if (matched)
                        {
                            // The MUS entry body is ASCII text; only its leading digit run counts.
                            // "07 theme" gives 7, and a body starting with a letter leaves -1.
                            string digits = Encoding.ASCII.GetString(prj.Read(music)).Trim();
                            int n = 0;
                            while (n < digits.Length && char.IsDigit(digits[n])) n++;
                            if (n > 0) CdTrack = int.Parse(digits.Substring(0, n));
                        }
                        break;
                    case "PALG":
                        if (PaletteIds != null) break;   // keep the first
                        // One unsigned 16-bit id per two bytes; an odd trailing byte is ignored.
                        PaletteIds = new int[length / 2];
                        for (int i = 0; i < PaletteIds.Length; i++)
                            PaletteIds[i] = BitConverter.ToUInt16(data, o + i * 2);
                        break;
                    case "PTBL":
                        // At most 64 tables are kept; later PTBL chunks and those that fail to
                        // decode are dropped.
                        if (Paths.Count >= 64) break;
                        var path = PathTable.Decode(data, o, length);
                        if (path != null) Paths.Add(path);
                        break;
                    case "TSK":
                        // Only ce_type 5 is read: "<node>;<loop|repeat|flip>,
                        // <rotate>,<path>".
                        if (length <= 6 || BitConverter.ToUInt16(data, o) != 5) break;
                        // Example: "12;repeat,rotate,patrol" gives node 12, mode 1, rotate true,
                        // path "patrol".
                        string text = BwdChunks.ReadString(data, o + 6, length - 6);
                        int semi = text.IndexOf(';');
                        if (semi < 0 || !int.TryParse(text.Substring(0, semi), out int cet)) break;
                        var words = text.Substring(semi + 1).Split(',');
                        if (words.Length < 3) break;
                        string pathName = words[2];
                        // Any mode word besides loop and repeat gives mode 2.
                        string mode = words[0];
                        PathTasks.Add(new PathTask
                        {
                            File = name,
                            Node = cet,
                            Mode = string.Equals(mode, "loop", StringComparison.OrdinalIgnoreCase) ? 0
                                : string.Equals(mode, "repeat", StringComparison.OrdinalIgnoreCase) ? 1 : 2,
                            Rotate = string.Equals(words[1], "rotate", StringComparison.OrdinalIgnoreCase),
                            PathName = pathName,
                            Path = Paths.Find(t => string.Equals(t.Name, pathName, StringComparison.OrdinalIgnoreCase)),
                        });
                        break;
                    case "INCL":
                        // -2 prefers a loose file over the archive.
                        Visit(prj, BwdChunks.ReadString(data, o + 2, length - 2), name, seen,
                            BitConverter.ToInt16(data, o) == -2);
                        break;
                    case "NAVP":
                        NavPoints.Add(new NavPoint
                        {
                            File = name,
                            Position = BlockPoint(_currentBlock, new Vector3(I(0), I(1), I(2)) * 0.01f),
                            Heading = I(3) / 65536f,
                            Type = BitConverter.ToInt16(data, o + 16),
                            Flags = BitConverter.ToInt16(data, o + 18),
                            Team = BitConverter.ToInt16(data, o + 22),
                            Radius = BitConverter.ToUInt16(data, o + 24),
                            Name = BwdChunks.ReadString(data, o + 28, length - 28),
                        });
                        break;
                    case "GPS":
                        Spawns.Add(new Spawn
                        {
                            File = name,
                            ObjectiveMask = NormalizeObjectiveMask(BitConverter.ToUInt16(data, o + 24)),
                            Model = BwdChunks.ReadString(data, o + 28, 9),
                            Loadout = BwdChunks.ReadString(data, o + 37, 9),
                            DisplayName = BwdChunks.ReadString(data, o + 46, 22),
                            InspectText = BwdChunks.ReadString(data, o + 68, length - 68),
                            Flags = BitConverter.ToUInt16(data, o + 26),
                            AiStyle = BitConverter.ToUInt16(data, o + 20),
                            AiFireChance = (sbyte)data[o + 8],
                            PilotVoice = BitConverter.ToUInt16(data, o + 22),
                            AiNearRange = BitConverter.ToUInt16(data, o + 10),
                            AiFarRange = BitConverter.ToUInt16(data, o + 12),
                            AiDetectRange = BitConverter.ToUInt16(data, o + 14),
                            PilotSkill = (sbyte)data[o + 16],
                            PilotTemper = (sbyte)data[o + 18],
                            Team = data[o + 4] <= 15 ? data[o + 4] : 0,   // teams past 15 fall back to team 0
                            Leader = data[o + 5] == 1,
                            Player = data[o + 6] == 0,
                        });
                        break;
                    case "MTBL":
                        if (length < 30) break;
                        // The header 8 bytes before the data is included, so ReadOrders offsets
                        // count from the chunk start; the team id sits at data offset 0.
                        Teams.Add(ReadOrders(data, o - 8, length + 8));
                        break;
                    case "AFFL":
                        // The affiliation given to the GT objects that follow.
                        if (length < 4) break;
                        affiliationsLoaded = BitConverter.ToInt32(data, o);
                        break;
                    case "STAR":
                        // 24-byte records: paint int, side int, 16-byte formation name. A trailing
                        // partial record is not read.
                        for (int t = 0; t < Math.Min(16, length / 24); t++)
                        {
                            TeamSides[t] = BitConverter.ToInt32(data, o + t * 24 + 4);
                            int paint = BitConverter.ToInt32(data, o + t * 24);
                            TeamPaint[t] = paint;
                            if (paint >= 0 && paint < AffiliationSides.Length)
                                AffiliationSides[paint] = TeamSides[t];
                            InitialFormationNames[t] = BwdChunks.ReadString(data, o + t * 24 + 8, 16);
                        }
                        break;
                    case "GRP":   // 17-byte name per slot
                        for (int t = 0; t < Math.Min(16, length / 17); t++)
                            InitialFormationNames[t] = BwdChunks.ReadString(data, o + t * 17, 17);   // overwrites STAR's for slots present in both
                        break;
                    case "FTBL":   // 16-byte name, then 12-byte slots, at most 8
                        // Computed before the length check; a short chunk breaks out before the
                        // value is used, and more than eight slots (over 112 bytes) drops the
                        // whole chunk.
                        int slots = (length - 16) / 12;
                        if (length < 16 || slots > 8) break;
                        var formation = new Formation { Name = BwdChunks.ReadString(data, o, 16) };
                        for (int s = 0; s < slots; s++)
                        {
                            int p = o + 16 + s * 12;
                            // Each slot is x and z in centimetres, turned to metres with y at 0,
                            // then a 16.16 heading at p+8. I(4+s*3) is the same int as p.
                            formation.Slots.Add((new Vector3(I(4 + s * 3), 0, I(4 + s * 3 + 1)) * 0.01f,
                                BitConverter.ToInt32(data, p + 8) / 65536f));
                        }
                        Formations.Add(formation);
                        break;
                    case "OBJ":
                        // Set even for a short OBJ, so the file still goes through node decoding.
                        blocks = true;
                        if (length < 52) break;
                        // Matched by order to the decoded nodes after the loop.
                        objectiveBlocks.Add(_currentBlock);
                        break;
                    case "BLK":
                        if (length >= 24) OpenBlock(data, o);
                        break;
                    case "BLKX":   // the pending placement for the next BLK
                        if (length >= 36)
                            for (int i = 0; i < 9; i++) _pendingBlock[i] = BitConverter.ToInt32(data, o + i * 4);
                        break;
                    case "ENDB":
                        CloseBlock();
                        break;
                    case "GT":
                        // Needs a geometry file; chunks before any AFFL in this file get
                        // affiliation -1.
                        if (length < 46 || !geometry) break;   // only world geometry files carry destructibles
                        int flags = BitConverter.ToUInt16(data, o + 20);
                        // Objects with flag 0x8000 are not listed.
                        if ((flags & 0x8000) != 0) break;
                        Destructibles.Add(new Destructible
                        {
                            File = name,
                            Node = BitConverter.ToInt16(data, o),
                            BaseNode = BitConverter.ToInt16(data, o + 2),
                            Strength = BitConverter.ToInt16(data, o + 16),
                            ObjectiveMask = NormalizeObjectiveMask(BitConverter.ToUInt16(data, o + 18)),
                            Flags = flags,
                            Name = BwdChunks.ReadString(data, o + 24, 22),
                            Contents = BwdChunks.ReadString(data, o + 46, 22),
                            Affiliation = affiliationsLoaded,
                        });
                        break;
                    case "BMPJ": // up to 32 textures per row; a new row opens only after BMID closes the earlier one
                        int texture = BitConverter.ToInt16(data, o);
                        // Id -1 names a CEL entry whose archive id is used instead; a failed
                        // lookup keeps -1, which the next test drops.
                        if (texture == -1 && prj.TryFind("CEL", BwdChunks.ReadString(data, o + 2, length - 2), out var explosion))
                            texture = explosion.Id;
                        if (texture <= 0)
                            break;
                        if (_rowClosed)
                        {
                            _textureRows.Add(new List<int>());
                            _rowClosed = false;
                        }
                        var row = _textureRows[_textureRows.Count - 1];
                        // Textures past 32 in one row are dropped.
                        if (row.Count < 32)
                            row.Add(texture);
                        break;
                    case "BSEC":
                        if (length < 4) break;
                        int section = BitConverter.ToUInt16(data, o);
                        TexturePeriods[section] = BitConverter.ToInt16(data, o + 2);
                        // BSEC always sets mode 1, while BMEN stores an explicit mode.
                        TextureModes[section] = 1;   // an animated timing section
                        break;
                    case "BMEN":
                        if (length < 4) break;
                        TextureModes[BitConverter.ToUInt16(data, o)] = BitConverter.ToInt16(data, o + 2);
                        break;
                    case "BMID":
                        if (length < 4) break;
                        int id = BitConverter.ToUInt16(data, o);
                        int bottom = BitConverter.ToInt16(data, o + 2);
                        // A negative row index means the newest row.
                        if (bottom < 0)
                            bottom = _textureRows.Count - 1;
                        // Closed even when the id is rejected, so the next BMPJ starts a new row.
                        _rowClosed = true;
                        // Ids of 512 and above are not stored.
                        if (id < 512 && bottom >= 0 && bottom < _textureRows.Count)
                            TextureKeys[id] = _textureRows[bottom];
                        break;
                }
            }
            // Files without OBJ chunks, and files that are neither geometry nor sky, add no node
            // list.
            if (!blocks || !(geometry || sky))
                return;
            var nodes = new List<BwdNode>();
            foreach (var part in BwdSkeleton.Decode(data))
                nodes.AddRange(part);
            // Block indices are applied only when there is one OBJ per decoded node; otherwise
            // nodes keep their decoded values.
            if (objectiveBlocks.Count == nodes.Count)
                for (int i = 0; i < nodes.Count; i++)
                {
                    nodes[i].Block = objectiveBlocks[i];
                    // Only root nodes are moved, and their Y rotation gains the block's rotation.
                    if (objectiveBlocks[i] >= 0 && nodes[i].Parent < 0)
                    {
                        nodes[i].Position = BlockPoint(objectiveBlocks[i], nodes[i].Position);
                        nodes[i].RotationDegrees = new Vector3(nodes[i].RotationDegrees.x,
                            nodes[i].RotationDegrees.y + Blocks[objectiveBlocks[i]].Rotation, nodes[i].RotationDegrees.z);
                    }
                }
            (sky ? Sky : Areas).Add((name, nodes));
        }

        private bool TryReadBwd(PrjArchive prj, string name, out byte[] data, bool fileFirst = false)
        {
            data = null;
            // Names with path separators, a drive colon or ".." are treated as not found.
            if (name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.Contains(".."))
                return false;   // a corrupt or hostile INCL must not read outside the battle directory
            string folder = Path.GetDirectoryName(prj.FilePath);
            string fileName = name;
            // "randwld1" in mission RAN3 becomes file "ran3wld1.bwd"; the LooseBwd callback still
            // receives "randwld1".
            if (string.Equals(name, "randwld1", StringComparison.OrdinalIgnoreCase)
                && Prefix.StartsWith("RAN", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(Prefix.Substring(3), out int n) && n > 0)
                fileName = "ran" + n + "wld1";   // the loose file name is derived from the mission prefix
            string path = Path.Combine(folder, fileName + ".bwd");
            // Lookup order: for RAN missions, LooseBwd then the disk file; for INCL -2, the same
            // pair; then the archive's BWD entry, LooseBwd and the disk file.
            if (Prefix.StartsWith("RAN", StringComparison.OrdinalIgnoreCase))
            {
                data = LooseBwd?.Invoke(name);
                if (data != null) return true;
            }
            if (Prefix.StartsWith("RAN", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            { data = File.ReadAllBytes(path); return true; }
            if (fileFirst)
            {
                data = LooseBwd?.Invoke(name);
                if (data != null) return true;
                if (File.Exists(path)) { data = File.ReadAllBytes(path); return true; }
            }
            if (prj.TryFind("BWD", name, out var entry))
            { data = prj.Read(entry); return true; }
            data = LooseBwd?.Invoke(name);
            if (data != null) return true;
            if (!File.Exists(path)) return false;
            data = File.ReadAllBytes(path);
            return true;
        }

        /// <summary>Reads one MTBL team's orders; each order's condition
        /// list is the fixed eight-slot array, only the used prefix kept.</summary>
        private static TeamOrders ReadOrders(byte[] d, int c, int length)
        {
            // d and c include the 8-byte chunk header, so c+8 is the chunk's data start.
            var team = new TeamOrders
            {
                Team = BitConverter.ToInt32(d, c + 8),
                TimeLimit = BitConverter.ToInt32(d, c + 12),
                SuccessSound = BwdChunks.ReadString(d, c + 18, 11),
                FailureSound = BwdChunks.ReadString(d, c + 29, 9),
            };
            // Orders are 151 bytes each after a 38-byte header; a trailing partial order is not
            // read.
            int entries = (length - 38) / 151;
            for (int i = 0; i < entries; i++)
            {
                int o = c + 38 + i * 151;
                var order = new MissionOrder
                {
                    Mask = BitConverter.ToUInt32(d, o),
                    Vital = d[o + 4] == 'V',
                    Mandatory = d[o + 47] == 'M',
                    AllConditions = d[o + 6] != 0,
                    TimeLimit = BitConverter.ToInt32(d, o + 42),
                    TargetTeam = BitConverter.ToInt16(d, o + 83),
                    TargetOrder = BitConverter.ToInt16(d, o + 85),
                    Kind = d[o + 46],
                    Assignees = d[o + 48],
                    PilotMode = d[o + 49],
                    StartSound = BwdChunks.ReadString(d, o + 52, 11),
                    FinishSound = BwdChunks.ReadString(d, o + 63, 11),
                    Target = BwdChunks.ReadString(d, o + 74, 9),
                    Text = BwdChunks.ReadString(d, o + 87, 64),
                };
                var conditionTypes = new List<char>();
                var alpha = new List<int>();
                var beta = new List<int>();
                // Four bytes per slot: type, A, B and an unread byte. The list stops at the first
                // type other than C, S or F, so 'C',3,1 then 'S',0,2 then 0 gives "CS", A {3,0}, B
                // {1,2}.
                for (int slot = 0; slot < 8; slot++)
                {
                    byte type = d[o + 10 + slot * 4];
                    if (type != 'C' && type != 'S' && type != 'F')
                        break;
                    conditionTypes.Add((char)type);
                    alpha.Add(d[o + 11 + slot * 4]);
                    beta.Add(d[o + 12 + slot * 4]);
                }
                order.ConditionTypes = new string(conditionTypes.ToArray());
                order.ConditionA = alpha.ToArray();
                order.ConditionB = beta.ToArray();
                team.Orders.Add(order);
            }
            return team;
        }

        /// <summary>A team's first order names its first move target; that
        /// NAV point is where the team starts.</summary>
        public bool TryGetTeamStart(int team, out NavPoint start)
        {
            // Uses the first TeamOrders for the team, in file order.
            var orders = Teams.Find(t => t.Team == team);
            if (orders != null && orders.Orders.Count > 0)
            {
                // The first order's Target is compared with each NAV point's File. When the team
                // has orders, the result is true even with no match, and start is then the default
                // value.
                if (TryGetNav(orders.Orders[0].Target, out start))
                    return true;
                start = default(NavPoint);
                return true;
            }
            start = default(NavPoint);
            return false;
        }

        /// <summary>
        /// Linear search; the first NAV point in load order whose File matches is returned.
        /// </summary>
        public bool TryGetNav(string file, out NavPoint nav)
        {
            foreach (var n in NavPoints)
                if (n.File.Equals(file, StringComparison.OrdinalIgnoreCase))
                { nav = n; return true; }
            nav = default(NavPoint);
            return false;
        }

        /// <summary>
        /// Team 0's start.
        /// </summary>
        public bool TryGetStart(out NavPoint start) =>
            TryGetTeamStart(0, out start);
    }

    /// <summary>One objective's entry in the mission result file.</summary>
    public sealed class MissionObjectiveResult
    {
        public bool Visible;
        public bool Complete;
        public bool Mandatory;
        public int Group;
        /// <summary>
        /// -1 is written as is, as four 0xFF bytes.
        /// </summary>
        public int Started = -1;
        public int Finished = -1;
        public string Text = "";
    }

    /// <summary>Writes the little-endian mission result file.</summary>
    public static class MissionReportFile
    {
        /// <summary>
        /// 20-byte header plus 48 records of 52 bytes: 20 + 48*52 = 2516.
        /// </summary>
        public const int Size = 2516;
        public const int MaxRecords = 48;

        public static byte[] Write(int teamStart, int teamEnd, int teamState, IEnumerable<MissionObjectiveResult> objectives)
        {
            if (objectives == null) throw new System.ArgumentNullException(nameof(objectives));
            var d = new byte[Size];
            System.Text.Encoding.ASCII.GetBytes("MW2M", 0, 4, d, 0);
            // Header: "MW2M" at 0, record count at 4, team start, team end, then only the low byte
            // of the team state.
            Put(d, 8, teamStart); Put(d, 12, teamEnd); Put(d, 16, teamState & 255);
            int count = 0;
            foreach (var objective in objectives)
            {
                // Hidden objectives take no record slot; once 48 records are written the rest are
                // dropped.
                if (!objective.Visible) continue;
                if (count >= MaxRecords) break;
                int o = 20 + count * 52;
                // Record: complete, group low byte, started, finished and mandatory at +0 to +16;
                // text from +20.
                Put(d, o, objective.Complete ? 1 : 0); Put(d, o + 4, objective.Group & 255);
                Put(d, o + 8, objective.Started); Put(d, o + 12, objective.Finished);
                Put(d, o + 16, objective.Mandatory ? 1 : 0);
                var text = System.Text.Encoding.ASCII.GetBytes(objective.Text ?? "");
                // Up to 31 text bytes with a zero after them, so the text fits in the record's 32
                // text bytes.
                int toCopy = System.Math.Min(text.Length, 52 - 20 - 1);
                System.Buffer.BlockCopy(text, 0, d, o + 20, toCopy); d[o + 20 + toCopy] = 0;
                count++;
            }
            // Count is written last, after the skips and the cap are known; unused records stay
            // zero.
            Put(d, 4, count); return d;
        }

        /// <summary>
        /// Little-endian int32 at o, low byte first.
        /// </summary>
        private static void Put(byte[] d, int o, int v)
        {
            d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); d[o + 2] = (byte)(v >> 16); d[o + 3] = (byte)(v >> 24);
        }
    }
}
