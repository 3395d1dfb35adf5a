/*
 * Copies a game disc's install folders into a target folder, either on a background thread through
 * Start or on the calling thread through RunNow. Run gets a list of source files and destination
 * paths from Plan and sums their sizes into _total. It then copies each file in 1 MiB chunks into
 * a sibling ".partial" folder, adding to _done as it goes, writes the marker file and finally
 * swaps the partial folder in for the target. Other threads can poll Progress, Finished and Error:
 * Error stays null on success, and Finished is set last whether the copy worked or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MW2.Formats
{
    /// <summary>
    /// Copies the files of a Mercenaries Titanium disc into a target folder. The copy is staged in a
    /// ".partial" folder, marked with a marker file and then moved into place.
    /// </summary>
    public sealed class DiscCopy
    {
        /// <summary>
        /// This is written only after every file has been copied, and it moves with the partial
        /// folder, so IsInstalled finding it means the copy completed.
        /// </summary>
        private const string Marker = "melsalio-disc.txt";

        /// <summary>
        /// Each entry pairs a disc folder (matched ignoring case) with the target subfolder its
        /// files go into; an empty second part puts them at the target root, so
        /// Install/16bit/MW2.PRJ lands at MW2.PRJ and Smk/X lands at SMK/X.
        /// </summary>
        private static readonly (string dir, string rel)[] Layout = {
            ("Install/16bit", ""), ("Install/data", ""), ("Smk", "SMK"),
            ("KEATING", "KEATING"), ("LAUNCH", "LAUNCH"),
        };

        private readonly string _disc, _target;
        private Thread _thread;
        private long _done, _total;
        private volatile string _error;
        private volatile bool _finished;

        /// <summary>
        /// False for a null, empty or missing root; otherwise it needs both named files inside
        /// Install/16bit plus an Install/data folder, with every name matched ignoring case.
        /// </summary>
        public static bool IsDisc(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return false;
            string p = Find(root, "Install/16bit");
            return p != null && FindFile(p, "MW2.PRJ") != null && FindFile(p, "mercsw.dll") != null
                && Find(root, "Install/data") != null;
        }

        public static bool IsInstalled(string target) => File.Exists(Path.Combine(target, Marker));

        public DiscCopy(string disc, string target)
        {
            _disc = Path.GetFullPath(disc); _target = Path.GetFullPath(target);
        }

        public string Target => _target;
        public bool Finished => _finished;
        public string Error => _error;
        /// <summary>
        /// Stays 0 until Run has summed the sizes; for example, 300 MiB copied of 1200 MiB reads
        /// 0.25.
        /// </summary>
        public float Progress => _total > 0 ? (float)Interlocked.Read(ref _done) / _total : 0;

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "MW2 disc copy" };
            _thread.Start();
        }

        /// <summary>Copies on the calling thread.</summary>
        public void RunNow() => Run();

        private void Run()
        {
            string partial = _target + ".partial";
            try
            {
                var list = Plan();
                foreach (var e in list) _total += new FileInfo(e.src).Length;
                // A partial folder left by an earlier failed run is removed, because files are
                // opened with CreateNew, which throws if the file already exists.
                if (Directory.Exists(partial)) Directory.Delete(partial, true);
                Directory.CreateDirectory(partial);
                var buf = new byte[1 << 20];
                foreach (var e in list)
                {
                    string dest = Path.Combine(partial, e.rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (var src = new FileStream(e.src, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write))
                    {
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            dst.Write(buf, 0, n);
                            Interlocked.Add(ref _done, n);
                        }
                    }
                    File.SetAttributes(dest, FileAttributes.Normal);
                }
                File.WriteAllText(Path.Combine(partial, Marker),
                    "Copied from the MechWarrior 2: Mercenaries Titanium disc at " + _disc
                    + Environment.NewLine);
                // Directory.Move fails when the destination exists, so the old target is deleted
                // first, and only after the whole copy has succeeded.
                if (Directory.Exists(_target)) Directory.Delete(_target, true);
                Directory.Move(partial, _target);
            }
            catch (Exception e)
            {
                // Any exception, including Plan's not-a-disc error, is reported through Error, and
                // the partial folder is removed.
                _error = e.Message;
                try { if (Directory.Exists(partial)) Directory.Delete(partial, true); }
                catch (Exception) { /* cleanup is best effort */ }
            }
            finally { _finished = true; }
        }

        /// <summary>
        /// Throws unless the disc passes IsDisc. Layout folders that are missing are skipped. When
        /// two files map to the same destination, compared ignoring case, the one found first is
        /// kept.
        /// </summary>
        private List<(string src, string rel)> Plan()
        {
            if (!IsDisc(_disc)) throw new DirectoryNotFoundException("Not a Mercenaries Titanium disc: " + _disc);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<(string, string)>();
            foreach (var (dir, rel) in Layout)
            {
                string root = Find(_disc, dir);
                if (root == null) continue;
                foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Strips the folder prefix and any leading separators, so for a root ending in
                    // Smk, a file at Smk/A/B.SMK gives A/B.SMK, which becomes SMK/A/B.SMK.
                    string r = f.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string dest = rel.Length == 0 ? r : Path.Combine(rel, r);
                    if (seen.Add(dest)) list.Add((f, dest));
                }
            }
            return list;
        }

        /// <summary>The disc case can differ from the name a file list names the folder with.</summary>
        private static string Find(string root, string relative)
        {
            // Walks one '/'-separated part at a time, taking the first child directory whose name
            // matches ignoring case, and gives null as soon as a part has no match.
            string cur = root;
            foreach (string part in relative.Split('/'))
            {
                string next = null;
                foreach (string d in Directory.GetDirectories(cur))
                    if (string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase)) { next = d; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        /// <summary>
        /// Looks only in dir itself, not in its subfolders, and returns the first name that matches
        /// ignoring case.
        /// </summary>
        private static string FindFile(string dir, string name)
        {
            foreach (string f in Directory.GetFiles(dir))
                if (string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }
    }
}
