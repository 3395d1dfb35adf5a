using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;

namespace MW2
{
    /// <summary>The mods this copy finds, reads from one place; everything a mod file names is
    /// resolved through here.</summary>
    public static class Mw2Mods
    {
        public const string FolderName = "Mods";
        public const string SettingsFile = "mods.json";

        private static ModCatalog _catalog;

        public static event Action Changed;

        public static ModCatalog Catalog
        {
            get
            {
                if (_catalog == null)
                    Reload();
                return _catalog;
            }
        }

        public static string SettingsPath => Path.Combine(Application.persistentDataPath, SettingsFile);

        /// <summary>The "Mods" folder next to the program (next to the .app on macOS), unless
        /// one is given with --mods-folder.</summary>
        public static string Folder
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                // The path after --mods-folder is made absolute against the current directory. A
                // trailing flag with no path is ignored.
                int at = Array.IndexOf(args, "--mods-folder");
                if (at >= 0 && at + 1 < args.Length)
                    return Path.GetFullPath(args[at + 1]);
                DirectoryInfo app = new DirectoryInfo(Application.dataPath);
                // On macOS dataPath is inside the .app, so two levels up is the folder holding the
                // .app. Elsewhere it is the data folder beside the program.
                DirectoryInfo holder = Application.platform == RuntimePlatform.OSXPlayer ? app.Parent?.Parent : app.Parent;
                // At a filesystem root with no parent, the folder is placed inside the data folder
                // instead.
                return Path.Combine((holder ?? app).FullName, FolderName);
            }
        }

        /// <summary>The program is running from a translocated copy, as macOS runs a downloaded
        /// application until it is moved.</summary>
        public static bool Translocated => Application.dataPath.Contains("/AppTranslocation/");

        public static void Reload()
        {
            // Shell lookups of shapes and pictures go through mod resolution from here on.
            ShellAnim.ResolveShape = Resolve;
            ShellDatabase.ResolvePicture = Resolve;
            string settings = null;
            try
            {
                // A missing settings file leaves settings null, and the defaults apply.
                if (File.Exists(SettingsPath))
                    settings = File.ReadAllText(SettingsPath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("MW2 mods: cannot read " + SettingsPath + ": " + e.Message);
            }
            try
            {
                _catalog = ModCatalog.Load(Folder, settings);
            }
            catch (Exception e)
            {
                Debug.LogWarning("MW2 mods: cannot read " + Folder + ": " + e.Message);
                // An unreadable folder gives an empty catalog, so Catalog never returns null.
                _catalog = ModCatalog.Load(null, null);
            }
            List<ModCatalog.Mod> active = Enumerable.ToList(_catalog.Active);
            Debug.Log(active.Count == 0
                ? "MW2 mods: none active (" + Folder + ")"
                : "MW2 mods: " + string.Join(", ", Enumerable.Select(active, m => m.Title)) + " (" + Folder + ")");
            foreach (ModCatalog.Mod mod in _catalog.Mods)
            {
                if (mod.Problem != null)
                    Debug.LogWarning("MW2 mods: " + Path.GetFileName(mod.Folder) + ": " + mod.Problem);
                else if (mod.Incompatible != null)
                    Debug.LogWarning("MW2 mods: " + mod.Name + ": " + mod.Incompatible + (mod.Forced ? " Loaded anyway." : " Turned off."));
            }
        }

        /// <summary>An editable copy of the catalog, freshly read.</summary>
        public static ModCatalog Edit()
        {
            Reload();
            // Round-tripped through saved settings, so edits to the copy leave the live catalog
            // alone until Apply.
            string settings = Catalog.SaveSettings();
            return ModCatalog.Load(Catalog.Folder, settings);
        }

        /// <summary>Use <paramref name="edited"/> at once and save its settings.</summary>
        public static void Apply(ModCatalog edited)
        {
            _catalog = edited;
            Save();
        }

        public static void Save()
        {
            try
            {
                File.WriteAllText(SettingsPath, Catalog.SaveSettings());
            }
            catch (Exception e)
            {
                Debug.LogWarning("MW2 mods: cannot write " + SettingsPath + ": " + e.Message);
            }
            // Raised even if the write failed, since the catalog in use has changed anyway.
            Changed?.Invoke();
        }

        /// <summary>The file that wins for <paramref name="relative"/>, as the catalog resolves it.</summary>
        public static string Resolve(string relative)
        {
            return Catalog.Resolve(relative);
        }

        /// <summary>Makes sure the "Mods" folder exists and opens it in the system's file browser.</summary>
        public static string OpenFolder()
        {
            string folder = Folder;
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception e)
            {
                // Returns an error message, or null on success.
                return "Cannot create " + folder + ": " + e.Message;
            }
            // A trailing separator makes the file URI name a folder, so the system opens it in the
            // file browser.
            Application.OpenURL(new Uri(folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar).AbsoluteUri);
            return null;
        }
    }
}
