/*
 * Builds the list of mods from a Mods folder and a saved settings text, then answers file lookups
 * against it. Load scans each subfolder through ReadMod, flags loose archives, marks repeated ids
 * as problems, and orders the list by the settings entries, appending mods the settings don't
 * name. The list order is the priority order: Resolve, ResolveFirst and Conflicts let later active
 * mods win. SaveSettings writes the order and switches back out. Fingerprint and Difference
 * compare the mod sets of a host and a joining player. ModelBoxCast and ModelSphereCast cast shots
 * against a box and a sphere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MW2.Formats
{
    // The mods the scan found in the Mods folder, each of which may be switched on or off. A folder
    // that holds no mod.json is still listed, as a problem; so is a packed mod, which asks to be unpacked.
    public sealed class ModCatalog
    {
        public const int Api = 1;
        public const string Manifest = "mod.json";
        public const int SettingsFormat = 1;

        public readonly List<Mod> Mods = new List<Mod>();
        public string Folder { get; private set; }
        public bool FolderExists { get; private set; }
        public IEnumerable<Mod> Active { get { return Mods.Where(m => m.Active); } }

        /// <summary>
        /// Works in three passes over the local list found: scan, mark duplicate ids, then fill
        /// Mods in settings order followed by the rest.
        /// </summary>
        public static ModCatalog Load(string modsFolder, string settingsText)
        {
            var cat = new ModCatalog { Folder = modsFolder };
            var found = new List<Mod>();
            // A null, empty or missing folder leaves the catalog empty with FolderExists false, so
            // every settings entry then matches nothing.
            if (!string.IsNullOrEmpty(modsFolder) && Directory.Exists(modsFolder))
            {
                cat.FolderExists = true;
                // Folders are sorted case-insensitively, so the scan order, and with it which
                // duplicate keeps an id, does not depend on how the file system lists them.
                foreach (var dir in Directory.GetDirectories(modsFolder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    if (Ignored(Path.GetFileName(dir)))
                        continue;
                    found.Add(ReadMod(dir));
                }
                // Only .zip, .7z and .rar files directly in Mods are listed. They carry their file
                // name as id plus a problem, so they can never be active.
                foreach (var file in Directory.GetFiles(modsFolder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    var name = Path.GetFileName(file);
                    if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
                        found.Add(new Mod { Id = name, Name = name, Folder = file,
                            Problem = "A packed mod: unpack it into its own folder in Mods." });
                }
            }
            var byId = new Dictionary<string, Mod>(StringComparer.OrdinalIgnoreCase);
            // Only mods without a problem compete for ids, compared case-insensitively. The first
            // one in scan order keeps its id. For example, folders "A" and "b" that both declare
            // id "x" leave the problem on "b", and the message names folder A.
            foreach (var m in found)
                if (m.Problem == null)
                {
                    if (byId.TryGetValue(m.Id, out var other))
                        m.Problem = "Same id \"" + m.Id + "\" as the mod in folder " + Path.GetFileName(other.Folder) + ".";
                    else
                        byId[m.Id] = m;
                }

            // The first settings entry for an id sets that mod's place and switches; a repeated
            // entry is skipped by the Contains check. Entries that match no problem-free mod are
            // dropped.
            foreach (var entry in ReadSettings(settingsText))
            {
                var m = found.FirstOrDefault(x => x.Problem == null && string.Equals(x.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
                if (m != null && !cat.Mods.Contains(m))
                {
                    m.Enabled = entry.Enabled;
                    // A saved force flag survives only while the mod is still incompatible.
                    m.Forced = entry.Forced && m.Incompatible != null;
                    cat.Mods.Add(m);
                }
            }
            // Mods the settings don't name, problem mods included, go to the end in scan order.
            // They start enabled only if they have neither a problem nor an incompatibility.
            foreach (var m in found)
                if (!cat.Mods.Contains(m))
                {
                    m.Enabled = m.Problem == null && m.Incompatible == null;
                    cat.Mods.Add(m);
                }
            return cat;
        }

        static bool Ignored(string name)
        {
            return name.StartsWith(".", StringComparison.Ordinal) || name.StartsWith("__MACOSX", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The folder name is the default id and name. A missing manifest, a read or parse failure,
        /// or a non-object manifest returns early with a problem and no file list.
        /// </summary>
        static Mod ReadMod(string dir)
        {
            var folderId = Path.GetFileName(dir);
            var mod = new Mod { Id = folderId, Name = folderId, Folder = dir };
            var file = Path.Combine(dir, Manifest);
            if (!File.Exists(file))
            {
                // Nested one deeper it is usually the folder of the pack, carried in unopened.
                var inside = Directory.GetDirectories(dir).Where(d => File.Exists(Path.Combine(d, Manifest))).ToList();
                // Exactly one subfolder with a manifest gets the specific advice; none or several
                // get the general message.
                mod.Problem = inside.Count == 1
                    ? "mod.json is one folder deeper: move the folder " + Path.GetFileName(inside[0]) + " straight into Mods."
                    : "No mod.json in this folder.";
                return mod;
            }
            Dictionary<string, object> manifest;
            try { manifest = MiniJson.Parse(File.ReadAllText(file)) as Dictionary<string, object>; }
            catch (Exception e) { mod.Problem = "mod.json: " + e.Message; return mod; }
            if (manifest == null) { mod.Problem = "mod.json must hold an object { ... }."; return mod; }

            var id = MiniJson.Text(manifest, "id");
            if (!string.IsNullOrWhiteSpace(id))
            {
                // ';' and '@' are the separators Fingerprint uses. A blank or missing id keeps the
                // folder name, and that name is not checked for these characters.
                if (id.IndexOfAny(new[] { ';', '@', '|', '"', '\n', '\r' }) >= 0)
                {
                    mod.Problem = "mod.json: the id may not contain ; @ | or quotes.";
                    return mod;
                }
                mod.Id = id.Trim();
            }
            var naming = MiniJson.Text(manifest, "name");
            mod.Name = string.IsNullOrWhiteSpace(naming) ? mod.Id : naming.Trim();
            // The version may be text or a number. A number is formatted in the invariant culture,
            // so 1.5 gives "1.5" on any locale; a missing version gives "".
            mod.Version = MiniJson.Text(manifest, "version")?.Trim() ?? MiniJson.Number(manifest, "version")?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            mod.Author = MiniJson.Text(manifest, "author")?.Trim() ?? "";
            mod.Description = MiniJson.Text(manifest, "description")?.Trim() ?? "";
            var api = MiniJson.Number(manifest, "api");
            // A missing api and a different api both set Incompatible rather than Problem, so the
            // mod stays listed and can be forced on. The cast truncates, so an api of 1.9 reads as
            // 1 and counts as matching.
            mod.ModApi = api.HasValue ? (int)api.Value : 0;
            if (!api.HasValue)
                mod.Incompatible = string.Format("mod.json does not say which mod format it was made for (\"api\": {0}).", Api);
            else if (mod.ModApi != Api)
                mod.Incompatible = string.Format("Made for mod format {0}; this OpenWarThink reads format {1}.", mod.ModApi, Api);

            // Only files inside subfolders are listed, so mod.json and any other file beside it
            // can never be resolved.
            foreach (var branch in Directory.GetDirectories(dir))
            {
                if (Ignored(Path.GetFileName(branch)))
                    continue;
                foreach (var f in Directory.GetFiles(branch, "*", SearchOption.AllDirectories))
                {
                    // Paths are stored relative to the mod folder with forward slashes; for
                    // example <mod>\lang\en.txt becomes "lang/en.txt".
                    var rel = f.Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/');
                    // A file is skipped when any segment of its path is hidden or __MACOSX, or
                    // when it is Thumbs.db or desktop.ini.
                    if (rel.Split('/').Any(Ignored) || IgnoredFile(Path.GetFileName(f)))
                        continue;
                    mod.Files.Add(rel);
                }
            }
            mod.Files.Sort(StringComparer.OrdinalIgnoreCase);
            return mod;
        }

        static bool IgnoredFile(string name)
        {
            return string.Equals(name, "Thumbs.db", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase);
        }

        struct Entry { public string Id; public bool Enabled; public bool Forced; }

        /// <summary>
        /// Blank text or a missing "mods" list gives no entries. Items that aren't objects or lack
        /// a text id are skipped; "enabled" defaults to true and "force" to false.
        /// </summary>
        static List<Entry> ReadSettings(string text)
        {
            var entries = new List<Entry>();
            if (string.IsNullOrWhiteSpace(text))
                return entries;
            try
            {
                foreach (var item in MiniJson.List(MiniJson.Parse(text) as Dictionary<string, object>, "mods") ?? new List<object>())
                    if (item is Dictionary<string, object> e && MiniJson.Text(e, "id") is string id)
                        entries.Add(new Entry { Id = id, Enabled = MiniJson.Flag(e, "enabled") ?? true, Forced = MiniJson.Flag(e, "force") ?? false });
            }
            catch (MiniJson.Error) { entries.Clear(); }
            return entries;
        }

        /// <summary>
        /// Writes the current Mods order, so changes made by Move and SetEnabled are kept for the
        /// next Load. Problem mods are left out, and "force" is written only when set.
        /// </summary>
        public string SaveSettings()
        {
            var items = new List<object>();
            foreach (var m in Mods)
                if (m.Problem == null)
                {
                    var entry = new Dictionary<string, object> { ["id"] = m.Id, ["enabled"] = m.Enabled };
                    if (m.Forced) entry["force"] = true;
                    items.Add(entry);
                }
            return MiniJson.Write(new Dictionary<string, object> { ["format"] = SettingsFormat, ["mods"] = items }) + "\n";
        }

        public void SetEnabled(Mod m, bool on)
        {
            // A mod with a problem cannot be switched on. Switching on an incompatible mod sets
            // Forced so that Active becomes true; switching off clears Forced.
            if (m.Problem != null)
                return;
            m.Enabled = on;
            m.Forced = on && m.Incompatible != null;
        }

        public void Move(Mod m, int delta)
        {
            // An unknown mod or a target outside the list changes nothing. With three mods, moving
            // the last one by +1 is ignored. Moving a mod later raises its priority.
            var i = Mods.IndexOf(m);
            var to = i + delta;
            if (i < 0 || to < 0 || to >= Mods.Count)
                return;
            Mods.RemoveAt(i);
            Mods.Insert(to, m);
        }

        // The last active mod in the list that holds the file wins.
        public string Resolve(string relative)
        {
            // Matching ignores case. The returned path uses the spelling stored in Files, with the
            // platform's separator.
            var key = Normalize(relative);
            for (int i = Mods.Count - 1; i >= 0; i--)
            {
                var mod = Mods[i];
                if (!mod.Active)
                    continue;
                var at = mod.Files.FindIndex(f => string.Equals(f, key, StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                    return Path.Combine(mod.Folder, mod.Files[at].Replace('/', Path.DirectorySeparatorChar));
            }
            return null;
        }

        // The same for several names: the last active mod holding any of them wins, its names tried
        // in the given order.
        public string ResolveFirst(IList<string> relatives)
        {
            // Mod priority outranks name order. If a later mod holds only the second name and an
            // earlier mod holds the first, the later mod's file for the second name is returned.
            // Returns null when no active mod holds any of the names.
            for (int i = Mods.Count - 1; i >= 0; i--)
            {
                var mod = Mods[i];
                if (!mod.Active)
                    continue;
                foreach (var relative in relatives)
                {
                    var key = Normalize(relative);
                    var at = mod.Files.FindIndex(f => string.Equals(f, key, StringComparison.OrdinalIgnoreCase));
                    if (at >= 0)
                        return Path.Combine(mod.Folder, mod.Files[at].Replace('/', Path.DirectorySeparatorChar));
                }
            }
            return null;
        }

        // Which of the active mods the given absolute path belongs to.
        public Mod OwnerOf(string path)
        {
            if (path == null)
                return null;
            foreach (var mod in Mods)
                if (mod.Active && path.StartsWith(mod.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return mod;
            return null;
        }

        public static string Normalize(string relative)
        {
            // Null becomes empty, and case is kept; for example "\Lang\en.txt" becomes
            // "Lang/en.txt".
            return (relative ?? "").Replace('\\', '/').TrimStart('/');
        }

        // Every path that more than one of the active mods provides, with the mod that gives it and
        // the mods it displaces - in priority order.
        public sealed class Conflict
        {
            public string Path;
            public Mod Winner;
            public List<Mod> Losers = new List<Mod>();
        }

        public List<Conflict> Conflicts()
        {
            // Walks active mods from lowest to highest priority. A path's first provider starts as
            // the winner, and each later provider pushes the current winner onto Losers. If A, B
            // and C all hold "x", the result is winner C with losers A then B. Keys ignore case,
            // and Path keeps the first provider's spelling.
            var winning = new Dictionary<string, Conflict>(StringComparer.OrdinalIgnoreCase);
            var order = new List<Conflict>();
            foreach (var mod in Mods)
            {
                if (!mod.Active)
                    continue;
                foreach (var f in mod.Files)
                {
                    if (!winning.TryGetValue(f, out var c))
                        winning[f] = new Conflict { Path = f, Winner = mod };
                    else
                    {
                        // A conflict joins the result only when it gets its first loser, so the
                        // result lists paths in the order they first collided.
                        if (c.Losers.Count == 0)
                            order.Add(c);
                        c.Losers.Add(c.Winner);
                        c.Winner = mod;
                    }
                }
            }
            return order;
        }

        // One line for each pair of winning mod and last displaced mod, naming its first file.
        public List<string> ConflictSummary()
        {
            var list = new List<string>();
            // Every conflict returned has at least one loser. Grouping is by winner and most
            // recent loser, and the count is of paths, for example "B replaces 2 files of A
            // (lang/x.txt, ...)".
            foreach (var g in Conflicts().GroupBy(c => (c.Winner, c.Losers[c.Losers.Count - 1])))
            {
                var n = g.Count();
                list.Add(string.Format("{0} replaces {1} file{2} of {3}", g.Key.Item1.Name, n, n == 1 ? "" : "s", g.Key.Item2.Name) + (n == 1 ? " (" + g.First().Path + ")" : " (" + g.First().Path + ", ...)"));
            }
            return list;
        }

        // The active mods' ids and versions, in order; language-only mods are left out.
        public string Fingerprint()
        {
            return string.Join(";", Active.Where(m => !m.LanguageOnly).Select(m => m.Id + "@" + m.Version));
        }

        public static string Difference(string host, string joining)
        {
            string Show(IEnumerable<string> items) { return string.Join(", ", items.Select(x => x.Replace("@", " ").TrimEnd())); }
            if (host == null) host = "";
            if (joining == null) joining = "";
            // Null means identical. Otherwise the entries only the host has and those only the
            // joiner has are listed. A version mismatch shows on both sides: host "a@1;b@2"
            // against "a@1;b@3" gives "Different mods: the host has b 2; you have b 3.".
            if (host == joining)
                return null;
            var hostList = SplitFingerprint(host);
            var joinList = SplitFingerprint(joining);
            var tells = new List<string>();
            var missingFromYou = hostList.Except(joinList).ToList();
            var extraWithYou = joinList.Except(hostList).ToList();
            if (missingFromYou.Count > 0) tells.Add("the host has " + Show(missingFromYou));
            if (extraWithYou.Count > 0) tells.Add("you have " + Show(extraWithYou));
            // The same entries in a different order, or repeated entries, make the strings differ
            // while both set differences are empty.
            if (tells.Count == 0) tells.Add("the same mods in another order");
            return "Different mods: " + string.Join("; ", tells) + ".";
        }

        /// <summary>
        /// An empty fingerprint gives an empty list; Split would give one empty entry instead.
        /// </summary>
        internal static List<string> SplitFingerprint(string s) { return s.Length == 0 ? new List<string>() : s.Split(';').ToList(); }

        public sealed class Mod
        {
            public string Id;
            public string Name;
            public string Folder;
            public int ModApi;
            public string Problem;
            public string Incompatible;
            public bool Enabled;
            // Switched on against the manifest's own saying, by the player.
            public bool Forced;
            public string Version = "";
            public string Author = "";
            public string Description = "";
            public readonly List<string> Files = new List<string>();
            /// <summary>
            /// A problem keeps a mod off for good. An incompatibility keeps it off only until the
            /// player forces it on.
            /// </summary>
            public bool Active { get { return Problem == null && Enabled && (Incompatible == null || Forced); } }
            const string LangFolder = "lang/";
            // A mod with at least one file under lang/ and all its files under lang/, shell/ or
            // font-samples/ only changes what the game says.
            public bool LanguageOnly
            {
                get
                {
                    // A mod with no file under lang/ is never counted as language-only, even if
                    // all its files are under shell/.
                    if (!Files.Any(f => f.StartsWith(LangFolder, StringComparison.OrdinalIgnoreCase)))
                        return false;
                    return Files.All(f => f.StartsWith(LangFolder, StringComparison.OrdinalIgnoreCase) || f.StartsWith("shell/", StringComparison.OrdinalIgnoreCase) || f.StartsWith("font-samples/", StringComparison.OrdinalIgnoreCase));
                }
            }
            /// <summary>
            /// The version is added only when it is not empty, for example "Maps 2".
            /// </summary>
            public string Title { get { return string.IsNullOrEmpty(Version) ? Name : Name + " " + Version; } }
        }
    }

    // A shot cast against an axis-aligned box, one slab per axis.
    public static class ModelBoxCast
    {
        /// <summary>
        /// The sphere cast uses this same value as its small-number threshold.
        /// </summary>
        public const float ParallelThreshold = 1e-07f;
        const float Infinite = 3.4E+38f;

        // Slab intersection on one axis, and its parallel limit.
        static bool Slab(float start, float direction, float min, float max, out float enter, out float exit)
        {
            enter = -Infinite;
            exit = Infinite;
            // Parallel to this axis: the shot is inside the slab for its whole length or never.
            // The ±Infinite bounds then leave the choice to the other axes.
            if (Math.Abs(direction) < ParallelThreshold)
                return start >= min && start <= max;
            // Both distances are counted in units of direction. With a negative direction, near is
            // larger than far, so Min and Max put them in order. Start 0, direction 2, slab 4 to 6
            // gives enter 2 and exit 3.
            float near = (min - start) / direction;
            float far = (max - start) / direction;
            enter = Math.Min(near, far);
            exit = Math.Max(near, far);
            return true;
        }

        // The distance along the shot where it enters the box, the point there and the face crossed.
        public static bool Hit(AiLeadPoint.Vector min, AiLeadPoint.Vector max, AiLeadPoint.Vector start, AiLeadPoint.Vector direction, float length, out float clipped, out AiLeadPoint.Vector point, out AiLeadPoint.Vector normal)
        {
            // These values are what a miss returns: the full length, the end point of the shot and
            // a zero normal.
            clipped = length;
            normal = new AiLeadPoint.Vector();
            point = new AiLeadPoint.Vector(start.X + direction.X * length, start.Y + direction.Y * length, start.Z + direction.Z * length);
            float x1, x2, y1, y2;
            if (!Slab(start.X, direction.X, min.X, max.X, out x1, out x2) || !Slab(start.Y, direction.Y, min.Y, max.Y, out y1, out y2))
                return false;

            int axis = 0;
            float enter = x1, exit = x2;
            // The latest entry over all axes is where the box is entered, and axis records which
            // slab gave it. On a tie, the strict < keeps the earlier axis.
            if (enter < y1) { enter = y1; axis = 1; }
            if (y2 < exit) exit = y2;
            float z1, z2;
            if (!Slab(start.Z, direction.Z, min.Z, max.Z, out z1, out z2))
                return false;
            if (enter < z1) { enter = z1; axis = 2; }
            if (z2 < exit) exit = z2;

            // The box is missed when the latest entry comes after the earliest exit.
            if (enter > exit)
                return false;
            // A start inside the box clamps the entry to 0. Clipped is then 0, the point is start,
            // and the normal component is +1 because point minus start is not above 0.
            if (enter < 0) enter = 0;
            // A box that starts beyond length is a miss.
            if (length < exit) exit = length;
            if (enter > exit)
                return false;
            clipped = enter;
            point = new AiLeadPoint.Vector((float)(direction.X * (double)enter + start.X), (float)(direction.Y * (double)enter + start.Y), (float)(direction.Z * (double)enter + start.Z));
            // The normal faces against travel on the chosen axis. Moving from x 0 to an entry at x
            // 4 gives -1.
            if (axis == 0)
                normal.X = point.X - start.X > 0 ? -1 : 1;
            else if (axis == 1)
                normal.Y = point.Y - start.Y > 0 ? -1 : 1;
            else
                normal.Z = point.Z - start.Z > 0 ? -1 : 1;
            return true;
        }
    }

    // A shot cast against a sphere about a model's center.
    public static class ModelSphereCast
    {
        public const float Miss = 3.4E+38f;

        // The candidate distance alone, with signs tested on the float's bits.
        public static float Candidate(AiLeadPoint.Vector center, float radius, AiLeadPoint.Vector from, AiLeadPoint.Vector direction, float length)
        {
            // A radius below the threshold never hits.
            if (radius < ModelBoxCast.ParallelThreshold)
                return Miss;
            float dx = center.X - from.X, dy = center.Y - from.Y, dz = center.Z - from.Z;
            // The squared distance from start to center minus the squared radius; a negative value
            // means the start lies inside the sphere.
            float separation = (float)((double)dx * dx + (double)dy * dy + (double)dz * dz - (double)radius * radius);
            // From inside the sphere the fixed value 10 is returned, not a measured distance.
            if (Negative(separation))
                return 10f;
            // The inner product of the vector to the center and the scaled direction, divided by length.
            float px = direction.X * length, py = direction.Y * length, pz = direction.Z * length;
            float distance = (float)((double)dx * px + (double)dy * py + (double)dz * pz);
            // A center behind the start is a miss.
            if (Negative(distance))
                return Miss;
            distance /= length;
            // This is the sign test that the line comes within radius of the center.
            if (Negative((float)((double)distance * distance - separation)))
                return Miss;
            // The candidate is the projected distance less the radius. A center 10 along the line
            // with radius 2 gives 8. A negative result clamps to 0, and a result at or past length
            // is a miss.
            float candidate = distance - radius;
            if (Negative(candidate))
                return 0f;
            if (length <= candidate)
                return Miss;
            return candidate;
        }

        // The limit and the shared point of one candidate distance of it.
        public static bool Hit(AiLeadPoint.Vector center, float radius, AiLeadPoint.Vector from, AiLeadPoint.Vector direction, float length, out float candidate, out float clipped, out AiLeadPoint.Vector point)
        {
            candidate = Candidate(center, radius, from, direction, length);
            clipped = length;
            // A candidate of 0, or one at or below the threshold, leaves clipped at the full
            // length even though Hit returns true. The inside value 10 passes these tests and
            // becomes clipped.
            if (candidate < Miss && length > ModelBoxCast.ParallelThreshold && candidate > ModelBoxCast.ParallelThreshold)
                clipped = candidate;
            point = new AiLeadPoint.Vector((float)(direction.X * (double)clipped + from.X), (float)(direction.Y * (double)clipped + from.Y), (float)(direction.Z * (double)clipped + from.Z));
            return candidate < Miss;
        }

        static bool Negative(float value)
        {
            // Reads the sign bit, so -0f counts as negative, unlike value < 0.
            return BitConverter.SingleToInt32Bits(value) < 0;
        }
    }
}
