using System;
using System.IO;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// One-time copy of the user data folder kept under Unity's default
    /// company name (logs, options, saves, settings) into the current one,
    /// so an existing install keeps its progress after the company name
    /// changed.
    /// </summary>
    public static class Mw2UserDataMigration
    {
        public const string OldCompany = "DefaultCompany";
        private const string Marker = "migrated-from-DefaultCompany.txt";

        /// <summary>
        /// Runs before the first scene loads, so options and saves read in a scene see the copied
        /// files.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Run()
        {
            try
            {
                var root = Application.persistentDataPath;
                var company = Application.companyName;
                // Still under the old company name, or no path known: nothing to copy.
                if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(company) || company == OldCompany)
                {
                    return;
                }

                var old = OldPath(root, company);
                // No old folder: no marker is written, so the check runs again next launch.
                if (old == null || !Directory.Exists(old))
                {
                    return;
                }

                // Once, for good; the marker records what arrived.
                if (File.Exists(Path.Combine(root, Marker)))
                {
                    return;
                }

                // The marker check comes after the old folder check, so a marker is only written
                // once a folder was found.
                var copied = Copy(old, root);
                // Makes sure root exists for the marker even when nothing was copied.
                Directory.CreateDirectory(root);
                File.WriteAllText(Path.Combine(root, Marker),
                    $"Copied {copied} files from {old} on {DateTime.Now:yyyy-MM-dd HH:mm}.\n");
                Debug.Log($"MW2: copied {copied} user files from {old} to {root}");
            }
            catch (Exception ex)
            {
                // A failure before the marker is written leaves it absent, so the next launch
                // retries; files already copied are skipped then.
                Debug.LogWarning($"MW2: could not copy user files from the old {OldCompany} folder: {ex.Message}");
            }
        }

        /// <summary>
        /// The old company's sibling folder: same data folder name, with
        /// the new company name replaced by the old one (and only that part,
        /// so a renamed product folder maps across too).
        /// </summary>
        private static string OldPath(string current, string company)
        {
            // Trailing separators are trimmed so GetFileName returns the last folder, not an empty
            // string.
            var sep = current.TrimEnd('/', '\\');
            var name = Path.GetFileName(sep);
            var parent = Path.GetDirectoryName(sep);
            // A path at a drive or file system root has no name or parent.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(parent))
            {
                return null;
            }

            var publisher = Path.GetFileName(parent);
            var grand = Path.GetDirectoryName(parent);
            // Example: X/MW2 maps to DefaultCompany/MW2 under the same parent.
            if (publisher == company)
            {
                // The usual case: <company>/<product> per platform data dir.
                return Path.Combine(grand, OldCompany, name);
            }

            // Product folder carries the company name itself; keep the rest.
            return name.Contains(company) ? Path.Combine(parent, name.Replace(company, OldCompany)) : null;
        }

        private static int Copy(string from, string to)
        {
            var n = 0;
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Unity's per-run player logs are not copied.
                var leaf = Path.GetFileName(file);
                // Files named Player*.log are skipped, in any letter case.
                if (leaf.StartsWith("Player", StringComparison.OrdinalIgnoreCase) && leaf.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Keeps the path relative to the old folder, so subfolders are rebuilt under root.
                var dest = Path.Combine(to, file.Substring(from.Length).TrimStart('/', '\\'));
                // Never overwrite what the new folder already holds.
                if (File.Exists(dest))
                {
                    // Files already in the new folder win over the old ones.
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest);
                n++;
            }

            return n;
        }
    }
}
