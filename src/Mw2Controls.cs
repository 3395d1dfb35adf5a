using System.IO;
using UnityEngine;
using MW2.Formats;

namespace MW2
{
    public static class Mw2Controls
    {
        public const string FileName = "controls.json";

        static ControlProfile _profile;
        static bool _loaded;

        public static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>The recorded overrides, or null when the profile is empty (that is, the game's own maps
        /// are in force).</summary>
        public static ControlProfile Profile
        {
            get
            {
                // The first read is cached whatever its outcome. A missing, unreadable or
                // wrong-format file yields null until Save replaces the cache.
                if (_loaded) return _profile;
                _loaded = true;
                // Cleared before parsing, so any failure below leaves the game's maps in force.
                _profile = null;
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var parsed = JsonUtility.FromJson<ControlProfile>(File.ReadAllText(FilePath));
                        // JsonUtility happily half-reads another schema's file (its fields match by name), so
                        // the format stamp is what keeps the two from binding each other's keys.
                        if (parsed != null && parsed.Format == 1) _profile = parsed;
                        else Debug.LogWarning("MW2 controls: " + FilePath + " has an unknown format and is ignored");
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("MW2 controls: " + FilePath + " could not be read (" + e.Message +
                                     "); using the game's maps");
                }
                return _profile;
            }
        }

        /// <summary>Stores the overrides and applies them on the next frames. An empty profile removes the file
        /// so the remap can never outlive its overrides.</summary>
        public static void Save(ControlProfile profile)
        {
            // A null profile, or one with no actions and no commands, counts as empty.
            bool empty = profile == null || (profile.Actions.Count == 0 && profile.Commands.Count == 0);
            if (empty)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            else
            {
                var directory = Path.GetDirectoryName(FilePath);
                // Makes sure the folder exists before writing; this is a no-op when it is already
                // there.
                Directory.CreateDirectory(directory);
                File.WriteAllText(FilePath, JsonUtility.ToJson(profile, true));
            }
            // Updates the cache directly, so the next Profile read does not reparse the file. The
            // cache keeps a Clone() rather than the caller's instance.
            _profile = empty ? null : profile.Clone();
            _loaded = true;
            // Runs after the cache is updated, so a reload that reads Profile sees the new
            // overrides.
            Mw2Input.Reload();
        }
    }
}
