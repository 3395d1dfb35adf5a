/*
 * Generates a random mission in memory from a parameter block, and writes drawn values back into
 * that block. RandomMissionParams wraps the block with fixed-offset accessors whose setters store
 * the low byte first. Generate validates the block, picks a template and lays out its rooms on a
 * grid. It then builds BWD files through a chunk writer that must be used in the order Begin,
 * chunk calls, Write, and copies area and scene files through the caller's loader. Finished files
 * land in Files under their names and progress text goes to Log; every random choice comes from
 * the injected rand function, so the same draws yield the same mission.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{
    // The parameters the random mission screen hands to the generator, kept as the raw byte
    // block a save stores.
    public sealed class RandomMissionParams
    {
        /// <summary>
        /// Every accessor below works at a fixed offset inside this block, so each offset plus its
        /// field width must stay under this size.
        /// </summary>
        public const int Size = 0xF3;

        public readonly byte[] Data = new byte[Size];

        /// <summary>
        /// The getters go through BitConverter, and ToInt16 sign-extends, so a stored 0xFFFF reads
        /// back as -1.
        /// </summary>
        public int Number     { get => BitConverter.ToInt16(Data, 0);  set => Put16(0, value); }
        public int SuccessPay { get => BitConverter.ToInt32(Data, 2);  set => Put32(2, value); }
        public int FailPay    { get => BitConverter.ToInt32(Data, 6);  set => Put32(6, value); }
        public int Date       { get => BitConverter.ToInt32(Data, 10); set => Put32(10, value); } // -1: draw one
        /// <summary>
        /// Reads at most 16 bytes from offset 14 and stops at the first zero, so the name spans
        /// offsets 14 to 29, just before Type at 30.
        /// </summary>
        public string Planet  { get => Str(14, 16); set => SetStr(14, value); }                   // "": draw one
        public int Type       { get => BitConverter.ToInt16(Data, 30); set => Put16(30, value); } // 0: draw one
        public uint Seed      { get => BitConverter.ToUInt32(Data, 32); set => Put32(32, (int)value); }
        /// <summary>
        /// A single byte, so a value above 255 is cut to its low byte when set; Generate turns 0
        /// into 2.
        /// </summary>
        public int Difficulty { get => Data[225];                      set => Data[225] = (byte)value; }

        private void Put16(int o, int v) { Data[o] = (byte)v; Data[o + 1] = (byte)(v >> 8); }
        /// <summary>
        /// Stores v &gt;&gt; 0, 8, 16 and 24 in that order; it is public so EnemyStars can store
        /// the tonnage row at offset 36.
        /// </summary>
        public void Put32(int o, int v) { for (int i = 0; i < 4; i++) Data[o + i] = (byte)(v >> 8 * i); }

        public string Str(int o, int max)
        {
            // Scans from o until a zero byte, max bytes or the end of Data, then decodes that span
            // as ASCII; a field that starts with a zero reads as empty.
            int n = o;
            while (n < o + max && n < Data.Length && Data[n] != 0) n++;
            return Encoding.ASCII.GetString(Data, o, n - o);
        }

        public void SetStr(int o, string s)
        {
            // Null is stored as an empty string, which leaves just the terminating zero.
            var b = Encoding.ASCII.GetBytes(s ?? "");
            Buffer.BlockCopy(b, 0, Data, o, b.Length);
            // The whole encoding is copied with no width limit before this zero, so o plus the
            // byte length must lie inside Data or this write throws.
            Data[o + b.Length] = 0;
        }
    }

    // Builds a random mission's scenario in memory: the world, navigation, enemy star, map,
    // briefing, debriefing and contract files, handed back through Files by name.
    public sealed class RandomMissionGenerator
    {
        // The game's random mission tables and texts.
        private readonly ShellTables _t;
        /// <summary>
        /// Random treats each result as a draw in 0..32767 and scales it, so the whole mission
        /// follows from the sequence this returns.
        /// </summary>
        private readonly Func<int> _rand;
        /// <summary>
        /// Loader for game files by name; Copy reports a null result as error code 3.
        /// </summary>
        private readonly Func<string, byte[]> _rmgFile;

        // The largest chunk written so far; every file header records it.
        public static int LargestChunk;

        /// <summary>
        /// Keys compare case-insensitively, so names that differ only in case replace one another.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new(StringComparer.OrdinalIgnoreCase);
        public readonly StringBuilder Log = new StringBuilder();

        public RandomMissionGenerator(ShellTables tables, Func<int> rand, Func<string, byte[]> rmgFile)
        {
            _t = tables; _rand = rand; _rmgFile = rmgFile;
        }

        /// <summary>
        /// Scales a draw onto a..b by truncation: with a = 1, b = 3 and a draw of 16384 the value
        /// is 16384 / 32767 * 3 + 1, about 2.5, giving 2. Only the top draw 32767 yields b + 1,
        /// which is why some callers skip indexes past their table.
        /// </summary>
        private int Random(int a, int b) => (int)(_rand() / 32767.0 * (b + 1 - a) + a);
        private ShellRmgTables R => _t.Rmg;
        private RmgText X => _t.Rmg.Text;

        // The 30 mission templates. Name, stars, objectives and type follow from the index;
        // the area list is copied from the shared template table for each one.
        private sealed class Record { public string Name; public int Stars, Type, Objectives, Count, Buildings; public Area[] Areas; }
        private sealed class Area { public string Name; public float Width, Flag, Depth; }
        private sealed class Rect4 { public int Top, Left, Bottom, Right; }

        /// <summary>
        /// Builds fresh Record and Area objects on every call, so the Flag and Name changes
        /// Generate makes never reach R.TemplateAreas. Type follows the group n / 3: groups 0 to 6
        /// give 2, 0, 1, 2, 0, 1, 2 and groups 7 to 9 give 2, 0, 1. Every type 0..2 therefore has
        /// templates with one and with two objectives.
        /// </summary>
        private Record[] Records()
        {
            var out_ = new Record[30];
            for (int n = 0; n < 30; n++)
            {
                // Example: n = 4 is group 1, named mis1scn2, with two stars, two objectives and
                // Type (1 + 2) % 3 = 0.
                var r = new Record
                {
                    Name = $"mis{n / 3}scn{(n % 3) + 1}",
                    Stars = n % 3 + 1, Objectives = n % 3 + 1,
                    Type = n / 3 < 7 ? (n / 3 + 2) % 3 : (n / 3 + 1) % 3,
                    Count = R.TemplateCount, Buildings = R.TemplateBuildings,
                    Areas = new Area[R.TemplateAreas.Count],
                };
                for (int i = 0; i < r.Areas.Length; i++)
                {
                    var a = R.TemplateAreas[i];
                    r.Areas[i] = new Area { Name = a.Name, Width = a.Width, Flag = a.Flag, Depth = a.Depth };
                }
                out_[n] = r;
            }
            return out_;
        }

        private static void Shift(Rect4 r, int dx, int dy) { r.Left += dx; r.Right += dx; r.Top += dy; r.Bottom += dy; }
        /// <summary>
        /// The comparisons are strict, so a rectangle whose edge lies exactly on the point does not
        /// contain it.
        /// </summary>
        private static bool Inside(Rect4 r, int x, int y) => r.Left < x && x < r.Right && r.Bottom < y && y < r.Top;

        // The room layout: rooms go left to right, wrapping to a new row past the right bound;
        // a spot that covers the origin is skipped. False once the rows run past the top bound.
        private static bool Place(Area a, Rect4 bounds, Rect4 c, out int x, out int z)
        {
            // c is the running cursor: Left is where the next room starts, Bottom is the current
            // row's base and Top is the highest room top seen in that row.
            c.Right = (int)((double)c.Left + a.Width);
            // Wraps when the room would pass the right bound: back to bounds.Left and up by the
            // row height plus a 25000 gap, so the new Bottom is the old Top + 25000 and Top
            // collapses onto it.
            if (c.Right > bounds.Right) { Shift(c, bounds.Left - c.Left, c.Top - c.Bottom + 25000); c.Top = c.Bottom; }
            var next = new Rect4 { Top = (int)((double)c.Bottom + a.Depth), Left = c.Left, Bottom = c.Bottom, Right = c.Right };
            // The row's Top keeps the highest room top, so the next wrap clears the deepest room
            // in the row.
            c.Top = next.Top < c.Top ? c.Top : next.Top;
            // The room's centre: from the starting corner (-125000, -125000), a room 50000 wide
            // and 40000 deep is centred at x -100000, z -105000.
            x = (int)(next.Left + a.Width / 2.0); z = (int)(next.Bottom + a.Depth / 2.0);
            // Moves past the room plus a 25000 gap; in that example the next room starts at Left
            // -50000.
            Shift(c, (int)(a.Width + 25000.0), 0);
            // A spot covering the origin is given up, and the same room is tried again from the
            // cursor, which has already moved past it.
            if (Inside(next, 0, 0)) return Place(a, bounds, c, out x, out z);
            // The result only checks that the row's base is still below the top bound; x and z are
            // set even when it is false.
            return c.Bottom < bounds.Top;
        }

        // BWD writer. A file is "BWD\0" + total length + largest chunk + two fixed headers
        // ("REV" and "DTBL") + the chunks.
        private List<byte[]> _chunks;

        private void Begin() => _chunks = new List<byte[]>();

        /// <summary>
        /// Allocates a zeroed chunk of the given total size, puts the zero-padded tag and that size
        /// in its 8-byte header and queues it on the list Begin created; callers fill their fields
        /// from offset 8.
        /// </summary>
        private byte[] Chunk(string tag, int size)
        {
            var c = new byte[size];
            Encoding.ASCII.GetBytes(tag.PadRight(4, '\0'), 0, 4, c, 0);
            Put32(c, 4, size);
            // LargestChunk is static, so every generator shares it, and this class only ever
            // raises it.
            if (size > LargestChunk) LargestChunk = size;
            _chunks.Add(c);
            return c;
        }

        private void Incl(string name, int id)
        {
            // Holds 8 header bytes, a 2-byte id and the name, rounded down to a multiple of 4 with
            // at least one zero left after the name: a 9-character name gives (9 + 15) & ~3 = 24
            // bytes.
            var c = Chunk("INCL", (name.Length + 15) & ~3);
            Put16(c, 8, id);
            Ascii(c, 10, name, name.Length);
        }

        // Opens a room block.
        private void Blkx(int sx, int sy, int sz, int rx, int ry, int rz, int x, int y, int z)
        {
            var c = Chunk("BLKX", 44);
            // The three rotation arguments are shifted into the upper 16 bits; Generate passes
            // zeros for them, so only the position x, 0, z varies.
            int[] f = { sx, sy, sz, rx << 16, ry << 16, rz << 16, x, y, z };
            for (int i = 0; i < 9; i++) Put32(c, 8 + i * 4, f[i]);
        }

        // The room's extent.
        private void Blk(params int[] v)
        {
            var c = Chunk("BLK", 32);
            // Reads exactly six values: fewer throws and extra ones are ignored.
            for (int i = 0; i < 6; i++) Put32(c, 8 + i * 4, v[i]);
        }

        private void Endb() => Chunk("ENDB", 8);

        private void Navp(string name)
        {
            var c = Chunk("NAVP", 80);
            Put16(c, 24, 1);
            Put16(c, 32, 100);
            Put16(c, 34, 256);
            // The name is cut to 21 bytes, and the bytes after it stay zero.
            Ascii(c, 36, name, 21);
        }

        private void Ordr(string text)
        {
            // Holds the header, the text and at least one zero, rounded down to a multiple of 4:
            // 10 characters give 23 & ~3 = 20 bytes, ending in 2 zeros.
            var c = Chunk("ORDR", (text.Length + 13) & ~3);
            Ascii(c, 8, text, text.Length);
        }

        // The contract: a 160-byte header with the scene name at 20 and the employer at 144,
        // followed by the text chunk.
        private void Contract(string scene, string employer, string text)
        {
            int tl = (text.Length + 13) & ~3;
            var b = new byte[160 + tl];
            Encoding.ASCII.GetBytes("CPGN", 0, 4, b, 0);
            // The CPGN length covers the whole buffer, nested CTNT chunk included. Because tl is a
            // multiple of 4, (tl + 163) & ~3 equals 160 + tl: text of 20 characters gives tl 32
            // and a length of 192.
            Put32(b, 4, (tl + 163) & ~3);
            Ascii(b, 20, scene, scene.Length);
            Ascii(b, 144, employer, employer.Length);
            Encoding.ASCII.GetBytes("CTNT", 0, 4, b, 160);
            Put32(b, 164, tl);
            Ascii(b, 168, text, text.Length);
            int want = (tl + 163) & ~3;
            // This buffer does not go through Chunk, so it raises LargestChunk itself.
            if (want > LargestChunk) LargestChunk = want;
            if (tl > LargestChunk) LargestChunk = tl;
            // want equals b.Length by the same arithmetic, so the array keeps its size.
            if (b.Length != want) Array.Resize(ref b, Math.Max(b.Length, want));
            _chunks.Add(b);
        }

        // One mech's GPS record in an enemy star file.
        private void Gps(int team, bool leader, string unit, string pilot, string model, string mek, short[] row)
        {
            var c = Chunk("GPS", 72 + 28);
            Put16(c, 8, 0xFFFF);
            Put16(c, 10, 0xFFFF);
            c[12] = (byte)team;
            c[13] = (byte)(leader ? 1 : 0);
            c[14] = 2;
            // A first or fifth row entry outside 1..5 becomes 5; the other three entries are
            // stored as they are.
            int s = row[0] is >= 1 and <= 5 ? row[0] : 5;
            int tc = row[4] is >= 1 and <= 5 ? row[4] : 5;
            Put16(c, 16, s); Put16(c, 18, row[1]); Put16(c, 20, row[2]); Put16(c, 22, row[3]); Put16(c, 24, tc);
            Put16(c, 32, 6);
            Put16(c, 34, 0x1000);

            // Each text field is followed by a byte that nothing writes, so a name cut to its
            // width still ends in a zero: model 36..43, mek 45..52, unit 54..74, pilot 76..96.
            Ascii(c, 36, model, 8);
            Ascii(c, 36 + 9, mek, 8);
            Ascii(c, 36 + 18, unit, 21);
            Ascii(c, 36 + 40, pilot, 21);
        }

        // Write one BWD file from the chunks, replacing any file of the same name.
        private void Write(string file)
        {
            // Adds the 12-byte BWD header (tag, total, largest chunk), the 12-byte REV chunk and
            // the 28-byte DTBL chunk, whose body stays zero. The queued chunks follow from offset
            // 52.
            int total = 12 + 12 + 28;
            foreach (var c in _chunks) total += c.Length;
            // DTBL is itself 28 bytes, so the recorded largest chunk is never below that.
            if (LargestChunk < 28) LargestChunk = 28;
            var d = new byte[total];
            Encoding.ASCII.GetBytes("BWD\0", 0, 4, d, 0);
            Put32(d, 4, total);
            Put32(d, 8, LargestChunk);
            Encoding.ASCII.GetBytes("REV\0", 0, 4, d, 12);
            Put32(d, 16, 12);
            Encoding.ASCII.GetBytes("1.22", 0, 4, d, 20);
            Encoding.ASCII.GetBytes("DTBL", 0, 4, d, 24);
            Put32(d, 28, 28);
            int o = 52;
            foreach (var c in _chunks) { Buffer.BlockCopy(c, 0, d, o, c.Length); o += c.Length; }
            Files[file] = d;
            // With the list dropped, a chunk call before the next Begin fails with a null
            // reference, so each file must be framed Begin, chunks, Write.
            _chunks = null;
        }

        private static void Put16(byte[] d, int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); }
        private static void Put32(byte[] d, int o, int v) { for (int i = 0; i < 4; i++) d[o + i] = (byte)(v >> 8 * i); }
        private static void Ascii(byte[] d, int o, string s, int max)
        {
            var b = Encoding.ASCII.GetBytes(s ?? "");
            // Copies at most max bytes and writes no terminator; callers rely on the zeroed buffer
            // to end the text.
            Buffer.BlockCopy(b, 0, d, o, Math.Min(b.Length, max));
        }

        // Copies a game file, read through the caller's loader, into Files.
        private int Copy(string from, string to)
        {
            var d = _rmgFile(from);
            if (d == null) return 3;                   // open error
            // Files gets its own array, so later changes to the loader's array do not reach it.
            Files[to] = (byte[])d.Clone();
            return 0;
        }

        // ----- error codes ------------------------------------------------------------

        // The message for a Generate result; null for success and unknown codes.
        public static string ErrorText(int result, ShellTables t) => result switch
        {
            1 => t.Rmg.Text.ErrorCreate,
            2 => t.Rmg.Text.ErrorParameter,
            3 => t.Rmg.Text.ErrorOpen,
            4 => t.Rmg.Text.ErrorMemory,
            _ => null,
        };

        // A number with comma thousands separators.
        public static string Money(int v)
        {
            // Example: -1234567 becomes "1234567" once the sign is taken off. Commas go before
            // digits 1 and 4, where 6 and 3 digits remain, giving -1,234,567.
            string s = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool neg = s.StartsWith("-");
            if (neg) s = s.Substring(1);
            var o = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && (s.Length - i) % 3 == 0) o.Append(',');
                o.Append(s[i]);
            }
            return neg ? "-" + o : o.ToString();
        }

        // A small printf: %%, %s and integer conversions, with an optional 0 flag, a width,
        // a precision that cuts strings, and an ignored l modifier.
        public static string Printf(string f, params object[] a)
        {
            var o = new StringBuilder();
            int p = 0;
            for (int i = 0; i < f.Length; i++)
            {
                if (f[i] != '%') { o.Append(f[i]); continue; }
                i++;
                // The format must not end on a lone %, or reading past its end throws.
                if (f[i] == '%') { o.Append('%'); continue; }
                bool zero = false; int width = 0, prec = -1;
                if (f[i] == '0') { zero = true; i++; }
                while (char.IsDigit(f[i])) width = width * 10 + f[i++] - '0';
                if (f[i] == '.') { i++; prec = 0; while (char.IsDigit(f[i])) prec = prec * 10 + f[i++] - '0'; }
                if (f[i] == 'l') i++;
                // Arguments are used in order, one per conversion, and too few throws.
                object arg = a[p++];
                // Any conversion letter other than s prints the argument as a decimal integer; for
                // %s, a null or non-string argument prints as empty.
                string s = f[i] == 's' ? arg as string ?? "" : Convert.ToInt64(arg).ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (f[i] == 's' && prec >= 0 && s.Length > prec) s = s.Substring(0, prec);
                // Padding always goes on the left: "%05d" with 42 gives 00042, and "%.3s" with
                // "abcdef" gives abc.
                if (s.Length < width) s = zero ? s.PadLeft(width, '0') : s.PadLeft(width);
                o.Append(s);
            }
            return o.ToString();
        }

        /// <summary>
        /// Returns 0 on success, 2 for a bad parameter and 3 when a file cannot be loaded; an error
        /// return leaves what was already written in Files. On success, p holds the drawn date,
        /// planet, type and difficulty.
        /// </summary>
        public int Generate(RandomMissionParams p)
        {
            // Each call returns a new cursor at the bottom-left corner, because Place moves the
            // rectangle it is given.
            Rect4 Cursor() => new Rect4 { Top = -125000, Left = -125000, Bottom = -125000, Right = -125000 };

            var records = Records();
            bool instant = false;
            // A date of -1 asks for instant action, dated 3044 to 3054, or 3055 on the top draw.
            if (p.Date == -1) { instant = true; p.Date = Random(3044, 3054); }

            // The label appears when the date was drawn here or when InstantActionLabel is set.
            Log.Append(Printf(X.LogHeader, p.Date, instant || InstantActionLabel ? X.InstantActionLabel : "", p.Seed));
            Log.Append(Printf(X.LogPay, p.SuccessPay, p.FailPay));

            bool bad = false;
            // Only the first failed check is logged, because each later check is skipped once bad
            // is set.
            if (p.Date < 3044) { bad = true; Log.Append(X.LogBadDate); }
            if (!bad && p.Planet.Length > 16) { bad = true; Log.Append(X.LogPlanetTooLong); }
            if (!bad) if (p.Type < 0 || p.Type > 3) { bad = true; Log.Append(X.LogBadType); }
            if (!bad && p.Difficulty > 3) { bad = true; Log.Append(X.LogBadDifficulty); }
            // 30 stands for no planet given; otherwise this is the name's index among the first 15
            // planets, and 15 means not found.
            int planetIndex = 30;
            if (p.Planet.Length != 0)
            {
                planetIndex = 0;
                while (planetIndex < 15 && R.Planets[planetIndex].Name != p.Planet) planetIndex++;
            }
            if (!bad && planetIndex == 15) { bad = true; Log.Append(Printf(X.LogBadPlanet, p.Planet)); }
            if (bad) return 2;                                  // bad parameter

            Log.Append(Printf(X.LogTypeDifficulty, p.Type, p.Difficulty));
            // Random(1, 3) gives 4 on the top draw, and the next line cuts that back to 3.
            if (p.Type == 0) p.Type = Random(1, 3);
            if (p.Type > 3) p.Type = 3;
            if (p.Difficulty == 0) p.Difficulty = 2;

            // 1. a template with fewer than three objectives, of the type demanded.
            Record tmpl;
            // Redraws until a record has one or two objectives and a Type of p.Type - 1; a draw of
            // 30 from the top draw is skipped.
            for (var i = 0; ; ) { i = Random(0, 29); if (i >= records.Length) continue; tmpl = records[i]; if (tmpl.Objectives < 3 && tmpl.Type == p.Type - 1) break; }

            int rooms = tmpl.Count;
            var desired = new bool[tmpl.Areas.Length];
            var areas = new List<Area>();
            do
            {
                // Objective rooms come from the first Buildings areas, drawn until tmpl.Objectives
                // distinct ones are marked with Flag 1 and listed first.
                int j = Random(0, tmpl.Buildings - 1);
                if (desired[j]) continue;
                tmpl.Areas[j].Flag = 1f; areas.Add(tmpl.Areas[j]); desired[j] = true;
            } while (areas.Count != tmpl.Objectives);
            do
            {
                // Plain rooms come from indexes Buildings to Count - 1 until the list holds Count
                // - Buildings + 1 rooms: with Count 10, Buildings 4 and two objectives, that is 7
                // rooms, 5 of them plain.
                int j = Random(tmpl.Buildings, rooms - 1);
                if (desired[j]) continue;
                areas.Add(tmpl.Areas[j]); desired[j] = true;
            } while (areas.Count <= rooms - tmpl.Buildings);

            // The layout area is 250000 square, centred on the origin.
            var bounds = new Rect4 { Top = 125000, Left = -125000, Bottom = -125000, Right = 125000 };
            while (true)
            {
                // Shuffle the objectives among the rooms; then 2. try the layout again until
                // every objective room fits inside the bounds.
                for (int j = 0; j < tmpl.Objectives; j++)
                {
                    // Each of the first Objectives slots swaps with a random slot; a draw equal to
                    // areas.Count is skipped.
                    int k = Random(0, areas.Count - 1);
                    if (j == k || k >= areas.Count) continue;
                    (areas[j], areas[k]) = (areas[k], areas[j]);
                }

                var cursor = Cursor();
                int found = 0, px, pz;
                bool ok = true;
                for (int j = 0; j < areas.Count; j++)
                {
                    // A dry run of the placement: a failure only rejects the layout while fewer
                    // than Objectives flagged rooms are placed. Place draws no random numbers, so
                    // the pass below reproduces these positions.
                    if (!Place(areas[j], bounds, cursor, out px, out pz)) { if (found < tmpl.Objectives) { ok = false; break; } continue; }
                    if (areas[j].Flag != 0) found++;
                }
                if (ok) break;
            }

            // 3. the world file.
            string worldFile = Printf(X.WorldFile, p.Number);
            Log.Append(Printf(X.LogCreating, worldFile));
            Begin();

            string mission = R.MissionTypes[p.Type];
            // Factions also fills p.Planet when it was empty, so it runs before the planet is
            // logged or used in any text.
            Factions(mission, p, out int employer, out string planetFile, out int enemy);
            string employerName = R.Factions[employer].Name, enemyName = R.Factions[enemy].Name;
            Log.Append(Printf(X.LogFactions, employerName, mission, enemyName));

            // 0xFFFE marks includes whose files this generator puts in Files (enemy stars, copied
            // areas, navpoints); the other includes use 0xFFFF.
            Incl(planetFile, 0xFFFF);
            Log.Append(Printf(X.LogPlanetFile, planetFile, p.Planet));

            // Include the enemy star files written below.
            for (int i = 0; i < tmpl.Stars; i++)
                Incl(Printf(X.EnemyStarInclude, i + 1), 0xFFFE);

            // Rooms, in order, each in its own BLKX/ENDB block. An objective room is copied in
            // from its area file and also includes its step and navpoint files.
            var cur = Cursor();
            // Numbers the copied area, step and navpoint names 1, 2 and so on in list order, the
            // same order the navpoint pass follows.
            int objective = 1; string lastStep = null, lastNav = null;
            for (int i = 0; i < areas.Count; i++)
            {
                var r = areas[i];
                if (r.Flag != 0)
                {
                    string src = Printf(X.AreaSource, r.Name);
                    string dest = Printf(X.AreaFile, tmpl.Name, objective);
                    Log.Append(Printf(X.LogCopy, src, dest));
                    int rc = Copy(src, dest);
                    if (rc != 0) return rc;
                    // Renames the room in place after its copied file, which the INCL below then
                    // uses.
                    r.Name = Printf(X.AreaName, dest);
                    lastStep = Printf(X.StepName, tmpl.Name, objective);
                    lastNav = Printf(X.NavName, objective);
                    objective++;
                }

                // The accepted layout failed only after tmpl.Objectives flagged rooms were placed,
                // so breaking here drops only the rooms that follow them.
                if (!Place(r, bounds, cur, out int px, out int pz)) break;

                Blkx(1, 1, 1, 0, 0, 0, px, 0, pz);
                Blk(0, 0, 0, 1, 1, 1);

                if (r.Flag == 0)
                {
                    Incl(r.Name, 0xFFFF);
                    Endb();
                    continue;
                }
                Incl(lastStep, 0xFFFF);
                Incl(r.Name, 0xFFFE);
                Incl(lastNav, 0xFFFE);
                Endb();
            }
            Write(worldFile);

            // The navigation files, one per objective in order.
            objective = 1;
            // Index 0 is a placeholder so objective 1 maps to alpha; numbers past 3 get an empty
            // label.
            string[] labels = { null, X.NavAlpha, X.NavBeta, X.NavGamma };
            foreach (var r in areas)
            {
                if (r.Flag == 0) continue;
                string navFile = Printf(X.NavFile, objective);
                Log.Append(Printf(X.LogCreatingNav, navFile));
                Begin();
                Navp(Printf(X.NavLabel, objective < labels.Length ? labels[objective] : ""));
                Write(navFile);
                objective++;
            }

            // 4. the enemy star files
            int mechRows = EnemyStars(tmpl.Stars, p, R.Factions[enemy].Short, p.Type - 1);

            // 5. the map, copied as it is, and the briefings and the contract.
            string map = Printf(X.SceneSource, tmpl.Name), sceneFile = Printf(X.SceneFile, p.Number);
            Log.Append(Printf(X.LogCopyScene, map, sceneFile));
            int rc2 = Copy(map, sceneFile);
            if (rc2 != 0) return rc2;

            // The success pay with commas, used in the briefing, the success debriefing and the
            // contract.
            string pay = Money(p.SuccessPay);
            Begin(); Ordr(Printf(X.Briefing, employerName, mission, enemyName, p.Planet, p.Planet, pay, mechRows, mission, mission)); Write(Printf(X.BriefingFile, p.Number));
            Begin(); Ordr(Printf(X.DebriefingFailed)); Write(Printf(X.DebriefingFailedFile, p.Number));
            Begin(); Ordr(Printf(X.DebriefingSucceeded, pay)); Write(Printf(X.DebriefingSucceededFile, p.Number));

            Begin();
            // mechRows is the enemy mech count over all stars: up to 3 reads as light, 4 or 5 as
            // medium and 6 or more as heavy.
            string strength = mechRows < 4 ? X.StrengthLight : mechRows < 6 ? X.StrengthMedium : X.StrengthHeavy;
            string text = Printf(X.Contract, employerName, employerName, mission, p.Planet, enemyName, strength, employerName, p.Planet, mission, pay, mechRows);
            Contract(sceneFile, R.Factions[employer].Code, text);
            Write(Printf(X.ContractFile, p.Number));
            return 0;
        }

        // Picks the planet when none was given, then the employer and the enemy: the planet's
        // owner and another faction, on sides set by the mission type.
        private void Factions(string typeName, RandomMissionParams p, out int employer, out string plt, out int enemy)
        {
            int planet, owner, luck;
            // With no planet given, the planet-file prefix (0..54), the owner (0..2) and the
            // planet name (one of the first 15) are drawn independently of each other.
            if (p.Planet.Length == 0) { planet = Random(0, 54); owner = Random(0, 2); p.Planet = R.Planets[Random(0, 14)].Name; }
            else { int n = 0; while (n < 15 && R.Planets[n].Name != p.Planet) n++; owner = R.Planets[n].Owner; planet = R.Planets[n].Prefix; }
            // The other side is redrawn until it differs from the owner.
            do { luck = (short)Random(0, 2); } while (luck == (short)owner);
            // For the mission type at index 2 the planet's owner is the employer; for the other
            // types the owner is the enemy.
            if (typeName == R.MissionTypes[2]) { employer = owner; enemy = luck; } else { enemy = owner; employer = luck; }
            // After 3049 the enemy is drawn from factions 3 to 6.
            if (p.Date > 3049) enemy = Random(3, 6);
            plt = Printf(X.PlanetFile, R.PlanetPrefixes[planet]);
        }

        private RmgChassis Chassis(int date, out int index)
        {
            var cls = R.ClassCount;
            int c;
            // Before 3050 the class follows the date: 3044-45 give 0, 3046-47 give 1 and 3048-49
            // give 2. That class is taken about three times in four, and otherwise an even draw
            // over 0 up to it; from 3050 on, class 3 is used.
            if (date < 3050) { int last = (short)((date - 3044) / 2); c = Random(0, 1000) < 750 ? last : (short)Random(0, last); }
            else c = 3;
            // The draw covers ten times the class size and is divided by 10, picking an entry
            // within that class's run of R.Chassis, which starts at ClassStart[c].
            index = Random(0, cls[c] * 10 - 1) / 10;
            return R.Chassis[R.ClassStart[c] + index];
        }

        private int EnemyStars(int stars, RandomMissionParams p, string faction, int type)
        {
            // Difficulty 3 starts at row 1, 2 at row 5, 1 at row 6, and any other value at
            // DifficultyBase - 2; each later star moves one row on, clamped to 1..8.
            int tonnage = p.Difficulty switch { 3 => 1, 2 => 5, 1 => 6, _ => R.DifficultyBase - 2 };
            int ton = tonnage, total = 0;
            for (int n = 1; n <= stars; n++)
            {
                int[] used = { -1, -1, -1, 0, 0 };
                if (ton < 1) ton = 1; if (ton > 8) ton = 8;
                Begin();
                // When type is 1 (p.Type 2) a star has one or two mechs; otherwise it has one to
                // three.
                int count = (type == 1 ? Random(0, 19) : Random(0, 29)) / 10 + 1;
                total += count;
                bool leader = true;
                for (int i = 0; i < count; i++)
                {
                    var c = Chassis(p.Date, out int index); int rnd, dup;
                    // Draws pilot indexes 0 to 12 until it finds one not already used in this
                    // star.
                    do { rnd = Random(0, 129) / 10; dup = 0; while (dup < i && used[dup] != rnd) dup++; } while (used[dup] == rnd);
                    used[i] = rnd;

                    string unit = Printf(X.UnitName, faction, c.Name), pilot = R.Pilots[rnd];
                    string mek = Printf(X.StockMek, c.Code), model = c.Model;
                    if (index < 0) continue;
                    Log.Append(Printf(X.LogGps, model, n));
                    var row = new short[7];
                    for (int j = 0; j < 7; j++) row[j] = (short)R.DifficultyRows[ton].Values[j];
                    Gps(n, leader, unit, pilot, model, mek, row);
                    // Only the first mech written for each star is marked as leader.
                    leader = false;

                    if (n == 1)
                    {
                        // Writes star one's mech names into the parameter block; the unit and
                        // pilot of its last mech overwrite the earlier ones.
                        p.SetStr(40 + i * 16, mek); p.SetStr(0x58, unit); p.SetStr(0x9A, pilot);
                        p.Put32(36, tonnage);
                    }
                }
                Write(Printf(X.EnemyStarFile, n));
                ton++;
            }
            // The total counts every mech drawn across all stars.
            return total;
        }

        // When set, the log header carries the instant action label.
        public bool InstantActionLabel;
    }
}
